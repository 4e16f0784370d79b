/*
 * Holds the helpers the other export tests share, along with the tests of the main export table
 * API. NewSeq gives each test its own export number. Row builds a request body from the six key
 * fields plus any extra columns, and Keys turns the same keys into the query string that addresses
 * one row; the two agree because Row always sends CSV and Keys defaults to it. The tests cover the
 * full round trip, the next exec_seq number, not-found answers and the Batch and EditBatch
 * permissions. FilesExportUser creates a throwaway user for permission checks and deletes it again
 * on Dispose.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesExportTableTests
    {
        /// <summary>A fresh export number, far above any a person would pick.</summary>
        internal static long NewSeq()
        {
            // The mask keeps the low 30 bits and clears the sign bit, so the result lies from
            // 900000000000 up to 901073741823.
            return 900000000000L + (Guid.NewGuid().GetHashCode() & 0x3fffffff);
        }

        /// <summary>The query string that names one source table of an export.</summary>
        internal static string Keys(long seq, string tablename, string src_export_type_key = "CSV")
        {
            // schemaname, db_conn_id and parameter_column_group are fixed to dbo, DB1 and G1, the
            // same values Row writes, so Keys finds a row made by Row with the same table name.
            string keys = "exec_file_seq=" + seq + "&schemaname=dbo&tablename=" + tablename + "&db_conn_id=DB1&parameter_column_group=G1";
            // Passing null leaves the type out for controllers keyed on five fields, while leaving
            // the argument off gives CSV.
            return src_export_type_key == null ? keys : keys + "&src_export_type_key=" + src_export_type_key;
        }

        internal static object Row(long seq, string tablename, object extra = null)
        {
            // Every key except the export number and table name is fixed here.
            JObject row = JObject.FromObject(new { exec_file_seq = seq, schemaname = "dbo", tablename, db_conn_id = "DB1", parameter_column_group = "G1", src_export_type_key = "CSV" });
            if (extra != null)
            {
                // Merge lets extra add columns or replace src_export_type_key, as the TXT and XLSX
                // rows do, so their deletes must name that type.
                row.Merge(JObject.FromObject(extra));
            }
            return row;
        }

        [Fact]
        public void AnExportTableIsAddedListedChangedScriptedAndDeleted()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // The endpoint answers one above the export's highest exec_seq; a fresh export has
                // no rows, so first is 1.
                long first = (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"];
                JObject inserted = api.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, "orders", new { filename = "orders.csv", exec_seq = first }));
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                Assert.Equal("新增" + seq + "成功", (string)inserted["Message"]);
                Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);
                long second = (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"];
                api.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, "items", new { filename = "items.csv", exec_seq = second }));
                // With one row at exec_seq first, the next number is first + 1 (here 2).
                Assert.Equal(first + 1, second);

                JObject listed = api.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq);
                Assert.Equal(2, (int)listed["TotalRows"]);
                // The keyword items.c matches only the items.csv row.
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq + "&keyword=items.c")["TotalRows"]);

                JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileExportTable?" + Keys(seq, "orders"), new { filename = "o.csv" });
                Assert.Equal("o.csv", (string)patched["Model"]["filename"]);
                // PATCH changed only filename, so exec_seq keeps the value it was inserted with.
                Assert.Equal(first, (long)patched["Model"]["exec_seq"]);
                // PUT sets exec_seq to 7, which both the update script and the later next-number
                // check reflect.
                JObject updated = api.Send(HttpMethod.Put, "api/FileExportTable?" + Keys(seq, "orders"), new { filename = "o2.csv", exec_seq = 7 });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                Assert.Equal("o2.csv", (string)api.Send(HttpMethod.Get, "api/FileExportTable?" + Keys(seq, "orders"))["Model"]["filename"]);

                string insertSql = (string)api.Send(HttpMethod.Get, "api/FileExportTable/get_insert_sql?" + Keys(seq, "orders"))["Model"];
                Assert.StartsWith("INSERT INTO tb_file_export_table (", insertSql);
                Assert.Contains("'o2.csv'", insertSql);
                string updateSql = (string)api.Send(HttpMethod.Get, "api/FileExportTable/get_update_sql?" + Keys(seq, "orders"))["Model"];
                Assert.Contains("\"exec_seq\" = 7", updateSql);
                // The update script ends on the type key condition followed by a semicolon.
                Assert.EndsWith("\"src_export_type_key\" = 'CSV';", updateSql);

                // the script recreates a deleted row
                JObject deleted = api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "orders"));
                Assert.Equal("刪除" + seq + "-dbo.orders-DB1-G1-CSV成功", (string)deleted["Message"]);
                Api.Scalar(insertSql);
                Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq)["TotalRows"]);
                // The recreated orders row holds 7 and items holds 2, so the next number is 7 + 1
                // = 8.
                Assert.Equal(8L, (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);

                api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "orders"));
                api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "items"));
                Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq)["TotalRows"]);
            }
        }

        [Fact]
        public void TheNextExecNumberIsOneAboveTheHighestOfThatExportOnly()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                Assert.Equal(1L, (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);
                api.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, "a", new { exec_seq = 5 }));
                // The row under seq+1 has exec_seq 40 but is not counted for seq, so the answer is
                // 5 + 1 = 6.
                api.Send(HttpMethod.Post, "api/FileExportTable", Row(seq + 1, "a", new { exec_seq = 40 }));
                try
                {
                    Assert.Equal(6L, (long)api.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["Model"]);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "a"));
                    api.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq + 1, "a"));
                }
            }
        }

        [Fact]
        public void MissingExportTablesAreReportedNotChanged()
        {
            string missing = Keys(NewSeq(), "none");
            using (Api api = Api.Admin())
            {
                // Deleting keys that match no row is not an error; it only returns the not-found
                // message.
                JObject deleted = api.Send(HttpMethod.Delete, "api/FileExportTable?" + missing);
                Assert.False((bool)deleted["DidError"]);
                Assert.Equal("查無資料", (string)deleted["Message"]);

                JObject read = api.Send(HttpMethod.Get, "api/FileExportTable?" + missing);
                Assert.Equal("查詢無資料", (string)read["Message"]);
                Assert.Equal(JTokenType.Null, read["Model"].Type);

                // PATCH and PUT report the missing row as ErrorMessage, with PATCH using a
                // different text from the others, and neither creates a row.
                Assert.Equal("查無資料異常", (string)api.Send(new HttpMethod("PATCH"), "api/FileExportTable?" + missing, new { filename = "x" })["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/FileExportTable?" + missing, new { filename = "x" })["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/FileExportTable/get_insert_sql?" + missing)["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/FileExportTable/get_update_sql?" + missing)["ErrorMessage"]);
            }
        }

        [Fact]
        public void ReadingNeedsBatchAndChangingNeedsEditBatch()
        {
            long seq = NewSeq();
            using (Api admin = Api.Admin())
            using (Api reader = FilesExportUser.With("Batch"))
            using (Api nobody = FilesExportUser.With())
            {
                admin.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, "orders"));
                try
                {
                    // A user with no permissions is refused the list, the scripts and the next
                    // number.
                    Assert.Equal("無權限執行", (string)nobody.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq)["ErrorMessage"]);
                    Assert.Equal("無權限執行", (string)nobody.Send(HttpMethod.Get, "api/FileExportTable/get_insert_sql?" + Keys(seq, "orders"))["ErrorMessage"]);
                    Assert.Equal("無權限執行", (string)nobody.Send(HttpMethod.Get, "api/FileExportTable/get_max_exec_seq?exec_file_seq=" + seq)["ErrorMessage"]);

                    Assert.Equal(1, (int)reader.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq)["TotalRows"]);
                    // Batch is enough to list but not to add or delete, and the admin count
                    // afterwards shows the delete was not carried out.
                    Assert.Equal("無權限執行", (string)reader.Send(HttpMethod.Post, "api/FileExportTable", Row(seq, "more"))["ErrorMessage"]);
                    Assert.Equal("無權限執行", (string)reader.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "orders"))["ErrorMessage"]);
                    Assert.Equal(1, (int)admin.Send(HttpMethod.Get, "api/FileExportTable?exec_file_seq=" + seq)["TotalRows"]);
                }
                finally
                {
                    admin.Send(HttpMethod.Delete, "api/FileExportTable?" + Keys(seq, "orders"));
                }
            }
        }
    }

    /// <summary>
    /// A user logged in with a role of its own holding only the given permissions; removed on Dispose.
    /// </summary>
    internal class FilesExportUser : Api, IDisposable
    {
        /// <summary>
        /// Used both as the user name and as the role name; Dispose removes the rows by it.
        /// </summary>
        private readonly string name;

        private FilesExportUser(string name)
        {
            this.name = name;
        }

        public static Api With(params string[] permissions)
        {
            // FE plus eight upper-case hex digits from a new GUID, so that parallel tests get
            // different users.
            string name = "FE" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'pw')", name);
            // The role is named after the user, so the permissions granted below belong to this
            // user alone.
            Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p0)", name);
            foreach (string permission in permissions)
            {
                Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) VALUES (@p0, @p1)", name, permission);
            }
            FilesExportUser user = new FilesExportUser(name);
            // The login must succeed before the user is handed out.
            Assert.False((bool)user.Login(name, "pw")["DidError"]);
            return user;
        }

        /// <summary>
        /// Listing IDisposable again on this class makes the interface call that a using block
        /// makes reach this method even when the variable is typed Api, as With returns it.
        /// </summary>
        public new void Dispose()
        {
            // The session is closed first, then the permissions, the role link and the user row
            // are deleted in that order.
            base.Dispose();
            Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", name);
            Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", name);
            Api.Scalar("DELETE FROM tb_user WHERE \"userName\" = @p0", name);
        }
    }
}
