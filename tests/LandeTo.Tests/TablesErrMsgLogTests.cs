/*
 * Tests api/TableErrMsgLog, which lists table error messages. Filtered by step or job, it returns
 * only the errors of the last failed run. Filtered by table, it returns every run. Three job runs
 * are built straight in the database, each with a step run, a table run and one error row, and the
 * finally block removes them child first.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class TablesErrMsgLogTests
    {
        [Fact]
        public void TheTableErrorsOfAStepOrJobAreThoseOfItsLastFailedRun()
        {
            // seq becomes the exec_table_seq of every table run and the suffix of the job, step
            // and table names.
            long seq = FilesImportTests.NewSeq();
            string job = "J" + seq, stepId = "S" + seq, table = "t" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    // three runs: failed, failed, succeeded; each with one error on its table
                    long[] steps = new[] { "012|F", "012|F", "012|S" }.Select(status =>
                    {
                        // Each run chains four inserts through their returned keys; the error text
                        // carries the step key, so the assertions can tell the runs apart.
                        long jobLog = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_exec_log (ssis_job_no, exec_status_key) VALUES (@p0, @p1) RETURNING job_log_seq", job, status));
                        long step = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_step_exec_log (job_log_seq, job_step_id, exec_status_key) VALUES (@p0, @p1, @p2) RETURNING job_step_log_seq", jobLog, stepId, status));
                        long tableLog = Convert.ToInt64(Api.Scalar("INSERT INTO tb_table_exec_log (job_step_log_seq, exec_table_seq, tablename, create_time) VALUES (@p0, @p1, @p2, now()) RETURNING exec_table_log_seq", step, seq, table));
                        Api.Scalar("INSERT INTO tb_table_err_msg_log (exec_table_log_seq, err_msg, create_time) VALUES (@p0, 'err ' || @p1, now())", tableLog, step);
                        return step;
                    }).ToArray();

                    JObject byStep = api.Send(HttpMethod.Get, "api/TableErrMsgLog?job_step_id=" + stepId);
                    // The third run succeeded, so the second, the last one that failed, is the
                    // only one returned by step.
                    Assert.Equal("err " + steps[1], (string)byStep["Model"].Single()["err_msg"]);
                    Assert.Equal(steps[1], (long)api.Send(HttpMethod.Get, "api/TableErrMsgLog?ssis_job_no=" + job)["Model"].Single()["job_step_log_seq"]);
                    // Filtered by table alone, all three errors are listed, with no last-failed
                    // rule.
                    Assert.Equal(3, (int)api.Send(HttpMethod.Get, "api/TableErrMsgLog?exec_table_seq=" + seq + "&tablename=" + table)["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/TableErrMsgLog?job_step_id=NO" + stepId)["TotalRows"]);
                }
                finally
                {
                    // Errors are found through their table runs before those table runs are
                    // deleted, followed by step runs and then job runs.
                    Api.Scalar("DELETE FROM tb_table_err_msg_log WHERE exec_table_log_seq IN (SELECT exec_table_log_seq FROM tb_table_exec_log WHERE exec_table_seq = @p0)", seq);
                    Api.Scalar("DELETE FROM tb_table_exec_log WHERE exec_table_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_job_step_exec_log WHERE job_step_id = @p0", stepId);
                    Api.Scalar("DELETE FROM tb_job_exec_log WHERE ssis_job_no = @p0", job);
                }
            }
        }
    }
}
