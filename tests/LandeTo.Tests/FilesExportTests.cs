/*
 * Tests the export settings API over HTTP as signed-in users. Each test keys its rows by a number
 * from NewSeq, reads the JSON envelope that Send returns (DidError, ErrorMessage, Message, Model,
 * TotalRows) and removes what it made in a finally block. RunJob runs one add, list, patch,
 * replace, read and delete round through a given kind's controller, and five tests call it once
 * per kind. The remaining tests cover the main route with its header and table rows, absent
 * exports, keyword search, rows scoped to their maker, and the Batch and EditBatch rights.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static LandeTo.Tests.FilesExportTableTests;

namespace LandeTo.Tests
{
    /// <summary>
    /// Export settings of each kind; deleting one and scripting it are FileController's, which they all extend.
    /// </summary>
    public class FilesExportTests
    {
        /// <summary>
        /// Builds the body every export route in this file is posted with. The filename and both
        /// table names are fixed, so tests vary only the number, group and note. The default note
        /// is what the owner test later expects to find unchanged on the admin's row.
        /// </summary>
        private static object Export(long seq, string group, string note = "匯出")
        {
            return new { exec_file_seq = seq, exec_group = group, filename = "export_{yyyyMMdd}.csv", tablename = "orders", tablefullname = "dbo.orders", note };
        }

        [Fact]
        public void ANewUserDefinesAnExportWithAHeaderAndTwoTablesListsItAndReadsItsInsertSql()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // The add reply's Message embeds the number, so the assert below checks it against
                // the exact seq that was sent.
                JObject export = api.Send(HttpMethod.Post, "api/FileExport", Export(seq, "EXP"));
                Assert.False((bool)export["DidError"], (string)export["ErrorMessage"]);
                Assert.Equal("新增" + seq + "成功", (string)export["Message"]);
                JObject header = api.Send(HttpMethod.Post, "api/FileExportedHeader", Row(seq, "orders", new { head_filename = "orders_{yyyyMMdd}.csv", head_body = "編號,名稱" }));
                Assert.False((bool)header["DidError"], (string)header["ErrorMessage"]);
                foreach (string table in new[] { "orders", "order_items" })
                {
                    // The value from get_max_exec_seq is read again before each table add and sent
                    // back as that row's exec_seq. The check further down expects the two tables
                    // to end up with 1 and 2, so for a new export this route yields 1 first and
                    // then 2.
                    long exec_seq = (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"];
                    JObject added = api.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, table, new { filename = table + ".csv", exec_seq }));
                    Assert.False((bool)added["DidError"], (string)added["ErrorMessage"]);
                }
                // Everything added above is removed in finally, whether or not the checks in this
                // block pass.
                try
                {
                    // Using the export's own number as the keyword narrows group EXP to this
                    // single export.
                    JObject listed = api.Send(HttpMethod.Get, "api/FileExport?exec_group=EXP&keyword=" + seq);
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    Assert.Equal("export_{yyyyMMdd}.csv", (string)listed["Model"][0]["filename"]);
                    JObject tables = api.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq);
                    Assert.Equal(2, (int)tables["TotalRows"]);
                    Assert.Equal(new[] { 1L, 2L }, new[] { (long)tables["Model"][0]["exec_seq"], (long)tables["Model"][1]["exec_seq"] });
                    Assert.Equal("編號,名稱", (string)api.Send(HttpMethod.Get, "api/FileExportedHeader?exec_file_seq=" + seq)["Model"][0]["head_body"]);

                    // The export's own insert script comes from the api/File route with the number
                    // as a query value, and it targets tb_file.
                    string exportSql = (string)api.Send(HttpMethod.Get, "api/File/get_insert_sql?exec_file_seq=" + seq)["Model"];
                    Assert.StartsWith("INSERT INTO tb_file (", exportSql);
                    Assert.Contains("'export_{yyyyMMdd}.csv'", exportSql);
                    // Table rows are named by Keys(seq, table), the same pair that deletes them in
                    // finally.
                    string tableSql = (string)api.Send(HttpMethod.Get, "api/FileExportTable/get_insert_sql?" + Keys(seq, "order_items"))["Model"];
                    Assert.StartsWith("INSERT INTO tb_file_export_table (", tableSql);
                    Assert.Contains("'order_items.csv'", tableSql);
                }
                finally
                {
                    // The table and header rows are deleted before the export they hang from, and
                    // the export delete is checked last for its message.
                    api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "orders"));
                    api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "order_items"));
                    api.Send(HttpMethod.Delete, "api/FileExportedHeader?" + Keys(seq, "orders"));
                    JObject deleted = api.Send(HttpMethod.Delete, "api/FileExport/" + seq);
                    Assert.Equal("刪除" + seq + "成功", (string)deleted["Message"]);
                }
            }
        }

        [Fact]
        public void AnExportThatDoesNotExistIsReportedNotChanged()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // Deleting an absent export is not flagged as an error: DidError stays false,
                // Message carries the not-found text and Model is null.
                JObject deleted = api.Send(HttpMethod.Delete, "api/FileExport/" + seq);
                Assert.False((bool)deleted["DidError"]);
                Assert.Equal("查無資料", (string)deleted["Message"]);
                Assert.Equal(JTokenType.Null, deleted["Model"].Type);

                // A read reports the absence in Message. PATCH, PUT and get_insert_sql report it
                // in ErrorMessage instead, and PATCH uses a different text from the other two.
                Assert.Equal("查詢" + seq + "無資料", (string)api.Send(HttpMethod.Get, "api/FileExport/" + seq)["Message"]);
                Assert.Equal("查無資料異常", (string)api.Send(new HttpMethod("PATCH"), "api/FileExport/" + seq, new { note = "x" })["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/FileExport/" + seq, Export(seq, "EXP"))["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/File/get_insert_sql?exec_file_seq=" + seq)["ErrorMessage"]);
                // A count taken straight from tb_file shows that none of the calls above, PUT
                // included, created the row.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_file WHERE exec_file_seq = @p0", seq));
            }
        }

        /// <summary>Adds, finds, patches, replaces and deletes one export through the kind's own routes.</summary>
        private static void RunJob(string controller, string tableField = "tablename")
        {
            // The single-row route is the controller path followed by the number.
            long seq = NewSeq();
            string one = "api/" + controller + "/" + seq;
            using (Api api = Api.Admin())
            {
                JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, Export(seq, "EXP"));
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // The body sent no creator, so the server fills it from the signed-in admin.
                Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=EXP&keyword=" + seq)["TotalRows"]);

                JObject patched = api.Send(new HttpMethod("PATCH"), one, new { note = "改" });
                Assert.Equal("改", (string)patched["Model"]["note"]);
                // A PATCH that sends only note leaves the table field as it was. Stripping "dbo."
                // lets this one check cover both the bare name and the script kind's full name.
                Assert.Equal("orders", ((string)patched["Model"][tableField]).Replace("dbo.", ""));
                // A JObject is used because the table field's name depends on the kind. The PUT
                // sends no number, filename or creator.
                JObject updated = api.Send(HttpMethod.Put, one, new JObject { ["exec_group"] = "EXP", ["note"] = "再改", [tableField] = "items" });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                JObject read = api.Send(HttpMethod.Get, one);
                Assert.Equal("items", (string)read["Model"][tableField]);
                // The creator survives the PUT, although the PUT body did not carry it.
                Assert.Equal("ADMIN", (string)read["Model"]["creator"]);

                Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, one)["Message"]);
                // Once the row is deleted, reading it yields a null Model instead of an error.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, one)["Model"].Type);
            }
        }

        [Fact]
        public void AnExportOfAllIsKept()
        {
            RunJob("FileExportAll");
        }

        [Fact]
        public void ABlobExportIsKept()
        {
            RunJob("FileExportBlob");
        }

        [Fact]
        public void AnHkExportIsKept()
        {
            RunJob("FileExportHK");
        }

        [Fact]
        public void ATsqlExportIsKept()
        {
            RunJob("FileExportTsql");
        }

        [Fact]
        public void AScriptExportIsKept()
        {
            // The script kind is checked on tablefullname, the field where it holds its table.
            RunJob("FileExportScript", "tablefullname");
        }

        [Fact]
        public void TheKeywordSearchesNumberNoteGroupFileAndTable()
        {
            long seq = NewSeq();
            // A group named after the number keeps these two rows apart from every other export in
            // the totals below.
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                api.Send(HttpMethod.Post, "api/FileExport", Export(seq, group, "每日訂單"));
                // the script kind keeps the table's full name, not its bare name
                api.Send(HttpMethod.Post, "api/FileExportScript", Export(seq + 1, group, "月結"));
                try
                {
                    string list = "api/FileExport?exec_group=" + group + "&keyword=";
                    // With no keyword, the main route lists both rows, including the one added
                    // through the script route.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileExport?exec_group=" + group)["TotalRows"]);
                    // Searching for seq + 1 matches only the second row's number.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + (seq + 1))["TotalRows"]);
                    // This keyword appears in the first row's note only.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + "訂單")["TotalRows"]);
                    // Both filenames contain this text, so both rows match.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, list + "yyyyMMdd")["TotalRows"]);
                    // Only one row matches a fragment of the bare table name, because the script
                    // row does not hold it as a bare name.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, list + "rder")["TotalRows"]);
                    // The script route finds its row by the "dbo." prefix of its full table name.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExportScript?exec_group=" + group + "&keyword=dbo.")["TotalRows"]);
                    // The blob route lists neither row, even though both filenames contain the
                    // keyword.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExportBlob?exec_group=" + group + "&keyword=yyyyMMdd")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, list + "none")["TotalRows"]);
                }
                finally
                {
                    // Both rows are deleted through the main route, the script row included.
                    api.Send(HttpMethod.Delete, "api/FileExport/" + seq);
                    api.Send(HttpMethod.Delete, "api/FileExport/" + (seq + 1));
                }
            }
        }

        [Fact]
        public void AnOwnerSeesAndChangesOnlyTheExportsTheyMade()
        {
            long seq = NewSeq();
            string group = "G" + seq;
            using (Api admin = Api.Admin())
            using (Api owner = FilesExportUser.With("Batch", "EditBatch", "Owner"))
            {
                // The admin makes row seq and the owner makes row seq + 1, both in one fresh
                // group.
                admin.Send(HttpMethod.Post, "api/FileExport", Export(seq, group));
                owner.Send(HttpMethod.Post, "api/FileExport", Export(seq + 1, group));
                try
                {
                    // On every kind's list, the owner sees only the row they made, while the admin
                    // below sees both.
                    foreach (string controller in new[] { "FileExport", "FileExportAll", "FileExportBlob", "FileExportHK", "FileExportTsql", "FileExportScript" })
                    {
                        JObject seen = owner.Send(HttpMethod.Get, "api/" + controller + "?exec_group=" + group);
                        Assert.Equal(1, (int)seen["TotalRows"]);
                        Assert.Equal(seq + 1, (long)seen["Model"][0]["exec_file_seq"]);
                    }
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/FileExport?exec_group=" + group)["TotalRows"]);

                    foreach (string controller in new[] { "FileExport", "FileExportAll", "FileExportBlob", "FileExportHK", "FileExportTsql", "FileExportScript" })
                    {
                        // To the owner, the admin's row reads as null, and PUT and PATCH on it
                        // fail with the same text as for an absent row. A PUT on the owner's own
                        // row succeeds.
                        Assert.Equal(JTokenType.Null, owner.Send(HttpMethod.Get, "api/" + controller + "/" + seq)["Model"].Type);
                        Assert.Equal("查無資料異常", (string)owner.Send(HttpMethod.Put, "api/" + controller + "/" + seq, Export(seq, group, "他人"))["ErrorMessage"]);
                        Assert.Equal("查無資料異常", (string)owner.Send(new HttpMethod("PATCH"), "api/" + controller + "/" + seq, new { note = "他人" })["ErrorMessage"]);
                        Assert.False((bool)owner.Send(HttpMethod.Put, "api/" + controller + "/" + (seq + 1), Export(seq + 1, group, "自己"))["DidError"]);
                    }
                    // The admin's row keeps its default note, and the owner's row holds the note
                    // from the last PUT in the loop.
                    Assert.Equal("匯出", (string)admin.Send(HttpMethod.Get, "api/FileExport/" + seq)["Model"]["note"]);
                    Assert.Equal("自己", (string)admin.Send(HttpMethod.Get, "api/FileExport/" + (seq + 1))["Model"]["note"]);
                }
                finally
                {
                    admin.Send(HttpMethod.Delete, "api/FileExport/" + seq);
                    admin.Send(HttpMethod.Delete, "api/FileExport/" + (seq + 1));
                }
            }
        }

        [Fact]
        public void ReadingAnExportNeedsBatchAndDefiningOneNeedsEditBatch()
        {
            long seq = NewSeq();
            // nobody is made with no names, and reader with Batch only.
            using (Api nobody = FilesExportUser.With())
            using (Api reader = FilesExportUser.With("Batch"))
            {
                // Without Batch, both the list and the single-row read are refused.
                Assert.Equal("無權限執行", (string)nobody.Send(HttpMethod.Get, "api/FileExport")["ErrorMessage"]);
                Assert.Equal("無權限執行", (string)nobody.Send(HttpMethod.Get, "api/FileExportHK/" + seq)["ErrorMessage"]);
                // Batch alone cannot add or delete an export.
                Assert.Equal("無權限執行", (string)reader.Send(HttpMethod.Post, "api/FileExport", Export(seq, "EXP"))["ErrorMessage"]);
                Assert.Equal("無權限執行", (string)reader.Send(HttpMethod.Delete, "api/FileExport/" + seq)["ErrorMessage"]);
                // The refused add left nothing in tb_file.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_file WHERE exec_file_seq = @p0", seq));
            }
        }
    }
}
