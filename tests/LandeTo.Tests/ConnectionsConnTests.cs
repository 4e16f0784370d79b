/*
 * Covers connection records through the shared api/Conn endpoint and the per-kind endpoints
 * ConnFtp, ConnDB, ConnHttp, ConnSmtp, ConnSbp and ConnLine. Each kind endpoint sets its own
 * conn_type_key on insert and lists only rows of that type. The tests read tb_conn directly
 * through Api.Scalar to see the stored password. There, encrypt method 046|0 keeps the text as
 * sent, 046|1 stores a 64-character value, and a PATCH that only changes the method re-encodes the
 * stored password. The permission checks use a freshly registered user.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsConnTests
    {
        /// <summary>
        /// Same pattern as the browser tests: T plus 8 hex digits, 9 characters in all.
        /// </summary>
        private static string NewId()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Reads the password column straight from the database, so tests can compare what is
        /// stored with what was sent.
        /// </summary>
        private static string StoredPassword(string id)
        {
            return (string)Api.Scalar("SELECT password FROM tb_conn WHERE remote_conn_id = @p0", id);
        }

        [Fact]
        public void AConnectionIsMadeListedPatchedScriptedAndDeleted()
        {
            string id = NewId();
            using (Api api = Api.Admin())
            {
                // The body has no conn_type_key. The ConnFtp endpoint supplies 006|2 itself, as
                // the next assertion shows.
                JObject inserted = api.Send(HttpMethod.Post, "api/ConnFtp", new { remote_conn_id = id, conn_string = "ftp://127.0.0.1:2121", user_name = "u", password = "secret", encrypt_method_key = "046|1" });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                Assert.Equal("006|2", (string)inserted["Model"]["conn_type_key"]);
                string stored = StoredPassword(id);
                // With 046|1 the stored value must differ from the clear text.
                Assert.NotEqual("secret", stored);

                // Filtering by type and by the unique id must find exactly this row. The listing
                // shows the display names FTP and AES for the two keys.
                JObject listed = api.Send(HttpMethod.Get, "api/Conn?conn_type_key=006|2&keyword=" + id);
                Assert.Equal(1, (int)listed["TotalRows"]);
                Assert.Equal("FTP", (string)listed["Model"][0]["conn_type"]);
                Assert.Equal("AES", (string)listed["Model"][0]["encrypt_method"]);
                // GetIDList returns a bare array of id strings rather than row objects.
                Assert.Contains(id, api.Send(HttpMethod.Get, "api/conn/GetIDList")["Model"].Select(m => (string)m));

                // A PATCH with only user_name must leave the other columns alone, and the stored
                // password must stay exactly the same rather than be encrypted a second time.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/ConnFtp/" + id, new { user_name = "u2" });
                Assert.Equal("u2", (string)patched["Model"]["user_name"]);
                Assert.Equal(stored, StoredPassword(id));

                // The generated INSERT script embeds the stored encrypted value, not the clear
                // password.
                string insertSql = (string)api.Send(HttpMethod.Get, "api/Conn/get_insert_sql?remote_conn_id=" + id)["Model"];
                Assert.StartsWith("INSERT INTO tb_conn (", insertSql);
                Assert.Contains("'" + stored + "'", insertSql);
                string updateSql = (string)api.Send(HttpMethod.Get, "api/ConnFtp/get_update_sql?remote_conn_id=" + id)["Model"];
                // Column names in the scripts are double-quoted and values single-quoted.
                Assert.Contains("\"user_name\" = 'u2'", updateSql);

                Assert.False((bool)api.Send(HttpMethod.Delete, "api/Conn/" + id)["DidError"]);
                // Reading a deleted id yields a null Model.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/Conn/" + id)["Model"].Type);
            }
        }

        /// <summary>
        /// Takes one DB connection through plain, then encrypted, then plain again, then a full PUT
        /// with a new password.
        /// </summary>
        [Fact]
        public void PasswordsAreKeptAsTheEncryptMethodSays()
        {
            string id = NewId();
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/ConnDB", new { remote_conn_id = id, conn_string = "Host=x", password = "plain", encrypt_method_key = "046|0" });
                    Assert.Equal("plain", StoredPassword(id));

                    api.Send(new HttpMethod("PATCH"), "api/ConnDB/" + id, new { encrypt_method_key = "046|1" });
                    string encrypted = StoredPassword(id);
                    Assert.NotEqual("plain", encrypted);
                    // A 5-character password comes out as 64 characters. The test fixes only the
                    // length.
                    Assert.Equal(64, encrypted.Length);

                    api.Send(new HttpMethod("PATCH"), "api/ConnDB/" + id, new { encrypt_method_key = "046|0" });
                    // Switching back to 046|0 restores the original clear text, so the stored
                    // value is decoded rather than lost.
                    Assert.Equal("plain", StoredPassword(id));

                    api.Send(HttpMethod.Put, "api/ConnDB/" + id, new { conn_string = "Host=x", password = "other", encrypt_method_key = "046|1" });
                    Assert.NotEqual("other", StoredPassword(id));
                    // A new password under the same method gives a new stored value. PUT also
                    // keeps the 006|1 type that the ConnDB endpoint sets.
                    Assert.NotEqual(encrypted, StoredPassword(id));
                    Assert.Equal("006|1", (string)Api.Scalar("SELECT conn_type_key FROM tb_conn WHERE remote_conn_id = @p0", id));

                    // An unknown method key is rejected with the key appended to the message, and
                    // the count below shows no row was written.
                    JObject unknown = api.Send(HttpMethod.Post, "api/ConnDB", new { remote_conn_id = id + "X", password = "p", encrypt_method_key = "046|9" });
                    Assert.True((bool)unknown["DidError"]);
                    Assert.Equal("不支援之加密方式046|9", (string)unknown["ErrorMessage"]);
                    // count(*) comes back as a 64-bit integer, hence the comparison with 0L.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_conn WHERE remote_conn_id = @p0", id + "X"));
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/ConnDB/" + id);
                }
            }
        }

        /// <summary>
        /// Each kind endpoint stamps its own type key and sees only rows of that type, while
        /// api/Conn sees them all.
        /// </summary>
        [Fact]
        public void EachKindKeepsToItsConnectionType()
        {
            string id = NewId();
            // kinds and types are parallel arrays: index i pairs an endpoint with the type key it
            // must set, for example ConnSmtp with 006|4.
            string[] kinds = { "ConnDB", "ConnHttp", "ConnSmtp", "ConnSbp" };
            string[] types = { "006|1", "006|3", "006|4", "006|5" };
            using (Api api = Api.Admin())
            {
                try
                {
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        JObject inserted = api.Send(HttpMethod.Post, "api/" + kinds[i], new { remote_conn_id = id + kinds[i], conn_string = "c", encrypt_method_key = "046|0" });
                        Assert.Equal(types[i], (string)inserted["Model"]["conn_type_key"]);
                        JObject listed = api.Send(HttpMethod.Get, "api/" + kinds[i] + "?keyword=" + id);
                        Assert.Equal(id + kinds[i], (string)listed["Model"].Single()["remote_conn_id"]);
                        // The FTP endpoint returns nothing for a row of another type, even when
                        // asked for its exact id.
                        Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/ConnFtp/" + id + kinds[i])["Model"].Type);
                    }
                    // The shared listing finds all four rows, and adding conn_type_key=006|4
                    // leaves only the ConnSmtp one.
                    Assert.Equal(4, (int)api.Send(HttpMethod.Get, "api/Conn?keyword=" + id)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/Conn?conn_type_key=006|4&keyword=" + id)["TotalRows"]);
                }
                finally
                {
                    foreach (string kind in kinds)
                    {
                        api.Send(HttpMethod.Delete, "api/Conn/" + id + kind);
                    }
                }
            }
        }

        /// <summary>
        /// The ConnLine endpoint stores an HTTP-type row (006|3) and fills conn_string with a fixed
        /// notify URL, though the request sends none.
        /// </summary>
        [Fact]
        public void LineConnectionsAreHttpConnectionsToLineNotify()
        {
            string id = NewId();
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject inserted = api.Send(HttpMethod.Post, "api/ConnLine", new { remote_conn_id = id, password = "token", encrypt_method_key = "046|1" });
                    Assert.Equal("006|3", (string)inserted["Model"]["conn_type_key"]);
                    Assert.Equal("https://notify-api.line.me/api/notify", (string)inserted["Model"]["conn_string"]);
                    api.Send(HttpMethod.Post, "api/ConnHttp", new { remote_conn_id = id + "H", conn_string = "https://example.org", encrypt_method_key = "046|0" });

                    // ConnLine lists only its own row, while ConnHttp sees both that row and the
                    // ordinary HTTP row, giving 2.
                    Assert.Equal(id, (string)api.Send(HttpMethod.Get, "api/ConnLine?keyword=" + id)["Model"].Single()["remote_conn_id"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/ConnHttp?keyword=" + id)["TotalRows"]);

                    // A PUT without conn_string still leaves the fixed URL in place, as the
                    // read-back checks.
                    JObject updated = api.Send(HttpMethod.Put, "api/ConnLine/" + id, new { user_name = "team", password = "token2", encrypt_method_key = "046|1" });
                    Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                    JObject read = api.Send(HttpMethod.Get, "api/ConnLine/" + id);
                    Assert.Equal("team", (string)read["Model"]["user_name"]);
                    Assert.Equal("https://notify-api.line.me/api/notify", (string)read["Model"]["conn_string"]);

                    // The returned authorize URL's state ends with the data_action, the caller's
                    // user name and a trailing comma.
                    string url = (string)api.Send(HttpMethod.Get, "api/ConnLine/GetLineUrl?data_action=bind")["Model"];
                    Assert.StartsWith("https://notify-bot.line.me/oauth/authorize?response_type=code&client_id=", url);
                    Assert.EndsWith("&scope=notify&state=bind,ADMIN,", url);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/ConnLine/" + id);
                    api.Send(HttpMethod.Delete, "api/ConnHttp/" + id + "H");
                }
            }
        }

        /// <summary>
        /// The first block checks what each verb returns for a missing id. The second checks that a
        /// user with no rights is refused on every connection-related endpoint.
        /// </summary>
        [Fact]
        public void MissingConnectionsAreReportedAndUsersWithoutPermissionAreRefused()
        {
            using (Api api = Api.Admin())
            {
                JObject read = api.Send(HttpMethod.Get, "api/Conn/no-such-conn");
                Assert.Equal(JTokenType.Null, read["Model"].Type);
                Assert.Equal("查詢無資料", (string)read["Message"]);
                // Delete of a missing id reports through Message, while PATCH and the script
                // request set DidError.
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/ConnFtp/no-such-conn")["Message"]);
                Assert.True((bool)api.Send(new HttpMethod("PATCH"), "api/ConnSmtp/no-such-conn", new { user_name = "x" })["DidError"]);
                JObject script = api.Send(HttpMethod.Get, "api/ConnSbp/get_insert_sql?remote_conn_id=no-such-conn");
                Assert.True((bool)script["DidError"]);
                Assert.Equal("查無資料", (string)script["ErrorMessage"]);
            }

            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            using (Api user = new Api())
            using (Api admin = Api.Admin())
            {
                // Registration goes through the user instance, and its result is not checked.
                user.Send(HttpMethod.Post, "api/UserRegister", new { userName, password = "p1" });
                try
                {
                    foreach (string path in new[] { "api/Conn", "api/ConnLine", "api/EmailUser", "api/FilePath", "api/DirectoryBrowser?path=/tmp", "api/FtpFileBrowser?remote_conn_id=FTP_LOCAL&path=/" })
                    {
                        // Every listed GET, including both browsers, must return the same refusal
                        // message.
                        Assert.Equal("無權限執行", (string)user.Send(HttpMethod.Get, path)["ErrorMessage"]);
                    }
                    Assert.Equal("無權限執行", (string)user.Send(HttpMethod.Post, "api/ConnFtp", new { remote_conn_id = userName })["ErrorMessage"]);
                }
                finally
                {
                    // The registered user is removed through the admin instance, whatever the
                    // checks found.
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + userName);
                }
            }
        }
    }
}
