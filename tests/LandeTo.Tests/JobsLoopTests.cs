/*
 * Drives the job-loop, loop-event, step-loop and processed-SQL HTTP routes end to end as the admin
 * user. Results are checked both through the API and by reading the database directly with
 * Api.Scalar. Each test makes its own keys from a fresh GUID fragment, so runs don't collide. It
 * then walks one row through create, read, change, script and delete, in the order the later
 * assertions depend on. A finally block deletes whatever rows those keys produced, so a failing
 * assertion midway still leaves the tables clean.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class JobsLoopTests
    {
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        [Fact]
        public void AJobLoopTakesTheNextNumbersAndItsPasswordsAreSetKeptAndCleared()
        {
            // Eight hex characters from a new GUID make a job number no earlier run has used, so
            // get_max_exec_seq sees no rows for it and answers 1.
            string job = "J" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                // The loop number is the one the API proposes next; the test inserts under exactly
                // that number and then expects the proposal to move on to loop + 1.
                int loop = (int)api.Send(HttpMethod.Get, "api/JobLoop/get_max_loop_seq?ssis_job_no=" + job)["Model"];
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/JobLoop/get_max_exec_seq?ssis_job_no=" + job)["Model"]);
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/JobLoop", new { loop_seq = loop, ssis_job_no = job, job01 = "A", exec_seq = 1, is_active = true });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    // job02 was not sent, and the returned row reports it as an empty string
                    // rather than null.
                    Assert.Equal("", (string)inserted["Model"]["job02"]);
                    Assert.Equal(loop + 1, (int)api.Send(HttpMethod.Get, "api/JobLoop/get_max_loop_seq?ssis_job_no=" + job)["Model"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/JobLoop/get_max_exec_seq?ssis_job_no=" + job)["Model"]);

                    // The success message is fixed text wrapped around the loop number, so for
                    // loop 42 the expected string is the prefix, "42" and the suffix joined.
                    Assert.Equal("設定壓縮密碼" + loop + "成功", (string)api.Send(HttpMethod.Put, "api/JobLoop/zip_pwd/" + loop, new { zip_pwd = "z1" })["Message"]);
                    api.Send(HttpMethod.Put, "api/JobLoop/unzip_pwd/" + loop, new { unzip_pwd = "u1" });
                    // The single-row read hides zip_pwd as null even though it was just set; the
                    // direct table query further down proves the value is stored.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/JobLoop/" + loop)["Model"]["zip_pwd"].Type);
                    // Neither the full PUT nor the PATCH carries zip_pwd, and the direct query
                    // afterwards still finds z1, so both leave the passwords alone.
                    api.Send(HttpMethod.Put, "api/JobLoop/" + loop, new { ssis_job_no = job, job01 = "B", exec_seq = 1 });
                    api.Send(Patch, "api/JobLoop/" + loop, new { job_loop_desc = "d" });
                    Assert.Equal("z1", (string)Api.Scalar("SELECT zip_pwd FROM tb_job_loop WHERE loop_seq = @p0", loop));
                    // keyword matches the job01 value B written by the PUT, so exactly one row of
                    // this job comes back.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/JobLoop?ssis_job_no=" + job + "&keyword=B")["TotalRows"]);

                    api.Send(HttpMethod.Put, "api/JobLoop/clear_zip_pwd/" + loop, new { });
                    api.Send(HttpMethod.Put, "api/JobLoop/clear_unzip_pwd/" + loop, new { });
                    // coalesce is null only when both columns are null; DBNull here means the row
                    // was found with both cleared, unlike the plain null expected elsewhere when
                    // no row matches.
                    Assert.Equal(DBNull.Value, Api.Scalar("SELECT coalesce(zip_pwd, unzip_pwd) FROM tb_job_loop WHERE loop_seq = @p0", loop));
                    Assert.Contains("'B'", (string)api.Send(HttpMethod.Get, "api/JobLoop/get_update_sql/" + loop)["Model"]);
                    // After the delete, the password route finds nothing and answers with the
                    // not-found error instead of creating a row.
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/JobLoop/" + loop)["DidError"]);

                    JObject missing = api.Send(HttpMethod.Put, "api/JobLoop/zip_pwd/" + loop, new { zip_pwd = "z" });
                    Assert.True((bool)missing["DidError"]);
                    Assert.Equal("查無資料", (string)missing["ErrorMessage"]);
                }
                finally
                {
                    // Removes every loop row of this job, including one left behind if an
                    // assertion failed before the delete.
                    Api.Scalar("DELETE FROM tb_job_loop WHERE ssis_job_no = @p0", job);
                }
            }
        }

        [Fact]
        public void ALoopEventShowsItsCodeAndIsFoundByTheLoopParameters()
        {
            string job = "J" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Loop number picked at random from 700,000,000 to 700,999,999 and posted directly,
            // since this test never asks the API for a next number.
            int loop = 700000000 + new Random().Next(1000000);
            using (Api api = Api.Admin())
            {
                try
                {
                    // The list further down finds this row by a keyword equal to the event_type
                    // label the API derives from event_type_key, not by the key itself.
                    api.Send(HttpMethod.Post, "api/JobLoopEvent", new { loop_seq = loop, ssis_job_no = job, job01 = "A", event_type_key = "012|F", file_keyword = "*.csv" });
                    JObject listed = api.Send(HttpMethod.Get, "api/JobLoopEvent?ssis_job_no=" + job + "&job01=A&keyword=失敗");
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    // The omitted job02 comes back as an empty string.
                    Assert.Equal("", (string)listed["Model"][0]["job02"]);
                    // A job01 the row doesn't have yields zero rows, so job01 filters alongside
                    // ssis_job_no.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/JobLoopEvent?ssis_job_no=" + job + "&job01=B")["TotalRows"]);
                    // The event row is addressed by loop_seq alone; the PATCH changes only
                    // file_keyword, which the generated insert script then shows.
                    api.Send(Patch, "api/JobLoopEvent/" + loop, new { file_keyword = "*.txt" });
                    Assert.Equal("失敗", (string)api.Send(HttpMethod.Get, "api/JobLoopEvent/" + loop)["Model"]["event_type"]);
                    Assert.Contains("'*.txt'", (string)api.Send(HttpMethod.Get, "api/JobLoopEvent/get_insert_sql/" + loop)["Model"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/JobLoopEvent/" + loop)["DidError"]);
                }
                finally
                {
                    // Clears this job's event rows even when an assertion failed before the
                    // delete.
                    Api.Scalar("DELETE FROM tb_job_loop_event WHERE ssis_job_no = @p0", job);
                }
            }
        }

        [Fact]
        public void AStepLoopAndAProcessedSqlAreMadeReadAndRemoved()
        {
            // One prefix serves both tables: the step-loop id is the prefix plus "_L", its
            // job_step_id is the prefix itself, and the processed-SQL row uses the prefix as
            // ssis_job_no.
            string id = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/JobStepLoop", new { job_step_loop_id = id + "_L", job_step_id = id, job01 = "x" });
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/JobStepLoop?job_step_id=" + id)["TotalRows"]);
                    // PATCH answers with the updated row, so the new job01 is read straight from
                    // its Model.
                    Assert.Equal("y", (string)api.Send(Patch, "api/JobStepLoop/" + id + "_L", new { job01 = "y" })["Model"]["job01"]);
                    Assert.Contains("'y'", (string)api.Send(HttpMethod.Get, "api/JobStepLoop/get_update_sql?job_step_loop_id=" + id + "_L")["Model"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/JobStepLoop/" + id + "_L")["DidError"]);

                    // Processed-SQL rows are addressed by ssis_job_no and exec_status_key in the
                    // query string; %7C is the URL encoding of the '|' inside the key.
                    string keys = "ssis_job_no=" + id + "&exec_status_key=012%7CF";
                    api.Send(HttpMethod.Post, "api/JobProcessedSql", new { ssis_job_no = id, exec_status_key = "012|F", sql_statement = "select 1" });
                    // keyword is matched against sql_statement, and each listed row carries an
                    // exec_status label derived from the key.
                    Assert.Equal("失敗", (string)api.Send(HttpMethod.Get, "api/JobProcessedSql?ssis_job_no=" + id + "&keyword=select")["Model"][0]["exec_status"]);
                    api.Send(HttpMethod.Put, "api/JobProcessedSql?" + keys, new { sql_statement = "select 2" });
                    Assert.Equal("select 2", (string)api.Send(HttpMethod.Get, "api/JobProcessedSql?" + keys)["Model"]["sql_statement"]);
                    Assert.StartsWith("INSERT INTO tb_job_processed_sql", (string)api.Send(HttpMethod.Get, "api/JobProcessedSql/get_insert_sql?" + keys)["Model"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/JobProcessedSql?" + keys)["DidError"]);
                }
                finally
                {
                    // Step loops are found by the shared job_step_id and processed SQL by
                    // ssis_job_no, both equal to the prefix.
                    Api.Scalar("DELETE FROM tb_job_step_loop WHERE job_step_id = @p0", id);
                    Api.Scalar("DELETE FROM tb_job_processed_sql WHERE ssis_job_no = @p0", id);
                }
            }
        }
    }
}
