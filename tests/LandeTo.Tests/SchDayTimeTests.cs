/*
 * Runs a daily schedule through api/SchDayTime and the general api/Sch view. It covers insert,
 * read, patch, put, keyword listing, the generated insert and update scripts, and delete. It also
 * checks how keys that do not exist are answered, and how job links affect which list a schedule
 * appears in. Each schedule key is random, and the last test cleans up in finally with API deletes
 * and direct SQL through Api.Scalar.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class SchDayTimeTests
    {
        [Fact]
        public void ADailyScheduleIsMadeReadChangedScriptedAndDeleted()
        {
            // The key is "T" plus eight lower-case hex characters.
            string sch_no = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                JObject inserted = api.Send(HttpMethod.Post, "api/SchDayTime", new { sch_no, sch_name = "每日" + sch_no, freq_type = 4, active_start_time = 80000 });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // The creator is filled in by the server from the admin login, not sent by the
                // test.
                Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);

                JObject read = api.Send(HttpMethod.Get, "api/SchDayTime/" + sch_no);
                Assert.Equal(80000, (int)read["Model"]["active_start_time"]);

                // PATCH changes only the field it sends, so active_start_time keeps 80000.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/SchDayTime/" + sch_no, new { sch_description = "patched" });
                Assert.Equal("patched", (string)patched["Model"]["sch_description"]);
                Assert.Equal(80000, (int)patched["Model"]["active_start_time"]);

                // PUT sends the whole row, with a new name and 90000.
                JObject updated = api.Send(HttpMethod.Put, "api/SchDayTime/" + sch_no, new { sch_name = "改" + sch_no, freq_type = 4, active_start_time = 90000 });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);

                // The keyword matches the new name in both the SchDayTime and Sch views, each with
                // exactly one row.
                JObject listed = api.Send(HttpMethod.Get, "api/SchDayTime?keyword=改" + sch_no);
                Assert.Equal(1, (int)listed["TotalRows"]);
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/Sch?keyword=改" + sch_no)["TotalRows"]);

                // get_insert_sql returns the script text in Model; it targets tb_sch and quotes
                // the new name as a string literal.
                string insertSql = (string)api.Send(HttpMethod.Get, "api/Sch/get_insert_sql?sch_no=" + sch_no)["Model"];
                Assert.StartsWith("INSERT INTO tb_sch (", insertSql);
                Assert.Contains("'改" + sch_no + "'", insertSql);
                string updateSql = (string)api.Send(HttpMethod.Get, "api/Sch/get_update_sql?sch_no=" + sch_no)["Model"];
                // The update script quotes column names, writes numbers unquoted, and ends with a
                // WHERE on the key.
                Assert.Contains("\"active_start_time\" = 90000", updateSql);
                Assert.EndsWith("WHERE \"sch_no\" = '" + sch_no + "';", updateSql);

                // the script recreates the row elsewhere
                JObject deleted = api.Send(HttpMethod.Delete, "api/SchDayTime/" + sch_no);
                Assert.False((bool)deleted["DidError"], (string)deleted["ErrorMessage"]);
                // Running the insert script straight against the database brings back the row
                // under its changed name.
                Api.Scalar(insertSql);
                Assert.Equal("改" + sch_no, (string)api.Send(HttpMethod.Get, "api/SchDayTime/" + sch_no)["Model"]["sch_name"]);
                // A delete through api/Sch removes what api/SchDayTime reads, so both views stand
                // on the same row; a missing row then reads as a JSON null Model.
                api.Send(HttpMethod.Delete, "api/Sch/" + sch_no);
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/SchDayTime/" + sch_no)["Model"].Type);
            }
        }

        [Fact]
        public void MissingSchedulesAreReportedNotChanged()
        {
            using (Api api = Api.Admin())
            {
                // Deleting a missing schedule is not an error; it only sets Message.
                JObject deleted = api.Send(HttpMethod.Delete, "api/Sch/no-such-schedule");
                Assert.False((bool)deleted["DidError"]);
                Assert.Equal("查無資料", (string)deleted["Message"]);

                // A PATCH on a missing key is an error, and asking for a script of a missing key
                // reports 查無資料 as ErrorMessage.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/SchDayTime/no-such-schedule", new { sch_name = "x" });
                Assert.True((bool)patched["DidError"]);

                JObject script = api.Send(HttpMethod.Get, "api/Sch/get_insert_sql?sch_no=no-such-schedule");
                Assert.True((bool)script["DidError"]);
                Assert.Equal("查無資料", (string)script["ErrorMessage"]);
            }
        }

        [Fact]
        public void TheScheduleListKeepsToTheJobAndTheDailyKinds()
        {
            string sch_no = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                // This freq_type 8 schedule is linked to a job through tb_job_sch, after which the
                // SchDayTime list no longer returns it.
                api.Send(HttpMethod.Post, "api/SchDayTime", new { sch_no, sch_name = sch_no, freq_type = 8 });
                try
                {
                    Api.Scalar("INSERT INTO tb_job_sch (ssis_job_no, sch_no) VALUES (@p0, @p1)", "JOB" + sch_no, sch_no);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/SchDayTime?sch_name=" + sch_no)["TotalRows"]);
                    // api/Sch finds the schedule through its job, and a keyword that matches
                    // combined with another job finds nothing, so the filters must all hold.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/Sch?ssis_job_no=JOB" + sch_no)["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/Sch?keyword=" + sch_no + "&ssis_job_no=OTHER")["TotalRows"]);
                }
                finally
                {
                    // The job link is removed before the schedule itself.
                    Api.Scalar("DELETE FROM tb_job_sch WHERE sch_no = @p0", sch_no);
                    api.Send(HttpMethod.Delete, "api/Sch/" + sch_no);
                }
            }
        }
    }
}
