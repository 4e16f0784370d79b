/*
 * Tests the read routes for three exec logs, using rows inserted straight through SQL. The first
 * test makes one step row with an import log and an other log under it, and checks their filters
 * and the read by step log number. The second makes a job, a step in it and a file log. It checks
 * that job, step, loop description, keyword and func_key filters reach the file log through its
 * step and job. Cleanup deletes the logs first and their step and job rows last.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportLogTests
    {
        [Fact]
        public void TheLogsOfAnImportStepAreListedAndReadByItsStep()
        {
            long seq = FilesImportTests.NewSeq();
            // Declared before try so that the finally block can use it; it stays 0 if the insert
            // fails.
            long step = 0;
            using (Api api = Api.Admin())
            {
                try
                {
                    // The step id is built in SQL as "S" followed by seq, which is passed as a
                    // string.
                    step = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_step_exec_log (job_step_id) VALUES ('S' || @p0) RETURNING job_step_log_seq", seq.ToString()));
                    Api.Scalar("INSERT INTO tb_file_import_exec_log (job_step_log_seq, exec_file_seq, filename, sheetname, exec_status_key, total_cnt, success_cnt, fail_cnt, create_time) VALUES (@p0, @p1, 'sales.csv', 'Sheet1', 'FAIL', 10, 7, 3, now())", step, seq);
                    Api.Scalar("INSERT INTO tb_file_other_exec_log (job_step_log_seq, exec_file_seq, func_key, filename, exec_status_key, create_time) VALUES (@p0, @p1, 'SSIS', 'Load.dtsx', 'OK', now())", step, seq);

                    // fail_cnt 3, the sheet name fragment "Sheet" and status FAIL all match the
                    // single import row.
                    JObject imports = api.Send(HttpMethod.Get, "api/FileImportExecLog?exec_file_seq=" + seq + "&fail_cnt=3&sheetname=Sheet&exec_status_key=FAIL");
                    Assert.Equal(1, (int)imports["TotalRows"]);
                    Assert.Equal(7, (int)imports["Model"][0]["success_cnt"]);
                    // A fail_cnt of 4 finds nothing for a row whose fail_cnt is 3.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportExecLog?exec_file_seq=" + seq + "&fail_cnt=4")["TotalRows"]);
                    // The row was created at now(), so an end date far in the past leaves it out.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportExecLog?exec_file_seq=" + seq + "&end_date=2000-01-01")["TotalRows"]);
                    // The number in the read route is the step log key, not a key of the log row
                    // itself.
                    Assert.Equal("sales.csv", (string)api.Send(HttpMethod.Get, "api/FileImportExecLog/" + step)["Model"]["filename"]);

                    // A begin date of today keeps the row made at now(), and "Load" matches part
                    // of its filename.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileOtherExecLog?exec_file_seq=" + seq + "&func_key=SSIS&filename=Load&begin_date=" + DateTime.Today.ToString("yyyy-MM-dd"))["TotalRows"]);
                    // The other log row's func_key is SSIS, so filtering by IMPORT excludes it.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileOtherExecLog?exec_file_seq=" + seq + "&func_key=IMPORT")["TotalRows"]);
                    Assert.Equal("OK", (string)api.Send(HttpMethod.Get, "api/FileOtherExecLog/" + step)["Model"]["exec_status_key"]);
                    Assert.Equal("查詢0無資料", (string)api.Send(HttpMethod.Get, "api/FileOtherExecLog/0")["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_import_exec_log WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file_other_exec_log WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_job_step_exec_log WHERE job_step_log_seq = @p0", step);
                }
            }
        }

        [Fact]
        public void TheFileLogKeepsToTheJobItsStepRanIn()
        {
            long seq = FilesImportTests.NewSeq();
            string job = "J" + seq;
            long jobLog = 0, step = 0;
            using (Api api = Api.Admin())
            {
                try
                {
                    // The job row carries a loop description that the filter below matches by a
                    // fragment.
                    jobLog = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_exec_log (ssis_job_no, job_loop_replace_desc) VALUES (@p0, 'loop 2026-12') RETURNING job_log_seq", job));
                    step = Convert.ToInt64(Api.Scalar("INSERT INTO tb_job_step_exec_log (job_log_seq, job_step_id) VALUES (@p0, 'STEP1') RETURNING job_step_log_seq", jobLog));
                    Api.Scalar("INSERT INTO tb_file_exec_log (job_step_log_seq, exec_file_seq, func_key, filename, sheetname, exec_status_key, create_time) VALUES (@p0, @p1, 'IMPORT', '/in/sales.csv', 'Sheet1', 'FAIL', now())", step, seq);

                    // The job number filter reaches the file log through its step's job_log_seq.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExecLog?exec_file_seq=" + seq + "&ssis_job_no=" + job)["TotalRows"]);
                    // The job key, step id, loop description fragment and filename keyword all
                    // match this one row at once.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExecLog?job_log_seq=" + jobLog + "&job_step_id=STEP1&job_loop_replace_desc=2026&keyword=sales")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExecLog?exec_file_seq=" + seq + "&ssis_job_no=OTHER")["TotalRows"]);
                    // A wrong step id, or below a wrong func_key, each drops the row.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExecLog?exec_file_seq=" + seq + "&job_step_id=STEP2")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExecLog?exec_file_seq=" + seq + "&func_key=EXPORT")["TotalRows"]);
                    Assert.Equal("/in/sales.csv", (string)api.Send(HttpMethod.Get, "api/FileExecLog/" + step)["Model"]["filename"]);
                }
                finally
                {
                    // The file log is deleted first, then its step, then the job the step points
                    // to.
                    Api.Scalar("DELETE FROM tb_file_exec_log WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_job_step_exec_log WHERE job_step_log_seq = @p0", step);
                    Api.Scalar("DELETE FROM tb_job_exec_log WHERE job_log_seq = @p0", jobLog);
                }
            }
        }
    }
}
