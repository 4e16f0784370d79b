/*
 * Drives the before-import and after-import SQL endpoints and the before-SQL endpoint through an
 * admin Api, checking the DidError, Message, ErrorMessage, TotalRows and Model fields of each JSON
 * reply. The two theories run the same steps against FileImportBefore and FileImportAfter, whose
 * rows are addressed by the import_sql_seq returned on insert. FileImportBeforeSQL rows have no
 * such number and are addressed by the five key fields sent as a query string. Each test tags its
 * rows with a fresh exec_file_seq from FilesImportTests.NewSeq and deletes by it in a finally
 * block through Api.Scalar, so rows left by a failed assertion are still removed.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportSqlTests
    {
        [Theory]
        [InlineData("FileImportBefore", "tb_file_import_before")]
        [InlineData("FileImportAfter", "tb_file_import_after")]
        public void SqlRunAroundAnImportIsMadeReadChangedScriptedAndDeleted(string controller, string table)
        {
            long seq = FilesImportTests.NewSeq();
            // The five fields that pick out one import table; here they only narrow the list, and
            // every request repeats them so other tests' rows never match.
            string keys = "exec_file_seq=" + seq + "&schemaname=public&tablename=sales&db_conn_id=DW&parameter_column_group=G1";
            using (Api api = Api.Admin())
            {
                try
                {
                    // The reply carries the stored row, and its database-assigned import_sql_seq
                    // is the id used by every later call.
                    JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 1, program_no = "P1", sql_statement = "TRUNCATE public.sales" });
                    // Passing ErrorMessage as the assertion message makes a failed insert report
                    // the server's own reason.
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    long id = (long)inserted["Model"]["import_sql_seq"];

                    // The keyword 'TRUNC' finds the row through its 'TRUNCATE public.sales'
                    // statement, and 'zzz' finds nothing, so the filter really narrows the list.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?" + keys + "&keyword=TRUNC")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/" + controller + "?" + keys + "&keyword=zzz")["TotalRows"]);
                    // PATCH sends only program_desc; the next assertion shows program_no keeps its
                    // inserted value P1.
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/" + controller + "/" + id, new { program_desc = "清空" });
                    Assert.Equal("清空", (string)patched["Model"]["program_desc"]);
                    Assert.Equal("P1", (string)patched["Model"]["program_no"]);
                    // PUT sends the whole row with exec_seq 4 and a new statement, which the
                    // update script below must reflect.
                    JObject updated = api.Send(HttpMethod.Put, "api/" + controller + "/" + id, new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 4, sql_statement = "ANALYZE public.sales" });
                    Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);

                    // The script names the controller's own table, which is why the theory passes
                    // the table name alongside the controller.
                    Assert.StartsWith("INSERT INTO " + table + " (", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_insert_sql/" + id)["Model"]);
                    // Column names are double-quoted and values single-quoted in the generated SET
                    // clause.
                    Assert.Contains("\"sql_statement\" = 'ANALYZE public.sales'", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_update_sql/" + id)["Model"]);

                    JObject deleted = api.Send(HttpMethod.Delete, "api/" + controller + "/" + id);
                    // After delete, reading gives a null Model, a second delete reports no data in
                    // Message without it being an error, and script generation reports it in
                    // ErrorMessage.
                    Assert.Equal("刪除" + id + "成功", (string)deleted["Message"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/" + controller + "/" + id)["Model"].Type);
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/" + controller + "/" + id)["Message"]);
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_insert_sql/" + id)["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM " + table + " WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        /// <summary>
        /// get_max_exec_seq answers one more than the highest exec_seq among rows matching all five
        /// keys, and 1 when none match.
        /// </summary>
        [Theory]
        [InlineData("FileImportBefore", "tb_file_import_before")]
        [InlineData("FileImportAfter", "tb_file_import_after")]
        public void TheNextExecNumberFollowsTheHighestOfTheSameImportTable(string controller, string table)
        {
            long seq = FilesImportTests.NewSeq();
            string keys = "exec_file_seq=" + seq + "&schemaname=public&tablename=sales&db_conn_id=DW&parameter_column_group=G1";
            using (Api api = Api.Admin())
            {
                try
                {
                    // No row exists yet for this seq, so the answer is 1.
                    Assert.Equal(1, (long)api.Send(HttpMethod.Get, "api/" + controller + "/get_max_exec_seq?" + keys)["Model"]);
                    api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 5 });
                    // This row differs only in parameter_column_group (G2), so it falls outside
                    // the keys: the answer is 5 + 1 = 6, not 9 + 1 = 10.
                    api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G2", exec_seq = 9 });
                    Assert.Equal(6, (long)api.Send(HttpMethod.Get, "api/" + controller + "/get_max_exec_seq?" + keys)["Model"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM " + table + " WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void ABeforeSqlOfAnImportTableIsMadeReadChangedScriptedAndDeleted()
        {
            long seq = FilesImportTests.NewSeq();
            string keys = "exec_file_seq=" + seq + "&schemaname=public&tablename=sales&db_conn_id=DW&parameter_column_group=G1";
            using (Api api = Api.Admin())
            {
                try
                {
                    // This endpoint returns no generated number; the five key fields are the row's
                    // only address.
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileImportBeforeSQL", new { exec_file_seq = seq, schemaname = "public", tablename = "sales", db_conn_id = "DW", parameter_column_group = "G1", sql_statement = "DELETE FROM public.sales" });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    // tablename=sal still finds 'sales', showing tablename is a partial match,
                    // while a different schemaname excludes the row.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportBeforeSQL?exec_file_seq=" + seq + "&tablename=sal")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportBeforeSQL?exec_file_seq=" + seq + "&schemaname=other")["TotalRows"]);

                    // PUT and PATCH both take the row's key from the query string and only the
                    // changed column in the body; the PATCH value is what the read and the scripts
                    // then show.
                    api.Send(HttpMethod.Put, "api/FileImportBeforeSQL?" + keys, new { sql_statement = "DELETE FROM public.sales WHERE 1 = 1" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportBeforeSQL?" + keys, new { sql_statement = "SELECT 1" });
                    Assert.Equal("SELECT 1", (string)patched["Model"]["sql_statement"]);
                    Assert.Contains("'SELECT 1'", (string)api.Send(HttpMethod.Get, "api/FileImportBeforeSql/get_insert_sql?" + keys)["Model"]);
                    // The update script ends with its WHERE clause over the key, whose last column
                    // is parameter_column_group.
                    Assert.EndsWith("\"parameter_column_group\" = 'G1';", (string)api.Send(HttpMethod.Get, "api/FileImportBeforeSql/get_update_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportBeforeSQL?" + keys)["DidError"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileImportBeforeSQL?" + keys)["Model"].Type);
                    // Once the row is deleted, PUT on the same key reports no data in
                    // ErrorMessage.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/FileImportBeforeSQL?" + keys, new { sql_statement = "x" })["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_import_before_sql WHERE exec_file_seq = @p0", seq);
                }
            }
        }
    }
}
