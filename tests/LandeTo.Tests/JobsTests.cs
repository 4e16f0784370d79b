/*
 * Tests the job routes as admin: a job with steps and a schedule is listed, exported as CSV or
 * JSON, run, and its run logs read. Scripting and keyword or schedule filtering are tested too.
 * Runs start asynchronously, so tests poll the log until the expected rows appear, for at most 50
 * tries 200 ms apart, about 10 seconds. RemoveJob clears every table the tests fill for one job
 * number, and each test calls it in finally.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class JobsTests
    {
        /// <summary>
        /// A prefix plus eight hex characters from a new GUID, e.g. "J" followed by eight digits
        /// 0-9 or a-f.
        /// </summary>
        private static string NewId(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Deletes step exec logs, exec logs, steps, schedule links and the job row, in that order,
        /// so logs and child rows go before the job itself.
        /// </summary>
        private static void RemoveJob(string job)
        {
            foreach (string table in new[] { "tb_job_step_exec_log", "tb_job_exec_log", "tb_job_step", "tb_job_sch", "tb_job" })
            {
                Api.Scalar("DELETE FROM " + table + " WHERE ssis_job_no = @p0", job);
            }
        }

        [Fact]
        public void AJobWithTwoStepsAndAWeeklyScheduleIsListedDownloadedRunAndLogged()
        {
            string job = NewId("J"), sch = NewId("W");
            using (Api api = Api.Admin())
            {
                try
                {
                    Assert.False((bool)api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = job, ssis_job_name = "作業" + job, is_active = true })["DidError"]);
                    api.Send(HttpMethod.Post, "api/JobStep", new { job_step_id = job + "_1", ssis_job_no = job, step = 1, program_func_desc = "匯入", is_active = true });
                    api.Send(HttpMethod.Post, "api/JobStep", new { job_step_id = job + "_2", ssis_job_no = job, step = 2, program_func_desc = "匯出", is_active = true });
                    // freq_type 8 makes a weekly schedule; AddList then links it to the job from
                    // an array of job-schedule pairs.
                    Assert.False((bool)api.Send(HttpMethod.Post, "api/SchWeekTime", new { sch_no = sch, sch_name = "每週" + sch, freq_type = 8, freq_interval = 2 })["DidError"]);
                    Assert.False((bool)api.Send(HttpMethod.Post, "api/JobSch/AddList", new[] { new { ssis_job_no = job, sch_no = sch } })["DidError"]);

                    JObject listed = api.Send(HttpMethod.Get, "api/Job?keyword=作業" + job);
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/JobStep?ssis_job_no=" + job)["TotalRows"]);
                    // The job-schedule list carries the schedule's name along with the link.
                    Assert.Equal("每週" + sch, (string)api.Send(HttpMethod.Get, "api/JobSch?ssis_job_no=" + job)["Model"][0]["sch_name"]);

                    // api.Text returns the raw body: a header of column names starting with
                    // ssis_job_no, then one line per job.
                    string csv = api.Text("api/Job/csvfile?keyword=" + job);
                    Assert.StartsWith("ssis_job_no,ssis_job_name,", csv);
                    Assert.Contains(job + ",作業" + job + ",", csv);

                    // RunJob answers at once with the job number plus a started suffix; the run
                    // itself completes later.
                    JObject run = api.Send(HttpMethod.Get, "api/RunJob/Get/" + job);
                    Assert.False((bool)run["DidError"], (string)run["ErrorMessage"]);
                    Assert.Equal(job + "已啟動", (string)run["Model"]);
                    JObject log = null;
                    // log starts null, so the first request always happens; polling stops when the
                    // first listed row reports 012|S or after 50 tries, and a timeout surfaces as
                    // the assertions below failing.
                    for (int i = 0; i < 50 && (log == null || (string)log["Model"][0]["exec_status_key"] != "012|S"); i++)
                    {
                        Thread.Sleep(200);
                        log = api.Send(HttpMethod.Get, "api/JobExecLog?ssis_job_no=" + job);
                    }
                    // One run gives exactly one log row, which carries the job name alongside the
                    // status.
                    Assert.Equal(1, (int)log["TotalRows"]);
                    Assert.Equal("成功", (string)log["Model"][0]["exec_status"]);
                    Assert.Equal("作業" + job, (string)log["Model"][0]["ssis_job_name"]);
                    long seq = (long)log["Model"][0]["job_log_seq"];
                    Assert.Equal(job, (string)api.Send(HttpMethod.Get, "api/JobExecLog/" + seq)["Model"]["ssis_job_no"]);
                    // One step exec log row per step, two here.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/JobStepExecLog?job_log_seq=" + seq)["TotalRows"]);
                    // The job row records the status key of its last run.
                    Assert.Equal("012|S", (string)api.Send(HttpMethod.Get, "api/Job/" + job)["Model"]["last_exec_status_key"]);

                    // Running an unknown job number is an error whose message starts with the
                    // not-found text.
                    JObject missing = api.Send(HttpMethod.Get, "api/RunJob/Get/" + NewId("NONE"));
                    Assert.True((bool)missing["DidError"]);
                    Assert.StartsWith("查無作業", (string)missing["ErrorMessage"]);
                }
                finally
                {
                    RemoveJob(job);
                    // The schedule is removed through the API, since RemoveJob only clears the
                    // job-schedule link.
                    api.Send(HttpMethod.Delete, "api/Sch/" + sch);
                }
            }
        }

        [Fact]
        public void TheListAsAFileAnswersInTheNegotiatedFormat()
        {
            string job = NewId("J");
            using (Api api = Api.Admin())
            {
                try
                {
                    // The name holds a comma and quotes, so the CSV must wrap the field in quotes
                    // and double the inner ones: a, "b" becomes "a, ""b""".
                    api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = job, ssis_job_name = "a, \"b\"" });
                    HttpResponseMessage csv;
                    // A separate HttpClient is needed to send Accept: text/csv; its
                    // CookieContainer keeps whatever the login sets, so the GET runs as ADMIN.
                    using (HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Api.BaseUrl) })
                    {
                        client.PostAsync("api/Login", new StringContent("{\"userName\":\"ADMIN\",\"password\":\"admin\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
                        client.DefaultRequestHeaders.Accept.ParseAdd("text/csv");
                        // GetAsync buffers the whole body by default, so it can still be read
                        // after the client is disposed.
                        csv = client.GetAsync("api/Job/file?keyword=" + job).Result;
                    }
                    Assert.Equal("text/csv", csv.Content.Headers.ContentType.MediaType);
                    // Without a FileName the attachment is named Job.csv.
                    Assert.Equal("Job.csv", csv.Content.Headers.ContentDisposition.FileName);
                    Assert.Contains(job + ",\"a, \"\"b\"\"\",", csv.Content.ReadAsStringAsync().Result);

                    // Through the default Api client with FileName=jobs.json, the answer is JSON
                    // and the attachment takes that name.
                    HttpResponseMessage json = api.Raw(HttpMethod.Get, "api/Job/file?keyword=" + job + "&FileName=jobs.json");
                    Assert.Equal("application/json", json.Content.Headers.ContentType.MediaType);
                    Assert.Equal("jobs.json", json.Content.Headers.ContentDisposition.FileName);
                    Assert.Equal(job, (string)JArray.Parse(json.Content.ReadAsStringAsync().Result).Single()["ssis_job_no"]);

                    // The FilesExportUser user gets HTTP 403 from both export routes, a status
                    // code rather than the DidError body the other routes return.
                    using (Api nobody = FilesExportUser.With())
                    {
                        Assert.Equal(HttpStatusCode.Forbidden, nobody.Raw(HttpMethod.Get, "api/Job/file?keyword=" + job).StatusCode);
                        Assert.Equal(HttpStatusCode.Forbidden, nobody.Raw(HttpMethod.Get, "api/Job/csvfile?keyword=" + job).StatusCode);
                    }
                }
                finally
                {
                    RemoveJob(job);
                }
            }
        }

        [Fact]
        public void AJobIsChangedScriptedAndDeleted()
        {
            string job = NewId("J");
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = job, ssis_job_name = "n", retry_cnt = 1 });
                    // PATCH changes retry_cnt only; the read after it shows the name kept.
                    Assert.Equal(3, (int)api.Send(new HttpMethod("PATCH"), "api/Job/" + job, new { retry_cnt = 3 })["Model"]["retry_cnt"]);
                    Assert.Equal("n", (string)api.Send(HttpMethod.Get, "api/Job/" + job)["Model"]["ssis_job_name"]);
                    Assert.False((bool)api.Send(HttpMethod.Put, "api/Job/" + job, new { ssis_job_name = "m", delay_min = 5 })["DidError"]);
                    string update = (string)api.Send(HttpMethod.Get, "api/Job/get_update_sql?ssis_job_no=" + job)["Model"];
                    // Numbers appear unquoted in the script, so delay_min 5 is written as = 5.
                    Assert.Contains("\"delay_min\" = 5", update);
                    // The insert script is taken before the delete, so it captures the row with
                    // name m and delay_min 5.
                    string insert = (string)api.Send(HttpMethod.Get, "api/Job/get_insert_sql?ssis_job_no=" + job)["Model"];
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/Job/" + job)["DidError"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/Job/" + job)["Model"].Type);
                    // Running the captured script restores the deleted row with its name, showing
                    // the script is complete SQL; RemoveJob clears it again.
                    Api.Scalar(insert);
                    Assert.Equal("m", (string)api.Send(HttpMethod.Get, "api/Job/" + job)["Model"]["ssis_job_name"]);
                }
                finally
                {
                    RemoveJob(job);
                }
            }
        }

        [Fact]
        public void TheJobListKeepsToTheKeywordAndTheSchedule()
        {
            string a = NewId("J"), b = NewId("J"), sch = NewId("W");
            using (Api api = Api.Admin())
            {
                try
                {
                    // a's name contains b's number, so a keyword of b matches a by name and b by
                    // number.
                    api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = a, ssis_job_name = "x" + b });
                    api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = b, ssis_job_name = "y" });
                    // Links a to the schedule number directly in tb_job_sch; the filter works
                    // without any tb_sch row.
                    Api.Scalar("INSERT INTO tb_job_sch (ssis_job_no, sch_no) VALUES (@p0, @p1)", a, sch);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/Job?keyword=" + b)["TotalRows"]);
                    // A leading = in the keyword (the query reads keyword==) narrows the list to b
                    // alone, dropping a, whose name merely contains b's number.
                    Assert.Equal(b, (string)api.Send(HttpMethod.Get, "api/Job?keyword==" + b)["Model"].Single()["ssis_job_no"]);
                    // is_filter=true keeps jobs linked to sch_no, which is a; is_filter=false
                    // keeps those not linked, which is b, both still within the keyword.
                    Assert.Equal(a, (string)api.Send(HttpMethod.Get, "api/Job?keyword=" + b + "&sch_no=" + sch + "&is_filter=true")["Model"].Single()["ssis_job_no"]);
                    Assert.Equal(b, (string)api.Send(HttpMethod.Get, "api/Job?keyword=" + b + "&sch_no=" + sch + "&is_filter=false")["Model"].Single()["ssis_job_no"]);
                }
                finally
                {
                    RemoveJob(a);
                    RemoveJob(b);
                }
            }
        }

        [Fact]
        public void RunsWithLoopParametersAndExecGroupsAreLoggedWithThem()
        {
            string job = NewId("J");
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = job, ssis_job_name = "n" });
                    // The started message joins the job number and job01 to job03 with hyphens,
                    // e.g. job-a-b-c.
                    Assert.Equal(job + "-a-b-c已啟動", (string)api.Send(HttpMethod.Get, "api/RunJob/GetByJobParm/" + job + "?job01=a&job02=b&job03=c")["Model"]);
                    Assert.Equal(job + "-G1已啟動", (string)api.Send(HttpMethod.Get, "api/RunJob/GetByExecGroupParm/" + job + "?exec_group=G1")["Model"]);
                    // Both runs write their logs asynchronously, so the table is polled until two
                    // rows exist or 50 tries pass; count(*) goes through Convert.ToInt64 so any
                    // integer type the driver returns will do.
                    for (int i = 0; i < 50 && Convert.ToInt64(Api.Scalar("SELECT count(*) FROM tb_job_exec_log WHERE ssis_job_no = @p0", job)) < 2; i++)
                    {
                        Thread.Sleep(200);
                    }
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/JobExecLog?ssis_job_no=" + job)["TotalRows"]);
                    // The loop-parameter run stored its job03, found through its job01 value a.
                    Assert.Equal("c", (string)Api.Scalar("SELECT job03 FROM tb_job_exec_log WHERE ssis_job_no = @p0 AND job01 = 'a'", job));
                    // Only the exec-group run has exec_group set, so this query finds exactly that
                    // row.
                    Assert.Equal("G1", (string)Api.Scalar("SELECT exec_group FROM tb_job_exec_log WHERE ssis_job_no = @p0 AND exec_group IS NOT NULL", job));
                }
                finally
                {
                    RemoveJob(job);
                }
            }
        }
    }
}
