/*
 * Checks the export execution log API against rows written straight into its table: narrowing the
 * list by file, status, name, step and day range, reading one row, and which permissions may see
 * it. The rows go in through Api.Scalar before any request is made. The finally block removes them
 * by their two file numbers, so a failing assertion leaves nothing behind. NewSeq and
 * FilesExportUser come from the export table tests.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static LandeTo.Tests.FilesExportTableTests;

namespace LandeTo.Tests
{
    /// <summary>
    /// The lines the batch engine writes for each exported file.
    /// </summary>
    public class FilesExportExecLogTests
    {
        /// <summary>
        /// Writes one log row directly with a fixed message, so the test sets the step number, file
        /// number, status and creation time that the filters then work on.
        /// </summary>
        private static void Log(long job_step_log_seq, long exec_file_seq, string filename, string status, DateTime time)
        {
            Api.Scalar("INSERT INTO tb_file_export_exec_log (job_step_log_seq, exec_file_seq, filename, exec_status_key, exec_message, create_time) VALUES (@p0, @p1, @p2, @p3, 'done', @p4)",
                job_step_log_seq, exec_file_seq, filename, status, time);
        }

        [Fact]
        public void TheExportLogIsListedByStepFileStatusAndDayAndReadByStep()
        {
            long seq = NewSeq();
            DateTime day = new DateTime(2001, 2, 3, 23, 30, 0);
            // Two rows fall under file seq: step seq succeeds on the first day at 23:30, and step
            // seq+1 fails a day later. A third row, under file seq+1, comes two days after the
            // first.
            Log(seq, seq, "orders_20010203.csv", "S", day);
            Log(seq + 1, seq, "items_20010203.csv", "F", day.AddDays(1));
            Log(seq + 2, seq + 1, "orders_20010205.csv", "S", day.AddDays(2));
            try
            {
                using (Api api = Api.Admin())
                {
                    string list = "api/FileExportExecLog?pageSize=10&exec_file_seq=";
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, list + seq)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + seq + "&exec_status_key=F")["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + seq + "&filename=orders_")["TotalRows"]);
                    // Step seq+1 is the failed items row, so exactly one row matches.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + seq + "&job_step_log_seq=" + (seq + 1))["TotalRows"]);
                    // the end day counts whole
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + seq + "&end_date=2001-02-03")["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + seq + "&begin_date=2001-02-04")["TotalRows"]);
                    // File seq+1 holds only the row two days after the first, which lies outside
                    // this two-day window.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, list + (seq + 1) + "&begin_date=2001-02-03&end_date=2001-02-04")["TotalRows"]);

                    // The route id is the job step number, not the file number. seq+1 returns the
                    // failed items row, and seq+3 was never written, so Model is null.
                    JObject read = api.Send(HttpMethod.Get, "api/FileExportExecLog/" + (seq + 1));
                    Assert.Equal("items_20010203.csv", (string)read["Model"]["filename"]);
                    Assert.Equal("F", (string)read["Model"]["exec_status_key"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileExportExecLog/" + (seq + 3))["Model"].Type);
                }
                using (Api batchOnly = FilesExportUser.With("Batch"))
                {
                    // A user holding only Batch is refused on both the list and the read, while
                    // ViewLog alone is enough to list.
                    Assert.Equal("無權限執行", (string)batchOnly.Send(HttpMethod.Get, "api/FileExportExecLog?exec_file_seq=" + seq)["ErrorMessage"]);
                    Assert.Equal("無權限執行", (string)batchOnly.Send(HttpMethod.Get, "api/FileExportExecLog/" + seq)["ErrorMessage"]);
                }
                using (Api viewer = FilesExportUser.With("ViewLog"))
                {
                    Assert.Equal(2, (int)viewer.Send(HttpMethod.Get, "api/FileExportExecLog?exec_file_seq=" + seq)["TotalRows"]);
                }
            }
            finally
            {
                Api.Scalar("DELETE FROM tb_file_export_exec_log WHERE exec_file_seq IN (@p0, @p1)", seq, seq + 1);
            }
        }
    }
}
