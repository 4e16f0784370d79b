/*
 * Exercises the schedule routes, one per schedule kind; all of them store rows in tb_sch, but each
 * sees only the rows whose frequency codes fit its kind. It also reads the lookup tables that
 * describe those codes, and the job-schedule run log filtered by job, schedule and time range. The
 * codes follow SQL Server Agent's schedule columns: freq_type 1 once, 4 daily, 8 weekly, 16
 * monthly, 32 monthly relative; freq_subday_type 1 at a set time, 4 minutes, 8 hours;
 * freq_relative_interval 1 first, 16 last. Rows go in through the API or directly with Api.Scalar
 * and are removed in finally blocks.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class JobsScheduleTests
    {
        [Fact]
        public void EachScheduleKindIsMadeReadChangedAndDeletedThroughItsOwnRoute()
        {
            string sch = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                // Each entry pairs a route with the codes it accepts; a rejected insert fails with
                // the kind's name in the message.
                foreach (var kind in new[] { new { name = "SchOneDayTime", freq_type = 1, freq_subday_type = 1 }, new { name = "SchWeekTime", freq_type = 8, freq_subday_type = 1 },
                    new { name = "SchMonthTime", freq_type = 16, freq_subday_type = 1 }, new { name = "SchMonthLastdayTime", freq_type = 32, freq_subday_type = 1 }, new { name = "SchSubDayPeriod", freq_type = 4, freq_subday_type = 4 } })
                {
                    // Appending the route name gives each kind its own sch_no, so one kind's row
                    // can't disturb another's.
                    string no = sch + kind.name;
                    // freq_relative_interval 16 and freq_interval 8 go to every kind, and the read
                    // after the PUT checks that 16 survived.
                    var body = new { sch_no = no, sch_name = no, kind.freq_type, kind.freq_subday_type, freq_relative_interval = 16, freq_interval = 8 };
                    try
                    {
                        JObject inserted = api.Send(HttpMethod.Post, "api/" + kind.name, body);
                        Assert.False((bool)inserted["DidError"], kind.name + ": " + inserted["ErrorMessage"]);
                        // PATCH changes only sch_description and answers with the updated row.
                        Assert.Equal("patched", (string)api.Send(new HttpMethod("PATCH"), "api/" + kind.name + "/" + no, new { sch_description = "patched" })["Model"]["sch_description"]);
                        // The PUT resends the whole original body, which has no sch_description.
                        Assert.False((bool)api.Send(HttpMethod.Put, "api/" + kind.name + "/" + no, body)["DidError"]);
                        Assert.Equal(16, (int)api.Send(HttpMethod.Get, "api/" + kind.name + "/" + no)["Model"]["freq_relative_interval"]);
                        Assert.False((bool)api.Send(HttpMethod.Delete, "api/" + kind.name + "/" + no)["DidError"], kind.name);
                    }
                    finally
                    {
                        // The finally sits inside the loop, so each kind's row is deleted as soon
                        // as that kind finishes or fails.
                        Api.Scalar("DELETE FROM tb_sch WHERE sch_no = @p0", no);
                    }
                }
            }
        }

        [Fact]
        public void EachScheduleKindListsOnlyItsFrequencies()
        {
            string sch = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Six rows share one prefix: one per kind, plus a monthly-relative row with relative
            // interval 1 that no route is expected to list.
            var rows = new[]
            {
                new { no = sch + "once", freq_type = 1, freq_subday_type = 1, freq_relative_interval = 0 },
                new { no = sch + "week", freq_type = 8, freq_subday_type = 1, freq_relative_interval = 0 },
                new { no = sch + "month", freq_type = 16, freq_subday_type = 1, freq_relative_interval = 0 },
                new { no = sch + "last", freq_type = 32, freq_subday_type = 1, freq_relative_interval = 16 },
                new { no = sch + "first", freq_type = 32, freq_subday_type = 1, freq_relative_interval = 1 },
                new { no = sch + "hourly", freq_type = 4, freq_subday_type = 8, freq_relative_interval = 0 },
            };
            using (Api api = Api.Admin())
            {
                try
                {
                    foreach (var row in rows)
                    {
                        // Inserted directly so the API's insert rules don't interfere; @p0 fills
                        // both sch_no and sch_name.
                        Api.Scalar("INSERT INTO tb_sch (sch_no, sch_name, freq_type, freq_subday_type, freq_relative_interval) VALUES (@p0, @p0, @p1, @p2, @p3)",
                            row.no, row.freq_type, row.freq_subday_type, row.freq_relative_interval);
                    }
                    // Single() throws unless the route lists exactly one of the six rows, so each
                    // call proves both inclusion and exclusion; sch_name filters by the shared
                    // prefix.
                    Func<string, string> only = kind => (string)api.Send(HttpMethod.Get, "api/" + kind + "?sch_name=" + sch)["Model"].Single()["sch_no"];
                    Assert.Equal(sch + "once", only("SchOneDayTime"));
                    Assert.Equal(sch + "week", only("SchWeekTime"));
                    Assert.Equal(sch + "month", only("SchMonthTime"));
                    // This route takes freq_type 32 only with relative interval 16, so the sibling
                    // row with interval 1 is left out.
                    Assert.Equal(sch + "last", only("SchMonthLastdayTime"));
                    // The hourly row (freq_type 4, subday 8) is the one the sub-day period route
                    // lists.
                    Assert.Equal(sch + "hourly", only("SchSubDayPeriod"));
                    // Single reads are filtered by kind too: the once row asked for through the
                    // weekly route gives a null Model.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/SchWeekTime/" + sch + "once")["Model"].Type);
                }
                finally
                {
                    // The prefix is hex digits only, so LIKE prefix% holds no stray wildcard and
                    // removes exactly the six rows.
                    Api.Scalar("DELETE FROM tb_sch WHERE sch_no LIKE @p0", sch + "%");
                }
            }
        }

        [Fact]
        public void TheFrequencyCodesAreThoseOfSqlServerSchedules()
        {
            using (Api api = Api.Admin())
            {
                Assert.Equal("每週", (string)api.Send(HttpMethod.Get, "api/SchFreqType/8")["Model"]["freq_type_desc"]);
                // Seven freq_type rows, as in SQL Server Agent's seven codes 1, 4, 8, 16, 32, 64
                // and 128.
                Assert.Equal(7, (int)api.Send(HttpMethod.Get, "api/SchFreqType")["TotalRows"]);
                // Filtering the subday lookup by its description yields the single code 8, the
                // hourly type.
                Assert.Equal(8, (int)api.Send(HttpMethod.Get, "api/SchFreqSubdayType?freq_subday_type_desc=小時")["Model"].Single()["freq_subday_type"]);
                Assert.Equal("分鐘", (string)api.Send(HttpMethod.Get, "api/SchFreqSubdayType/4")["Model"]["freq_subday_type_desc"]);
                // Likewise the relative-interval lookup filtered by description yields the single
                // code 16.
                Assert.Equal(16, (int)api.Send(HttpMethod.Get, "api/SchFreqRelativeInterval?freq_relative_interval_desc=最後")["Model"].Single()["freq_relative_interval"]);
                Assert.Equal("第一個", (string)api.Send(HttpMethod.Get, "api/SchFreqRelativeInterval/1")["Model"]["freq_relative_interval_desc"]);
            }
        }

        [Fact]
        public void ScheduleRunsAreReadByJobScheduleAndTime()
        {
            string job = "J" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    // RETURNING hands back the generated job_sch_log_seq of the first row;
                    // Convert.ToInt64 accepts whichever integer type the driver returns.
                    long seq = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_sch_exec_log (ssis_job_no, sch_no, exec_status_key, last_update_time) VALUES (@p0, 'S1', '012|S', '2026-03-01 10:00') RETURNING job_sch_log_seq", job));
                    // A second run of the same job and schedule, timed after end_date.
                    Api.Scalar("INSERT INTO tb_job_sch_exec_log (ssis_job_no, sch_no, exec_status_key, last_update_time) VALUES (@p0, 'S1', '012|F', '2026-04-01 10:00')", job);
                    // Only the first row falls between begin_date and end_date, so the filtered
                    // list holds exactly its seq.
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/JobSchExecLog?sch_no=S1&ssis_job_no=" + job + "&begin_date=2026-03-01&end_date=2026-03-31")["Model"].Single()["job_sch_log_seq"]);
                    // The single read maps the row's status key to an exec_status label.
                    Assert.Equal("成功", (string)api.Send(HttpMethod.Get, "api/JobSchExecLog/" + seq)["Model"]["exec_status"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_job_sch_exec_log WHERE ssis_job_no = @p0", job);
                }
            }
        }
    }
}
