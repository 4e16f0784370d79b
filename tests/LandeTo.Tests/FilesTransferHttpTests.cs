/*
 * Runs one insert, filter, read, update, script and delete sequence against five HTTP step
 * controllers, each keyed by exec_file_seq. It then covers the json-to-csv and the two html
 * controllers, whose rows get an export_seq from the database and may share one exec_file_seq. The
 * last test builds two users straight in the database with User, an owner holding Batch, EditBatch
 * and Owner and a reader holding only Batch. It checks that the owner's list shrinks to their own
 * step, while the reader sees every step but may not delete one.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// HTTP steps (one row per exec_file_seq) and the rows of the json/html-to-csv and link download steps (export_seq).
    /// </summary>
    public class FilesTransferHttpTests
    {
        [Theory]
        [InlineData("FileHttpH2C", "tb_file_http_h2c")]
        [InlineData("FileHttpJ2C", "tb_file_http_j2c")]
        [InlineData("FileHttpDownFile", "tb_file_http_downfile")]
        [InlineData("FileHttpDownAll", "tb_file_http_down_all")]
        [InlineData("FileHttpUp", "tb_file_http_up")]
        public void AnHttpStepIsMadeFoundScriptedAndDeleted(string controller, string table)
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                // The note embeds the seq, so the insert script check below can look for that
                // exact literal.
                JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, exec_group = group, function_name = "api/list", note = "備註" + seq });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);

                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=" + group)["TotalRows"]);
                // A keyword of just the seq, present in both exec_file_seq and the note, finds the
                // row without the group filter.
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?keyword=" + seq)["TotalRows"]);
                Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=" + group + "&keyword=nothing-like-it")["TotalRows"]);
                Assert.Equal("api/list", (string)api.Send(HttpMethod.Get, "api/" + controller + "/" + seq)["Model"]["function_name"]);
                // PUT sends the full row; only function_name changes from api/list to api/put.
                Assert.False((bool)api.Send(HttpMethod.Put, "api/" + controller + "/" + seq, new { exec_group = group, function_name = "api/put", note = "備註" + seq })["DidError"]);
                Assert.Equal("api/put", (string)api.Send(HttpMethod.Get, "api/" + controller + "/" + seq)["Model"]["function_name"]);

                string insertSql = (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_insert_sql/" + seq)["Model"];
                Assert.StartsWith("INSERT INTO " + table + " (", insertSql);
                Assert.Contains("'備註" + seq + "'", insertSql);
                // The update script's WHERE clause compares the quoted key column to the bare
                // number.
                Assert.EndsWith("WHERE \"exec_file_seq\" = " + seq + ";", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_update_sql/" + seq)["Model"]);

                Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/" + controller + "/" + seq)["Message"]);
                // After the delete, asking for the insert script is an error reporting no data.
                JObject script = api.Send(HttpMethod.Get, "api/" + controller + "/get_insert_sql/" + seq);
                Assert.True((bool)script["DidError"]);
                Assert.Equal("查無資料", (string)script["ErrorMessage"]);
            }
        }

        [Fact]
        public void JsonToCsvRowsAreNumberedByTheDatabaseAndListedUnderTheirStep()
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            using (Api api = Api.Admin())
            {
                long first = (long)api.Send(HttpMethod.Post, "api/FileHttpJson2Csv", new { exec_file_seq = seq, function_name = "orders", filename = "orders.csv", field_terminator = "," })["Model"]["export_seq"];
                long second = (long)api.Send(HttpMethod.Post, "api/FileHttpJson2Csv", new { exec_file_seq = seq, function_name = "items", filename = "items.csv", field_terminator = "\t" })["Model"]["export_seq"];
                // This row sits under seq + 1, so listing by seq must not include it.
                long other = (long)api.Send(HttpMethod.Post, "api/FileHttpJson2Csv", new { exec_file_seq = seq + 1, function_name = "orders", filename = "x.csv" })["Model"]["export_seq"];
                try
                {
                    // The database numbers rows in increasing order, so the second insert gets the
                    // larger export_seq.
                    Assert.True(second > first);
                    JObject listed = api.Send(HttpMethod.Get, "api/FileHttpJson2Csv?exec_file_seq=" + seq);
                    // The list for seq holds exactly first then second, in export_seq order,
                    // without the seq + 1 row.
                    Assert.Equal(new[] { first, second }, listed["Model"].Select(m => (long)m["export_seq"]).ToArray());
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileHttpJson2Csv?exec_file_seq=" + seq + "&keyword=items")["TotalRows"]);

                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileHttpJson2Csv/" + first, new { function_parameter = "page=1" });
                    // PATCH sent only function_parameter, so filename keeps orders.csv.
                    Assert.Equal("orders.csv", (string)patched["Model"]["filename"]);
                    // The insert script carries the patched value, so scripts read the stored row.
                    Assert.Contains("'page=1'", (string)api.Send(HttpMethod.Get, "api/FileHttpJson2Csv/get_insert_sql/" + first)["Model"]);
                }
                finally
                {
                    // All three rows are deleted by export_seq, including the one under seq + 1.
                    foreach (long export_seq in new[] { first, second, other })
                    {
                        api.Send(HttpMethod.Delete, "api/FileHttpJson2Csv/" + export_seq);
                    }
                }
                // This count runs after cleanup and shows no rows remain under seq.
                Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileHttpJson2Csv?exec_file_seq=" + seq)["TotalRows"]);
            }
        }

        [Theory]
        [InlineData("FileHttpHtml2Csv")]
        [InlineData("FileHttpHtmlDownFile")]
        public void HtmlRowsTakeTheirDownloadTypeFromTheCodes(string controller)
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            using (Api api = Api.Admin())
            {
                JObject types = api.Send(HttpMethod.Get, "api/" + controller + "/get_down_type");
                // The code list has seven entries, and the first carries the key and description
                // asserted here.
                Assert.Equal(7, (int)types["TotalRows"]);
                Assert.Equal("061|1", (string)types["Model"][0]["code_key"]);
                Assert.Equal("檔案下載", (string)types["Model"][0]["code_desc"]);

                // A key taken from that code list is stored as the row's down_type_key.
                long export_seq = (long)api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, down_type_key = "061|6", xpath = "//a", filename = "page.html" })["Model"]["export_seq"];
                JObject listed = api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq + "&keyword=page");
                // Single() also fails unless exactly one row matches the keyword 'page'.
                Assert.Equal("061|6", (string)listed["Model"].Single()["down_type_key"]);

                JObject updated = api.Send(HttpMethod.Put, "api/" + controller + "/" + export_seq, new { exec_file_seq = seq, down_type_key = "061|7", xpath = "//a", filename = "page.html" });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                // The update script shows the key changed by the PUT.
                Assert.Contains("\"down_type_key\" = '061|7'", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_update_sql/" + export_seq)["Model"]);
                api.Send(HttpMethod.Delete, "api/" + controller + "/" + export_seq);
                // After the delete, reading by export_seq gives a null Model.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/" + controller + "/" + export_seq)["Model"].Type);
            }
        }

        [Fact]
        public void AnOwnerSeesOnlyOwnStepsAndAReaderMayNotEdit()
        {
            string owner = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            string reader = owner + "R";
            // Two adjacent numbers: mine for the owner's step, others for the admin's.
            long mine = FilesTransferExtensionTests.NewSeq(), others = mine + 1;
            string group = "G" + mine;
            try
            {
                // The users are written directly into the database, with no registration call.
                FilesTransferHttpTests.User(owner, "Batch", "EditBatch", "Owner");
                FilesTransferHttpTests.User(reader, "Batch");
                using (Api admin = Api.Admin())
                using (Api own = new Api())
                using (Api read = new Api())
                {
                    own.Login(owner, "p");
                    read.Login(reader, "p");
                    // The admin makes the step under others, and the owner makes the one under
                    // mine, both in one group.
                    admin.Send(HttpMethod.Post, "api/FileHttpDownAll", new { exec_file_seq = others, exec_group = group });
                    own.Send(HttpMethod.Post, "api/FileHttpDownAll", new { exec_file_seq = mine, exec_group = group });

                    // Single() also fails unless the owner sees exactly one row, and it must be
                    // the owner's own.
                    Assert.Equal(mine, (long)own.Send(HttpMethod.Get, "api/FileHttpDownAll?exec_group=" + group)["Model"].Single()["exec_file_seq"]);
                    // The reader, without Owner, sees both rows of the group.
                    Assert.Equal(2, (int)read.Send(HttpMethod.Get, "api/FileHttpDownAll?exec_group=" + group)["TotalRows"]);

                    // Holding only Batch, the reader is refused a delete with the no-permission
                    // message.
                    JObject refused = read.Send(HttpMethod.Delete, "api/FileHttpDownAll/" + mine);
                    Assert.True((bool)refused["DidError"]);
                    Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);
                    // The admin still sees two rows, so the refused delete changed nothing.
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/FileHttpDownAll?exec_group=" + group)["TotalRows"]);
                }
            }
            finally
            {
                Api.Scalar("DELETE FROM tb_file_http_down_all WHERE exec_file_seq IN (@p0, @p1)", mine, others);
                // User makes each role name equal to its user name, so the user names also clear
                // the roles and permissions.
                Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" IN (@p0, @p1)", owner, reader);
                Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" IN (@p0, @p1)", owner, reader);
                Api.Scalar("DELETE FROM tb_user WHERE \"userName\" IN (@p0, @p1)", owner, reader);
            }
        }

        /// <summary>
        /// A user (password p) whose own role holds only these permissions.
        /// </summary>
        internal static void User(string userName, params string[] permissions)
        {
            // The password is stored as the literal 'p', which is what the tests pass to Login.
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p')", userName);
            // The role is named after the user, so it holds only the permissions added below.
            Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p0)", userName);
            foreach (string permission in permissions)
            {
                // One permission row per name given; with no names the role holds no permissions.
                Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) VALUES (@p0, @p1)", userName, permission);
            }
        }
    }
}
