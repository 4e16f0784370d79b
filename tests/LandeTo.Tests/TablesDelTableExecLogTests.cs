/*
 * Tests api/DelTableExecLog, the log of table delete runs: its list filters, its single read
 * joined with the job step run and job, and its refusal of users without the right to view logs.
 * Job, step-run and delete-run rows are inserted straight into the database with keys from NewSeq
 * and names built from them, and the finally block removes them by those keys.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The table delete runs (api/DelTableExecLog), each with its job step run and job.
    /// </summary>
    public class TablesDelTableExecLogTests
    {
        /// <summary>
        /// One Random is shared by every test in the class, and NewSeq locks it because Random is
        /// not thread-safe and xUnit may run tests in parallel.
        /// </summary>
        private static readonly Random random = new Random();

        private static long NewSeq()
        {
            lock (random)
            {
                // Next(1, 900000000) returns 1 to 899999999, so keys fall between 5000000001 and
                // 5899999999, beyond the int range.
                return 5000000000L + random.Next(1, 900000000);
            }
        }

        [Fact]
        public void DeleteRunsAreFoundThroughTheirJobAndRead()
        {
            long step = NewSeq();
            // The job and table names carry the step key, so this run's rows can be found and
            // deleted apart from any others.
            string job = "J" + step, table = "tb_del" + step;
            using (Api api = Api.Admin())
            {
                try
                {
                    Api.Scalar("INSERT INTO tb_job (ssis_job_no, ssis_job_name) VALUES (@p0, '刪除批次' || @p0)", job);
                    // The step run belongs to the job and gets job_step_id job + "_1", which the
                    // single read checks later.
                    Api.Scalar("INSERT INTO tb_job_step_exec_log (job_step_log_seq, job_step_id, ssis_job_no, step, exec_status_key, create_time) VALUES (@p0, @p1 || '_1', @p1, 1, '012|S', now())", step, job);
                    // Two runs hang off the step: _a succeeded today, and _b failed three days
                    // ago; seq is the key returned for the insert and is read back later.
                    long seq = (long)Api.Scalar("INSERT INTO tb_del_table_exec_log (job_step_log_seq, exec_table_seq, tablename, exec_status_key, create_time) VALUES "
                        + "(@p0, 1, @p1 || '_a', '012|S', now()), (@p0, 2, @p1 || '_b', '012|F', now() - interval '3 days') RETURNING exec_table_log_seq", step, table);
                    // a run whose step run is gone is still listed
                    Api.Scalar("INSERT INTO tb_del_table_exec_log (job_step_log_seq, exec_table_seq, tablename, exec_status_key, create_time) VALUES (@p0, 3, @p1 || '_c', '012|S', now())", step + 1, table);

                    // The tablename filter matches part of the name, so the base name finds _a, _b
                    // and the orphan _c.
                    Assert.Equal(3, (int)api.Send(HttpMethod.Get, "api/DelTableExecLog?tablename=" + table)["TotalRows"]);
                    // The orphan run with step + 1 has no step run and so no job, which leaves two
                    // rows by job and two by step key.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/DelTableExecLog?ssis_job_no=" + job)["TotalRows"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/DelTableExecLog?job_step_log_seq=" + step)["TotalRows"]);
                    // "批次" + job is only part of the job name "刪除批次" + job, and with the F status
                    // only _b is left.
                    JObject failed = api.Send(HttpMethod.Get, "api/DelTableExecLog?ssis_job_name=批次" + job + "&exec_status_key=012|F");
                    Assert.Equal(table + "_b", (string)failed["Model"].Single()["tablename"]);
                    string today = DateTime.Today.ToString("yyyy-MM-dd");
                    // A one-day range on today drops _b, created three days ago, leaving _a and
                    // _c.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/DelTableExecLog?tablename=" + table + "&begin_date=" + today + "&end_date=" + today)["TotalRows"]);
                    Assert.Equal(table + "_c", (string)api.Send(HttpMethod.Get, "api/DelTableExecLog?tablename=" + table + "&exec_table_seq=3")["Model"].Single()["tablename"]);

                    JObject read = api.Send(HttpMethod.Get, "api/DelTableExecLog/" + seq);
                    // The message holds the key, and Model nests the step run's view with the job
                    // name taken from tb_job.
                    Assert.Equal("查詢" + seq + "成功", (string)read["Message"]);
                    Assert.Equal("刪除批次" + job, (string)read["Model"]["job_step_exec_logViewModel"]["ssis_job_name"]);
                    Assert.Equal(job + "_1", (string)read["Model"]["job_step_exec_logViewModel"]["job_step_id"]);
                }
                finally
                {
                    // The LIKE prefix also catches the orphan _c row.
                    Api.Scalar("DELETE FROM tb_del_table_exec_log WHERE tablename LIKE @p0 || '%'", table);
                    Api.Scalar("DELETE FROM tb_job_step_exec_log WHERE job_step_log_seq = @p0", step);
                    Api.Scalar("DELETE FROM tb_job WHERE ssis_job_no = @p0", job);
                }
            }
        }

        [Fact]
        public void AMissingRunIsReportedAndLogsNeedTheViewLogRight()
        {
            long seq = NewSeq();
            string user = "U" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            using (Api api = new Api())
            using (Api admin = Api.Admin())
            {
                // The fresh key matches no row, so the read reports 無資料 in Message with a null
                // Model and no error.
                JObject missing = admin.Send(HttpMethod.Get, "api/DelTableExecLog/" + seq);
                Assert.False((bool)missing["DidError"]);
                Assert.Equal("查詢" + seq + "無資料", (string)missing["Message"]);
                Assert.Equal(JTokenType.Null, missing["Model"].Type);

                api.Send(HttpMethod.Post, "api/UserRegister", new { userName = user, password = "p1" });
                try
                {
                    api.Login(user, "p1");
                    // Both the list and the single read refuse the new user with 無權限執行.
                    foreach (JObject answer in new[] { api.Send(HttpMethod.Get, "api/DelTableExecLog"), api.Send(HttpMethod.Get, "api/DelTableExecLog/" + seq) })
                    {
                        Assert.True((bool)answer["DidError"]);
                        Assert.Equal("無權限執行", (string)answer["ErrorMessage"]);
                    }
                }
                finally
                {
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + user);
                }
            }
        }
    }
}
