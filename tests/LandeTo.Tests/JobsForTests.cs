/*
 * Drives three loop routes that share tb_table_set rows: api/For, which also keeps data and
 * last-data SQL in side tables, api/Ford, and api/Fors, which keeps date SQL. The tests cover
 * creating rows, keyword search, PATCH and PUT, delete, the answers for numbers that have no row,
 * and how rights and ownership limit what a registered user sees and changes. Each test draws its
 * key from NewSeq. Its finally block calls Remove, which clears that key from tb_table_set and
 * from the three SQL tables by direct SQL, whatever the API left behind.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The loops over table settings: api/For (with its data and last-data SQL), api/Ford, api/Fors (with its date SQL), all over tb_table_set.
    /// </summary>
    public class JobsForTests
    {
        /// <summary>
        /// Random is not thread-safe, so NewSeq locks this shared instance while drawing.
        /// </summary>
        private static readonly Random random = new Random();
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        /// <summary>
        /// Keys fall in 4000000001 to 4899999999, because Next excludes its upper bound of
        /// 900000000. That range lies beyond int, so the keys are long.
        /// </summary>
        private static long NewSeq()
        {
            lock (random)
            {
                return 4000000000L + random.Next(1, 900000000);
            }
        }

        private static void Remove(long seq)
        {
            Api.Scalar("DELETE FROM tb_table_set WHERE exec_table_seq = @p0; DELETE FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0; "
                + "DELETE FROM tb_for_lastdata_sql_statement WHERE exec_table_seq = @p0; DELETE FROM tb_date_sql_statement WHERE exec_table_seq = @p0", seq);
        }

        [Fact]
        public void ADataLoopKeepsItsDataAndLastDataSql()
        {
            long seq = NewSeq();
            string table = "t_for" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    // A single post writes the table setting together with its data and last-data
                    // SQL.
                    JObject inserted = api.Send(HttpMethod.Post, "api/For", new { exec_table_seq = seq, exec_group = "G" + seq, schemaname = "public", tablename = table, sql_statement = "select 1", for_data_sql_statement = "select d" + seq, for_lastdata_sql_statement = "select max(d)" });
                    Assert.Equal("新增" + seq + "成功", (string)inserted["Message"]);
                    // The keyword matches the "schema.table" form built from schemaname and
                    // tablename, and also the data SQL text.
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/For?keyword=public." + table)["Model"].Single()["exec_table_seq"]);
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/For?keyword=select d" + seq)["Model"].Single()["exec_table_seq"]);
                    Assert.Equal("select max(d)", (string)api.Send(HttpMethod.Get, "api/For/" + seq)["Model"]["for_lastdata_sql_statement"]);

                    // a blank loop SQL removes it, a new one replaces it
                    JObject patched = api.Send(Patch, "api/For/" + seq, new { for_lastdata_sql_statement = "", for_data_sql_statement = "select e" });
                    // The answer shows the last-data SQL as null, and the tables show its row
                    // removed and the data SQL replaced. The main sql_statement is not touched.
                    Assert.Equal(JTokenType.Null, patched["Model"]["for_lastdata_sql_statement"].Type);
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_for_lastdata_sql_statement WHERE exec_table_seq = @p0", seq));
                    Assert.Equal("select e", Api.Scalar("SELECT sql_statement FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0", seq));
                    Assert.Equal("select 1", (string)patched["Model"]["sql_statement"]);

                    Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/For/" + seq)["Message"]);
                    // Deleting through api/For also removes the data SQL row from its side table.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_for_data_sql_statement WHERE exec_table_seq = @p0", seq));
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_table_set WHERE exec_table_seq = @p0", seq));
                }
                finally
                {
                    Remove(seq);
                }
            }
        }

        [Fact]
        public void ADateLoopSettingIsListedChangedAndDeleted()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/Ford", new { exec_table_seq = seq, exec_group = "G" + seq, schemaname = "public", tablename = "t_ford", sp_name = "sp_d" + seq });
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/Ford?keyword=sp_d" + seq)["Model"].Single()["exec_table_seq"]);
                    JObject patched = api.Send(Patch, "api/Ford/" + seq, new { memo = "備註" });
                    // The PATCH body carries only memo, so sp_name and creator keep their stored
                    // values.
                    Assert.Equal("備註", (string)patched["Model"]["memo"]);
                    Assert.Equal("sp_d" + seq, (string)patched["Model"]["sp_name"]);
                    Assert.Equal("ADMIN", (string)patched["Model"]["creator"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/Ford/" + seq)["DidError"]);
                    // After the delete, a read of the number gives a null Model.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/Ford/" + seq)["Model"].Type);
                }
                finally
                {
                    Remove(seq);
                }
            }
        }

        [Fact]
        public void ADateSqlLoopKeepsItsDateSql()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/Fors", new { exec_table_seq = seq, exec_group = "G" + seq, tablename = "t_fors", date_sql_statement = "select current_date - " + seq });
                    // The keyword is matched against the date SQL text.
                    Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/Fors?keyword=current_date - " + seq)["Model"].Single()["exec_table_seq"]);
                    JObject updated = api.Send(HttpMethod.Put, "api/Fors/" + seq, new { exec_group = "G" + seq, tablename = "t_fors", date_sql_statement = "select current_date" });
                    Assert.Equal("更新" + seq + "成功", (string)updated["Message"]);
                    Assert.Equal("select current_date", (string)api.Send(HttpMethod.Get, "api/Fors/" + seq)["Model"]["date_sql_statement"]);
                    api.Send(HttpMethod.Delete, "api/Fors/" + seq);
                    // Deleting through api/Fors removes the date SQL row as well.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_date_sql_statement WHERE exec_table_seq = @p0", seq));
                }
                finally
                {
                    Remove(seq);
                }
            }
        }

        [Fact]
        public void MissingLoopSettingsAreReportedNotMade()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    // For each route and a number that was never made, GET gives the per-number
                    // no-data message and PATCH and PUT answer with two different ErrorMessage
                    // texts. DELETE is not an error and gives the plain no-data message.
                    foreach (string loop in new[] { "For", "Ford", "Fors" })
                    {
                        JObject read = api.Send(HttpMethod.Get, "api/" + loop + "/" + seq);
                        Assert.Equal("查詢" + seq + "無資料", (string)read["Message"]);
                        Assert.Equal("查無資料異常", (string)api.Send(Patch, "api/" + loop + "/" + seq, new { memo = "x" })["ErrorMessage"]);
                        Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/" + loop + "/" + seq, new { memo = "x" })["ErrorMessage"]);
                        JObject deleted = api.Send(HttpMethod.Delete, "api/" + loop + "/" + seq);
                        Assert.False((bool)deleted["DidError"]);
                        Assert.Equal("查無資料", (string)deleted["Message"]);
                    }
                    // None of these calls may leave a row behind; PATCH and PUT on a missing
                    // number do not create one.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_table_set WHERE exec_table_seq = @p0", seq));
                }
                finally
                {
                    Remove(seq);
                }
            }
        }

        [Fact]
        public void WithoutRightsNothingIsSeenOrMadeAndOwnersKeepToTheirOwn()
        {
            long mine = NewSeq(), admins = NewSeq();
            // The user is "U" plus eight upper-case hex characters, and the role is "R" plus that
            // name.
            string user = "U" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper(), role = "R" + user;
            using (Api api = new Api())
            using (Api admin = Api.Admin())
            {
                // The unauthenticated client registers the user through the API, and the user is
                // removed through the API at the end.
                api.Send(HttpMethod.Post, "api/UserRegister", new { userName = user, password = "p1" });
                try
                {
                    api.Login(user, "p1");
                    // Before any role is granted, listing, creating and deleting are each refused
                    // with the no-rights error.
                    foreach (JObject answer in new[]
                    {
                        api.Send(HttpMethod.Get, "api/For"),
                        api.Send(HttpMethod.Post, "api/Ford", new { exec_table_seq = mine }),
                        api.Send(HttpMethod.Delete, "api/Fors/" + mine),
                    })
                    {
                        Assert.True((bool)answer["DidError"]);
                        Assert.Equal("無權限執行", (string)answer["ErrorMessage"]);
                    }
                    // The refused create left no row under the user's number.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_table_set WHERE exec_table_seq = @p0", mine));

                    // unnest expands the array into three rows, so the role gets Batch, EditBatch
                    // and Owner as separate permissions.
                    Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) SELECT @p0, unnest(ARRAY['Batch', 'EditBatch', 'Owner'])", role);
                    Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p1)", user, role);
                    admin.Send(HttpMethod.Post, "api/Fors", new { exec_table_seq = admins, tablename = "t_" + user });
                    api.Send(HttpMethod.Post, "api/For", new { exec_table_seq = mine, tablename = "t_" + user });
                    // Both rows share one tablename but were made through different routes, and
                    // the Ford search finds them. The user sees only its own row, while the admin
                    // sees both.
                    Assert.Equal(mine, (long)api.Send(HttpMethod.Get, "api/Ford?keyword=t_" + user)["Model"].Single()["exec_table_seq"]);
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/Ford?keyword=t_" + user)["TotalRows"]);
                    // PUT on the admin's row answers the user as if the row were missing.
                    Assert.Equal("查無資料異常", (string)api.Send(HttpMethod.Put, "api/Fors/" + admins, new { tablename = "x" })["ErrorMessage"]);
                    // A delete of the admin's row through api/For answers with no data, and the
                    // next check shows the row is still there.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/For/" + admins)["Message"]);
                    Assert.Equal("t_" + user, Api.Scalar("SELECT tablename FROM tb_table_set WHERE exec_table_seq = @p0", admins));
                }
                finally
                {
                    // Direct cleanup runs before the API delete of the user, so it happens even if
                    // that call fails.
                    Remove(mine);
                    Remove(admins);
                    Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", user);
                    Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", role);
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + user);
                }
            }
        }
    }
}
