/*
 * Covers the SSIS package endpoint FileSsis, whose rows live in tb_file under exec_file_seq, and
 * two SSIS parameter endpoints keyed by exec_file_seq plus ssis_parm_name. One test shows that a
 * user whose role grants Batch, EditBatch and Owner lists and edits only rows they created, while
 * the admin sees every row. That user is registered through the API, but its role and permission
 * rows are written straight into the database with Api.Scalar before login. Each test tags its
 * rows with a fresh NewSeq value, reuses it for the exec_group name, and removes everything in
 * finally.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportSsisTests
    {
        [Fact]
        public void AnSsisPackageIsMadeReadAndChanged()
        {
            long seq = FilesImportTests.NewSeq();
            // A group named after the seq keeps the exec_group list filter to this test's rows
            // alone.
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    // The insert message embeds the exec_file_seq the caller supplied.
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileSsis", new { exec_file_seq = seq, exec_group = group, file_keyword = "LoadSales", note = "每日", file_format_key = "011|C" });
                    Assert.Equal("新增" + seq + "成功", (string)inserted["Message"]);
                    // The keyword '每日' matches the note, so exactly one row comes back; 'zzz'
                    // matches none.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileSsis?exec_group=" + group + "&keyword=每日")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileSsis?exec_group=" + group + "&keyword=zzz")["TotalRows"]);

                    // PATCH sends only note, and file_keyword keeps its inserted value.
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileSsis/" + seq, new { note = "每週" });
                    Assert.Equal("LoadSales", (string)patched["Model"]["file_keyword"]);
                    api.Send(HttpMethod.Put, "api/FileSsis/" + seq, new { exec_group = group, file_keyword = "Load3" });
                    JObject read = api.Send(HttpMethod.Get, "api/FileSsis/" + seq);
                    Assert.Equal("Load3", (string)read["Model"]["file_keyword"]);
                    // The creator is never sent in a body; it comes back as ADMIN, the account
                    // that made the row.
                    Assert.Equal("ADMIN", (string)read["Model"]["creator"]);
                    // exec_file_seq 1 is not a row this test made, and PUT on it must report an
                    // error.
                    Assert.True((bool)api.Send(HttpMethod.Put, "api/FileSsis/1", new { exec_group = group })["DidError"]);
                    Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/FileSsis/" + seq)["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq = @p0", seq);
                }
            }
        }

        [Fact]
        public void AnOwnerSeesAndChangesOnlyTheirOwnPackages()
        {
            long seq = FilesImportTests.NewSeq();
            string group = "G" + seq;
            // A user name of "T" plus eight upper-case hex characters, with a role named after it,
            // so the permissions granted below belong to this test alone.
            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            string role = "R" + userName;
            using (Api user = new Api())
            using (Api admin = Api.Admin())
            {
                try
                {
                    // Registration goes through the API with password p1, which is used again for
                    // Login.
                    user.Send(HttpMethod.Post, "api/UserRegister", new { userName, password = "p1" });
                    Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p1)", userName, role);
                    // One statement inserts all three permission rows, each reusing @p0 as the
                    // role name.
                    Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) VALUES (@p0, 'Batch'), (@p0, 'EditBatch'), (@p0, 'Owner')", role);
                    // Logging in only after the role and permissions exist lets the session carry
                    // them.
                    user.Login(userName, "p1");
                    admin.Send(HttpMethod.Post, "api/FileSsis", new { exec_file_seq = seq, exec_group = group, file_keyword = "admin.dtsx" });
                    // The admin's row is seq and the user's is seq + 1, both in the same group.
                    user.Send(HttpMethod.Post, "api/FileSsis", new { exec_file_seq = seq + 1, exec_group = group, file_keyword = "mine.dtsx" });

                    JObject listed = user.Send(HttpMethod.Get, "api/FileSsis?exec_group=" + group);
                    // Only the user's own row, seq + 1, is listed, though two rows share the
                    // group.
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    Assert.Equal(seq + 1, (long)listed["Model"][0]["exec_file_seq"]);
                    // The admin's row reads as missing for this user: a null Model, and on PUT the
                    // same "not found" error a missing row gives.
                    Assert.Equal(JTokenType.Null, user.Send(HttpMethod.Get, "api/FileSsis/" + seq)["Model"].Type);
                    Assert.Equal("查無資料異常", (string)user.Send(HttpMethod.Put, "api/FileSsis/" + seq, new { exec_group = group })["ErrorMessage"]);
                    Assert.False((bool)user.Send(new HttpMethod("PATCH"), "api/FileSsis/" + (seq + 1), new { note = "mine" })["DidError"]);
                    // The admin still sees both rows of the group.
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/FileSsis?exec_group=" + group)["TotalRows"]);
                }
                finally
                {
                    // Cleanup removes the two package rows, then the permissions, then the role
                    // link, and finally the user through the admin session.
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq IN (@p0, @p1)", seq, seq + 1);
                    Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", role);
                    Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", userName);
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + userName);
                }
            }
        }

        /// <summary>
        /// The two parameter tables differ in their value column, so JObject bodies are used,
        /// letting that column name come from the theory data.
        /// </summary>
        [Theory]
        [InlineData("FileSsisParm", "tb_file_ssis_parm", "ssis_parm_value")]
        [InlineData("FileSsisConnParm", "tb_file_ssis_conn_parm", "remote_conn_id")]
        public void AnSsisParameterIsMadeReadChangedScriptedAndDeleted(string controller, string table, string column)
        {
            long seq = FilesImportTests.NewSeq();
            string keys = "exec_file_seq=" + seq + "&ssis_parm_name=SrcConn";
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject body = new JObject { ["exec_file_seq"] = seq, ["ssis_parm_name"] = "SrcConn", [column] = "DW" };
                    Assert.False((bool)api.Send(HttpMethod.Post, "api/" + controller, body)["DidError"]);
                    // The keyword 'DW' matches the value column, giving one row.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq + "&keyword=DW")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_file_seq=" + seq + "&keyword=zzz")["TotalRows"]);

                    // PUT sets ODS and PATCH then sets STG; the read below confirms STG was
                    // stored, not only echoed back.
                    api.Send(HttpMethod.Put, "api/" + controller + "?" + keys, new JObject { [column] = "ODS" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/" + controller + "?" + keys, new JObject { [column] = "STG" });
                    Assert.Equal("STG", (string)patched["Model"][column]);
                    Assert.Equal("STG", (string)api.Send(HttpMethod.Get, "api/" + controller + "?" + keys)["Model"][column]);
                    Assert.StartsWith("INSERT INTO " + table + " (", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_insert_sql?" + keys)["Model"]);
                    // The update script shows the value column double-quoted and set to 'STG'.
                    Assert.Contains("\"" + column + "\" = 'STG'", (string)api.Send(HttpMethod.Get, "api/" + controller + "/get_update_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/" + controller + "?" + keys)["DidError"]);
                    // The first delete succeeds; a second reports no data in Message, and PUT on
                    // the gone key reports it in ErrorMessage.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/" + controller + "?" + keys)["Message"]);
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/" + controller + "?" + keys, new JObject { [column] = "X" })["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM " + table + " WHERE exec_file_seq = @p0", seq);
                }
            }
        }
    }
}
