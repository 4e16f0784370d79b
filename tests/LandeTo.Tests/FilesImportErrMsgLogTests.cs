/*
 * Tests the error message log queries by seeding, straight through SQL, three runs of one job and
 * step, each with one file exec row and one error. Filtering by step id or job number returns only
 * the errors of the last failed run. A given job_step_log_seq overrides that choice, and a file
 * number filter returns errors from every run. Cleanup deletes children before parents: errors,
 * file exec rows, step rows, then job rows.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportErrMsgLogTests
    {
        [Fact]
        public void TheErrorsOfAStepOrJobAreThoseOfItsLastFailedRun()
        {
            long seq = FilesImportTests.NewSeq();
            string job = "J" + seq, stepId = "S" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    // three runs: failed, failed, succeeded; each with one error on its file
                    long[] steps = new[] { "012|F", "012|F", "012|S" }.Select(status =>
                    {
                        // Each run adds a job row with its status, a step row under it, a file
                        // exec row for seq and an error row. Every row links to the one made
                        // before it through the returned key.
                        long jobLog = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_exec_log (ssis_job_no, exec_status_key) VALUES (@p0, @p1) RETURNING job_log_seq", job, status));
                        long step = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_step_exec_log (job_log_seq, job_step_id, exec_status_key) VALUES (@p0, @p1, @p2) RETURNING job_step_log_seq", jobLog, stepId, status));
                        // The step key is built into the filename, so each run's file has a
                        // distinct name.
                        long execLog = Convert.ToInt64(Api.Scalar("INSERT INTO tb_file_exec_log (job_step_log_seq, exec_file_seq, func_key, filename, exec_status_key, create_time) VALUES (@p0, @p1, 'IMPORT', '/in/f' || @p0 || '.csv', 'FAIL', now()) RETURNING exec_log_seq", step, seq));
                        // The error text is "err " followed by the step key, so each assert can
                        // tell which run an error came from.
                        Api.Scalar("INSERT INTO tb_file_err_msg_log (job_log_seq, job_step_log_seq, exec_log_seq, err_msg, create_time) VALUES (@p0, @p1, @p2, 'err ' || @p1, now())", jobLog, step, execLog);
                        return step;
                    }).ToArray();

                    // Of the three runs, only the second run's error comes back: it is the later
                    // of the two failed runs, and the third succeeded.
                    JObject byStep = api.Send(HttpMethod.Get, "api/FileErrMsgLog?job_step_id=" + stepId);
                    Assert.Equal("err " + steps[1], (string)byStep["Model"].Single()["err_msg"]);
                    // Each error carries its file exec row nested under file_exec_logViewModel.
                    Assert.Equal(seq, (long)byStep["Model"].Single()["file_exec_logViewModel"]["exec_file_seq"]);
                    Assert.Equal(steps[1], (long)api.Send(HttpMethod.Get, "api/FileErrMsgLog?ssis_job_no=" + job)["Model"].Single()["job_step_log_seq"]);
                    // a log seq given wins over the last failed run
                    Assert.Equal(steps[0], (long)api.Send(HttpMethod.Get, "api/FileErrMsgLog?job_step_log_seq=" + steps[0] + "&job_step_id=" + stepId)["Model"].Single()["job_step_log_seq"]);
                    // Filtering by file number alone returns all three errors, with no last-run
                    // rule applied.
                    Assert.Equal(3, (int)api.Send(HttpMethod.Get, "api/FileErrMsgLog?exec_file_seq=" + seq)["TotalRows"]);
                    // "f" plus the third step key matches part of that run's filename,
                    // "/in/f<key>.csv".
                    JObject byName = api.Send(HttpMethod.Get, "api/FileErrMsgLog?exec_file_seq=" + seq + "&filename=f" + steps[2]);
                    long errSeq = (long)byName["Model"].Single()["err_msg_seq"];
                    Assert.Equal("err " + steps[2], (string)api.Send(HttpMethod.Get, "api/FileErrMsgLog/" + errSeq)["Model"]["err_msg"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileErrMsgLog?job_step_id=NO" + stepId)["TotalRows"]);
                    // Reading number 0 gives the not-found message with the 0 embedded.
                    Assert.Equal("查詢0無資料", (string)api.Send(HttpMethod.Get, "api/FileErrMsgLog/0")["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_err_msg_log WHERE exec_log_seq IN (SELECT exec_log_seq FROM tb_file_exec_log WHERE exec_file_seq = @p0)", seq);
                    Api.Scalar("DELETE FROM tb_file_exec_log WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_job_step_exec_log WHERE job_step_id = @p0", stepId);
                    Api.Scalar("DELETE FROM tb_job_exec_log WHERE ssis_job_no = @p0", job);
                }
            }
        }
    }
}
