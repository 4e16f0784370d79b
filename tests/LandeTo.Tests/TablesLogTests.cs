/*
 * Tests the log endpoints against a live database with an admin Api client. The first three tests
 * write rows, either directly with Api.Scalar or through api.Send, read them back through filtered
 * GET calls, and delete them in a finally block. Each test keys its rows by a random sequence, job
 * name or event group, so the filters match only that test's rows. Error data and source lines are
 * keyed by exec_log_seq. Step errors and table runs are tied to a job run through its step row, so
 * filters on the job also reach them. The last test checks a settlement error in both the HTTP
 * answer and the day's log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// Error and event logs: error data and its source lines, step error messages and table runs found through the job run logs, events.
    /// </summary>
    public class TablesLogTests
    {
        /// <summary>
        /// Random is not thread-safe, so NewSeq takes a lock on this shared instance before drawing
        /// from it.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Returns an exec_log_seq from 2000000001 up to 2899999999, because Next(1, 900000000)
        /// excludes its upper bound. This gives each run its own key for both inserts, every query
        /// and the cleanup.
        /// </summary>
        private static long NewSeq()
        {
            lock (random)
            {
                return 2000000000L + random.Next(1, 900000000);
            }
        }

        [Fact]
        public void ErrorDataAndItsSourceLinesAreFilteredAndRead()
        {
            long exec_log_seq = NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    // The two rows differ in err_type, columnname, err_desc and create_time, so
                    // each filter below separates them. Only the first row is stamped today; the
                    // second is three days old.
                    Api.Scalar("INSERT INTO tb_err_data_log (exec_log_seq, filename, tablename, columnname, err_type, err_key, err_desc, err_content, create_time) VALUES "
                        + "(@p0, 'a.csv', 'tb_a', 'amount', 'F', 'E01', '格式錯誤', 'x1', now()), (@p0, 'a.csv', 'tb_a', 'name', 'L', 'E02', '長度錯誤', 'x2', now() - interval '3 days')", exec_log_seq);
                    Api.Scalar("INSERT INTO tb_err_data_src (exec_log_seq, line_no, tablename, data, create_time) VALUES (@p0, 1, 'tb_a', '1,abc', now()), (@p0, 2, 'tb_a', '2,def', now())", exec_log_seq);
                    string logs = "api/ErrDataLog?exec_log_seq=" + exec_log_seq;
                    // With no other filter, both rows under this exec_log_seq are counted.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, logs)["TotalRows"]);
                    // The keyword matches text in err_desc of the second row only, so Single()
                    // also proves that exactly one row comes back.
                    Assert.Equal("E02", (string)api.Send(HttpMethod.Get, logs + "&keyword=長度")["Model"].Single()["err_key"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, logs + "&err_type=F&columnname=amount")["TotalRows"]);
                    // Setting begin_date and end_date to the same day still has to cover that
                    // whole day: the row stamped now() is returned, and the one three days back is
                    // excluded.
                    JObject today = api.Send(HttpMethod.Get, logs + "&begin_date=" + DateTime.Today.ToString("yyyy-MM-dd") + "&end_date=" + DateTime.Today.ToString("yyyy-MM-dd"));
                    Assert.Equal("E01", (string)today["Model"].Single()["err_key"]);
                    // The key of the matched row is taken from the list result, so the by-id
                    // endpoint below is tested against a key the service itself reported.
                    long err_log_seq = (long)today["Model"][0]["err_log_seq"];
                    Assert.Equal("x1", (string)api.Send(HttpMethod.Get, "api/ErrDataLog/" + err_log_seq)["Model"]["err_content"]);

                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/ErrDataSrc?exec_log_seq=" + exec_log_seq)["TotalRows"]);
                    Assert.Equal(2L, (long)api.Send(HttpMethod.Get, "api/ErrDataSrc?exec_log_seq=" + exec_log_seq + "&err_content=def")["Model"].Single()["line_no"]);
                    // Filtering by both exec_log_seq and line_no returns Model as one object
                    // rather than an array, so the field is read directly without an index.
                    Assert.Equal("1,abc", (string)api.Send(HttpMethod.Get, "api/ErrDataSrc?exec_log_seq=" + exec_log_seq + "&line_no=1")["Model"]["data"]);
                }
                finally
                {
                    // Both tables are cleared by the same exec_log_seq, whether or not an
                    // assertion failed.
                    Api.Scalar("DELETE FROM tb_err_data_log WHERE exec_log_seq = @p0; DELETE FROM tb_err_data_src WHERE exec_log_seq = @p0", exec_log_seq);
                }
            }
        }

        [Fact]
        public void StepErrorsAndTableRunsAreFoundThroughTheJobRun()
        {
            // A job name made of "J" and eight hex digits from a new Guid keeps this run's job
            // rows apart from any others.
            string job = "J" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                // The job run is inserted first, and its generated key is passed to the step row.
                // The step uses the job name for both job_step_id and ssis_job_no, because @p1
                // appears twice.
                long job_log_seq = (long)Api.Scalar("INSERT INTO tb_job_exec_log (ssis_job_no, job01) VALUES (@p0, '2026-01') RETURNING job_log_seq", job);
                long step = (long)Api.Scalar("INSERT INTO tb_job_step_exec_log (job_log_seq, job_step_id, ssis_job_no) VALUES (@p0, @p1, @p1) RETURNING job_step_log_seq", job_log_seq, job);
                try
                {
                    long err_msg_seq = (long)Api.Scalar("INSERT INTO tb_err_msg_log (job_step_log_seq, err_msg, create_time) VALUES (@p0, '失敗', now()) RETURNING err_msg_seq", step);
                    Api.Scalar("INSERT INTO tb_table_exec_log (job_step_log_seq, exec_table_seq, tablename, import_mode_key, exec_status_key, create_time) VALUES (@p0, 7, 'tb_a', '042|M', 'S', now()), (@p0, 8, 'tb_b', '042|A', 'F', now())", step);

                    // The error row stores only the step key, yet every one of these filters must
                    // find it. This includes the job name, the job run key, and a
                    // job_loop_replace_desc text that matches part of the job's job01 value.
                    foreach (string filter in new[] { "ssis_job_no=" + job, "job_log_seq=" + job_log_seq, "job_step_id=" + job, "job_step_log_seq=" + step, "ssis_job_no=" + job + "&job_loop_replace_desc=2026" })
                    {
                        JObject errors = api.Send(HttpMethod.Get, "api/ErrMsgLog?" + filter);
                        Assert.Equal(1, (int)errors["TotalRows"]);
                        Assert.Equal(job, (string)errors["Model"][0]["ssis_job_no"]);
                    }
                    // A job_loop_replace_desc value that does not occur in job01 must filter the
                    // same job's error out completely.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/ErrMsgLog?ssis_job_no=" + job + "&job_loop_replace_desc=1999")["TotalRows"]);
                    Assert.Equal("失敗", (string)api.Send(HttpMethod.Get, "api/ErrMsgLog/" + err_msg_seq)["Model"]["err_msg"]);

                    string runs = "api/TableExecLog?ssis_job_no=" + job;
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, runs)["TotalRows"]);
                    // Two table runs share the step; the status filter keeps only the one marked
                    // F.
                    JArray failed = (JArray)api.Send(HttpMethod.Get, runs + "&exec_status_key=F")["Model"];
                    Assert.Equal("tb_b", (string)failed.Single()["tablename"]);
                    // The table run row holds only the step key, so a matching job_log_seq shows
                    // that the list joins back through the step to the job run.
                    Assert.Equal(job_log_seq, (long)failed[0]["job_log_seq"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, runs + "&keyword=tb_a")["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/TableExecLog?exec_table_seq=8&job_log_seq=" + job_log_seq)["TotalRows"]);
                    Assert.Equal("tb_b", (string)api.Send(HttpMethod.Get, "api/TableExecLog/" + (long)failed[0]["exec_table_log_seq"])["Model"]["tablename"]);
                }
                finally
                {
                    // Rows that reference the step are deleted before the step, and the step
                    // before the job run; the key of each was captured at insert time.
                    Api.Scalar("DELETE FROM tb_err_msg_log WHERE job_step_log_seq = @p0; DELETE FROM tb_table_exec_log WHERE job_step_log_seq = @p0;"
                        + "DELETE FROM tb_job_step_exec_log WHERE job_step_log_seq = @p0; DELETE FROM tb_job_exec_log WHERE job_log_seq = @p1", step, job_log_seq);
                }
            }
        }

        [Fact]
        public void EventsAreAddedInABatchFilteredChangedAndDeleted()
        {
            string group = "E" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    // AddList takes an array and inserts both events in one call. The error
                    // message is passed as the assertion text, so a failure shows the server's
                    // reason.
                    JObject added = api.Send(HttpMethod.Post, "api/EventDataLog/AddList", new[] { new { event_group = group, event_data = "開始" }, new { event_group = group, event_data = "結束" } });
                    Assert.False((bool)added["DidError"], (string)added["ErrorMessage"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/EventDataLog?event_group=" + group)["TotalRows"]);
                    JObject end = api.Send(HttpMethod.Get, "api/EventDataLog?event_group=" + group + "&keyword=結束");
                    long seq = (long)end["Model"].Single()["event_log_seq"];
                    // The creator field is filled in by the service from the logged-in admin, not
                    // from the request body.
                    Assert.Equal("ADMIN", (string)end["Model"][0]["creator"]);

                    // A single insert returns the new event_log_seq, which must be positive.
                    JObject inserted = api.Send(HttpMethod.Post, "api/EventDataLog", new { event_group = group, event_data = "單筆" });
                    Assert.True((long)inserted["Model"]["event_log_seq"] > 0);
                    // The PUT is keyed by the query string. The GET with event_log_seq returns a
                    // single object, so the changed text can be read directly.
                    api.Send(HttpMethod.Put, "api/EventDataLog?event_log_seq=" + seq, new { event_group = group, event_data = "完成" });
                    Assert.Equal("完成", (string)api.Send(HttpMethod.Get, "api/EventDataLog?event_log_seq=" + seq)["Model"]["event_data"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/EventDataLog?event_log_seq=" + seq)["DidError"]);
                    // Three events were added and one deleted, so the group count is back to 2.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/EventDataLog?event_group=" + group)["TotalRows"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_event_data_log WHERE event_group = @p0", group);
                }
            }
        }

        [Fact]
        public void ASettlementErrorIsEchoedAndWrittenToTheDayLog()
        {
            string mark = Guid.NewGuid().ToString("N");
            using (Api api = Api.Admin())
            {
                // api.Text returns the raw body, which here is a JSON string, hence the leading
                // quote. The echo is the mark, msg_type, msg1 and msg2 joined by slashes, followed
                // by a dash and further text this test does not check.
                string answer = api.Text("api/NICE_SETLD_ERR/" + mark + "?msg_type=E&msg1=m1&msg2=m2");
                Assert.StartsWith("\"" + mark + "/E/m1/m2-", answer);
            }
            DirectoryInfo root = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Walks up from the test's working directory until it reaches the folder that holds
            // src/NLog.config, and treats that folder as the repository root.
            while (!File.Exists(Path.Combine(root.FullName, "src/NLog.config")))
            {
                root = root.Parent;
            }
            // Path.Combine drops every earlier part when a later one is rooted. On Windows the
            // drive path wins, so the file is read from that fixed log folder, under a subfolder
            // named for today's date in yyyyMMdd form. Elsewhere the path stays under the root's
            // .run folder.
            string log = Path.Combine(root.FullName, ".run", @"c:\ibs\log", DateTime.Now.ToString("yyyyMMdd"), "log.txt");
            // The log line joins the mark to msg1 and msg2 without separators, unlike the echoed
            // answer.
            Assert.Contains(mark + "-m1m2-", File.ReadAllText(log));
        }
    }
}
