/*
 * Walks one tb_file_import_table row, addressed by five query keys, through insert, keyword
 * filtering, patch, put, script generation and delete. It then replays the saved insert script
 * straight into the database and reads the row back, showing the script alone recreates the row.
 * It also checks get_max_exec_seq, which for this endpoint is filtered by exec_file_seq only.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportTableTests
    {
        [Fact]
        public void AnImportTableIsMadeReadChangedScriptedAndDeleted()
        {
            long seq = FilesImportTests.NewSeq();
            string keys = "exec_file_seq=" + seq + "&schemaname=public&tablename=sales&db_conn_id=DW&parameter_column_group=G1";
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileImportTable", new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 1, sheetname = "Sheet1", sp_name = "sp_load_sales" });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    // The keyword 'sp_load' matches the stored sp_name, and 'zzz' matches nothing.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportTable?exec_file_seq=" + seq + "&keyword=sp_load")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportTable?exec_file_seq=" + seq + "&keyword=zzz")["TotalRows"]);

                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportTable?" + keys, new { sheetname = "Sheet2" });
                    // PATCH sent only sheetname, so sp_name keeps its inserted value.
                    Assert.Equal("sp_load_sales", (string)patched["Model"]["sp_name"]);
                    // PUT raises exec_seq from 1 to 3 and sets Sheet3; the checks below depend on
                    // both values.
                    api.Send(HttpMethod.Put, "api/FileImportTable?" + keys, new { exec_seq = 3, sheetname = "Sheet3" });
                    Assert.Equal("Sheet3", (string)api.Send(HttpMethod.Get, "api/FileImportTable?" + keys)["Model"]["sheetname"]);

                    // The script is captured before the delete so it can be replayed afterwards.
                    string insertSql = (string)api.Send(HttpMethod.Get, "api/FileImportTable/get_insert_sql?" + keys)["Model"];
                    Assert.Contains("\"exec_seq\" = 3", (string)api.Send(HttpMethod.Get, "api/FileImportTable/get_update_sql?" + keys)["Model"]);
                    // The only row now has exec_seq 3, so the next number is 3 + 1 = 4.
                    Assert.Equal(4, (long)api.Send(HttpMethod.Get, "api/FileImportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportTable?" + keys)["DidError"]);
                    // With the row gone, the next number falls back to 1.
                    Assert.Equal(1, (long)api.Send(HttpMethod.Get, "api/FileImportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);
                    // Replaying the script brings back Sheet3, so the script carries every column
                    // value and not only the key.
                    Api.Scalar(insertSql);
                    Assert.Equal("Sheet3", (string)api.Send(HttpMethod.Get, "api/FileImportTable?" + keys)["Model"]["sheetname"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_import_table WHERE exec_file_seq = @p0", seq);
                }
            }
        }
    }
}
