/*
 * Runs three six-key export controllers (SQL statements, exported SQL and exported headers)
 * through one shared round trip, then checks their list filters. Besides create, read, update and
 * delete, each row's insert and update scripts are fetched as SQL text. After the row is deleted,
 * the insert script is run again through Api.Scalar to show that it recreates the row with its
 * last values. The SQL statement controller serves its scripts under the tb_file_map_set route, so
 * RunJob takes the controller and the script route separately.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static LandeTo.Tests.FilesExportTableTests;

namespace LandeTo.Tests
{
    /// <summary>
    /// The SQL statements an export runs, the SQL it wrote and the headers of its files.
    /// </summary>
    public class FilesExportSqlTests
    {
        /// <summary>Adds, reads, patches, replaces, scripts and deletes one row of a six-key table.</summary>
        private static void RunJob(Api api, string controller, string scriptRoute, string table, string field, string first, string second)
        {
            long seq = NewSeq();
            // A JObject body lets each table choose the name of the column being changed.
            JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, Row(seq, "orders", new JObject { [field] = first }));
            Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
            Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
            Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq)["TotalRows"]);

            JObject patched = api.Send(new HttpMethod("PATCH"), "api/" + controller + "?" + Keys(seq, "orders"), new JObject { [field] = second });
            Assert.Equal(second, (string)patched["Model"][field]);
            // Adding ! makes the PUT value differ from the PATCH value, so the read that follows
            // proves the replace took effect.
            JObject updated = api.Send(HttpMethod.Put, "api/" + controller + "?" + Keys(seq, "orders"), new JObject { [field] = second + "!" });
            Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
            Assert.Equal(second + "!", (string)api.Send(HttpMethod.Get, "api/" + controller + "?" + Keys(seq, "orders"))["Model"][field]);

            string insertSql = (string)api.Send(HttpMethod.Get, "api/" + scriptRoute + "/get_insert_sql?" + Keys(seq, "orders"))["Model"];
            Assert.StartsWith("INSERT INTO " + table + " (", insertSql);
            string updateSql = (string)api.Send(HttpMethod.Get, "api/" + scriptRoute + "/get_update_sql?" + Keys(seq, "orders"))["Model"];
            // The update script wraps the column name in double quotes and doubles every single
            // quote in the value. For the statement table, note = 'x' appears as note = ''x''
            // followed by !.
            Assert.Contains("\"" + field + "\" = '" + second.Replace("'", "''") + "!'", updateSql);

            JObject deleted = api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "orders"));
            // The delete message carries the six keys joined as seq-dbo.orders-DB1-G1-CSV.
            Assert.Equal("刪除" + seq + "-dbo.orders-DB1-G1-CSV成功", (string)deleted["Message"]);
            // The script was fetched after the PUT, so running it brings back the deleted row with
            // the replaced value.
            Api.Scalar(insertSql);
            Assert.Equal(second + "!", (string)api.Send(HttpMethod.Get, "api/" + controller + "?" + Keys(seq, "orders"))["Model"][field]);
            api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "orders"));
            // The second delete removed the row, so a third one reports the not-found message.
            Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "orders"))["Message"]);
        }

        [Fact]
        public void AnExportSqlStatementIsKeptAndScriptedUnderTheFileMapRoute()
        {
            using (Api api = Api.Admin())
            {
                // The second value holds single quotes, which tests the escaping in the update
                // script.
                RunJob(api, "FileExportSqlStatement", "tb_file_map_set", "tb_file_export_sql_statement", "sql_statement", "SELECT * FROM orders", "SELECT id FROM orders WHERE note = 'x'");
            }
        }

        [Fact]
        public void AnExportedSqlIsKeptAndScripted()
        {
            using (Api api = Api.Admin())
            {
                RunJob(api, "FileExportedSQL", "FileExportedSQL", "tb_file_exported_sql", "sql_statement", "SELECT 1", "SELECT 2");
            }
        }

        [Fact]
        public void AnExportedHeaderIsKeptAndScripted()
        {
            using (Api api = Api.Admin())
            {
                // The header values include non-ASCII text, and the update script must carry it
                // unchanged for the Contains check to pass.
                RunJob(api, "FileExportedHeader", "FileExportedHeader", "tb_file_exported_header", "head_body", "id,name", "編號,名稱");
            }
        }

        [Fact]
        public void TheListsNarrowByTableTextAndExportType()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                foreach (string controller in new[] { "FileExportSqlStatement", "FileExportedSQL" })
                {
                    api.Send(HttpMethod.Post, "api/" + controller, Row(seq, "orders", new { sql_statement = "SELECT * FROM orders" }));
                    // These rows override the type with XLSX, so they must be deleted with that
                    // type; both header rows keep CSV.
                    api.Send(HttpMethod.Post, "api/" + controller, Row(seq, "order_items", new { sql_statement = "SELECT * FROM order_items", src_export_type_key = "XLSX" }));
                }
                api.Send(HttpMethod.Post, "api/FileExportedHeader", Row(seq, "orders", new { head_body = "id,name", head_filename = "orders_head.csv" }));
                api.Send(HttpMethod.Post, "api/FileExportedHeader", Row(seq, "order_items", new { head_body = "id,qty", head_filename = "items_head.csv" }));
                try
                {
                    foreach (string controller in new[] { "FileExportSqlStatement", "FileExportedSQL" })
                    {
                        string list = "api/" + controller + "?exec_file_seq=" + seq;
                        // tablename matches on part of the name, so order finds both orders and
                        // order_items.
                        Assert.Equal(2, (int)api.Send(HttpMethod.Get, list + "&tablename=order")["TotalRows"]);
                        // Only the order_items statement contains items, and XLS on the next line
                        // matches the XLSX row.
                        Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + "&sql_statement=items")["TotalRows"]);
                        Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + "&src_export_type_key=XLS")["TotalRows"]);
                        // Every row is under schema dbo, yet db finds none, so this filter does
                        // not match on part of the value.
                        Assert.Equal(0, (int)api.Send(HttpMethod.Get, list + "&schemaname=db")["TotalRows"]);
                    }
                    string headers = "api/FileExportedHeader?exec_file_seq=" + seq;
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, headers + "&head_body=qty")["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, headers + "&head_filename=orders_")["TotalRows"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, headers + "&src_export_type_key=CSV")["TotalRows"]);
                }
                finally
                {
                    // The deletes repeat the insert keys: order_items is XLSX for the two SQL
                    // controllers and CSV for headers.
                    foreach (string controller in new[] { "FileExportSqlStatement", "FileExportedSQL", "FileExportedHeader" })
                    {
                        api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "orders"));
                        api.Send(HttpMethod.Delete, "api/" + controller + "?" + Keys(seq, "order_items", controller == "FileExportedHeader" ? "CSV" : "XLSX"));
                    }
                }
            }
        }
    }
}
