/*
 * Covers the FileImport endpoint on tb_file and how it ties to the import-table, before-SQL and
 * data-lookup endpoints, all through an admin Api, plus refusals for a user with no permissions.
 * NewSeq supplies exec_file_seq values here and in the SQL, SSIS and table test classes; tests use
 * seq up to seq + 3 and delete those numbers in finally. The Select endpoint lists a group's
 * imports apart from the given one and those recorded for it in tb_file_depend_set, while the
 * plain list applies only the group and keyword filters.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportTests
    {
        /// <summary>
        /// Random.Next(1, 99999999) yields 1 to 99999998, so results run from 900000001 to
        /// 999999998; for example, a draw of 42 gives 900000042. Each call builds a generator
        /// seeded from a new Guid's hash, so calls do not share one seed.
        /// </summary>
        internal static long NewSeq()
        {
            return 900000000L + new Random(Guid.NewGuid().GetHashCode()).Next(1, 99999999);
        }

        [Fact]
        public void ACsvImportIsDefinedWithABeforeSqlAndALookupAndReadBack()
        {
            long seq = NewSeq();
            string group = "G" + seq;
            // A table name made from the seq lets cleanup of tb_data_lookup by tablename touch
            // only this test's lookup.
            string table = "t" + seq;
            string keys = "exec_file_seq=" + seq + "&schemaname=public&tablename=" + table + "&db_conn_id=DW&parameter_column_group=G1";
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject import = api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq, exec_group = group, file_keyword = "sales.csv", file_format_key = "011|C" });
                    Assert.False((bool)import["DidError"], (string)import["ErrorMessage"]);
                    // The creator comes back as the logged-in ADMIN without being sent.
                    Assert.Equal("ADMIN", (string)import["Model"]["creator"]);
                    api.Send(HttpMethod.Post, "api/FileImportTable", new { exec_file_seq = seq, schemaname = "public", tablename = table, db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 1 });
                    JObject before = api.Send(HttpMethod.Post, "api/FileImportBefore", new { exec_file_seq = seq, schemaname = "public", tablename = table, db_conn_id = "DW", parameter_column_group = "G1", exec_seq = 1, sql_statement = "TRUNCATE public." + table });
                    // A positive import_sql_seq shows the database assigned an id to the
                    // before-SQL row.
                    Assert.True((long)before["Model"]["import_sql_seq"] > 0);
                    // A lookup row has no exec_file_seq; it is tied to the import only by schema,
                    // table and column.
                    JObject lookup = api.Send(HttpMethod.Post, "api/FileImportDataLookup", new { schemaname = "public", tablename = table, columnname = "region", lookup_src = "N", lookup_result = "North" });
                    Assert.False((bool)lookup["DidError"], (string)lookup["ErrorMessage"]);

                    // A second import in the same group gives Select something to list.
                    JObject other = api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq + 1, exec_group = group, file_keyword = "cust.csv" });
                    Assert.False((bool)other["DidError"], (string)other["ErrorMessage"]);
                    JObject select = api.Send(HttpMethod.Get, "api/FileImport/Select?exec_group=" + group + "&exec_file_seq=" + seq);
                    Assert.Equal(1, (int)select["TotalRows"]);
                    // Select for seq leaves seq itself out, so the one row is seq + 1.
                    Assert.Equal(seq + 1, (long)select["Model"][0]["exec_file_seq"]);

                    Assert.Equal("sales.csv", (string)api.Send(HttpMethod.Get, "api/FileImport/" + seq)["Model"]["file_keyword"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportBefore?" + keys)["TotalRows"]);
                    // The lookup is read back by its four key fields.
                    Assert.Equal("North", (string)api.Send(HttpMethod.Get, "api/FileImportDataLookup?schemaname=public&tablename=" + table + "&columnname=region&lookup_src=N")["Model"]["lookup_result"]);
                    string sql = (string)api.Send(HttpMethod.Get, "api/FileImportTable/get_insert_sql?" + keys)["Model"];
                    Assert.StartsWith("INSERT INTO tb_file_import_table (", sql);
                    // The quoted table name in the script shows it was built from this test's row.
                    Assert.Contains("'" + table + "'", sql);
                    // After the delete, reading the import gives a null Model.
                    Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/FileImport/" + seq)["Message"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileImport/" + seq)["Model"].Type);
                }
                finally
                {
                    // Each related table is cleaned by the seq, and the lookup by the table name
                    // it was stored under.
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq IN (@p0, @p1)", seq, seq + 1);
                    Api.Scalar("DELETE FROM tb_file_import_table WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file_import_before WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_data_lookup WHERE tablename = @p0", table);
                }
            }
        }

        /// <summary>
        /// No row exists for exec_file_seq 1, and each verb reports that differently: GET is no
        /// error and puts the message in Message, while PUT and PATCH are errors with different
        /// ErrorMessage texts.
        /// </summary>
        [Fact]
        public void AnImportNumberThatDoesNotExistIsReportedNotChanged()
        {
            using (Api api = Api.Admin())
            {
                JObject read = api.Send(HttpMethod.Get, "api/FileImport/1");
                Assert.False((bool)read["DidError"]);
                Assert.Equal(JTokenType.Null, read["Model"].Type);
                Assert.Equal("查詢1無資料", (string)read["Message"]);

                JObject updated = api.Send(HttpMethod.Put, "api/FileImport/1", new { exec_group = "x" });
                Assert.True((bool)updated["DidError"]);
                Assert.Equal("查無資料", (string)updated["ErrorMessage"]);

                JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImport/1", new { note = "x" });
                Assert.True((bool)patched["DidError"]);
                Assert.Equal("查無資料異常", (string)patched["ErrorMessage"]);
            }
        }

        [Fact]
        public void TheSelectListLeavesOutTheImportAndWhatItDependsOnAndKeepsToTheGroup()
        {
            long seq = NewSeq();
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq, exec_group = group, file_keyword = "a.csv" });
                    api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq + 1, exec_group = group, file_keyword = "b.csv" });
                    api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq + 2, exec_group = group, file_keyword = "c.csv", note = "客戶" });
                    // This row is in group + "X", so group filters must leave it out.
                    api.Send(HttpMethod.Post, "api/FileImport", new { exec_file_seq = seq + 3, exec_group = group + "X", file_keyword = "d.csv" });
                    // Recording seq + 1 as a dependency of seq, straight in the database, is what
                    // makes Select drop it.
                    Api.Scalar("INSERT INTO tb_file_depend_set (exec_file_seq, exec_file_depend_seq) VALUES (@p0, @p1)", seq, seq + 1);

                    JObject select = api.Send(HttpMethod.Get, "api/FileImport/Select?exec_group=" + group + "&exec_file_seq=" + seq);
                    Assert.Equal(1, (int)select["TotalRows"]);
                    // Of seq, seq + 1 and seq + 2 in the group, seq is the import itself and seq +
                    // 1 its dependency, so only seq + 2 remains.
                    Assert.Equal(seq + 2, (long)select["Model"][0]["exec_file_seq"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImport/Select?exec_group=" + group + "&exec_file_seq=" + seq + "&keyword=zzz")["TotalRows"]);

                    // The plain list ignores dependencies and keeps the three rows of the group,
                    // not the "X" group row.
                    Assert.Equal(3, (int)api.Send(HttpMethod.Get, "api/FileImport?exec_group=" + group)["TotalRows"]);
                    // The keyword '客戶' matches only the note on seq + 2.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImport?exec_group=" + group + "&keyword=客戶")["TotalRows"]);
                    // With no group, a keyword equal to seq + 3 still finds exactly that row.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImport?keyword=" + (seq + 3))["TotalRows"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_depend_set WHERE exec_file_seq = @p0", seq);
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq BETWEEN @p0 AND @p1", seq, seq + 3);
                }
            }
        }

        [Fact]
        public void AUserWithoutPermissionIsRefusedImportsAndLogs()
        {
            // The registered user gets no role, so it holds no permissions.
            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            using (Api user = new Api())
            using (Api admin = Api.Admin())
            {
                try
                {
                    user.Send(HttpMethod.Post, "api/UserRegister", new { userName, password = "p1" });
                    foreach (string path in new[] { "api/FileImport", "api/FileSsis", "api/FileImportExecLog", "api/FileExecLog" })
                    {
                        JObject refused = user.Send(HttpMethod.Get, path);
                        // The path is the assertion message, so a failure names the endpoint that
                        // let the user through.
                        Assert.True((bool)refused["DidError"], path);
                        Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);
                    }
                    // Writes are refused as well as reads.
                    JObject insert = user.Send(HttpMethod.Post, "api/FileImportDataExpression", new { schemaname = "public", tablename = "t", columnname = "c" });
                    Assert.Equal("無權限執行", (string)insert["ErrorMessage"]);
                }
                finally
                {
                    // The user is removed through the admin session, since the user's own session
                    // has no rights.
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + userName);
                }
            }
        }
    }
}
