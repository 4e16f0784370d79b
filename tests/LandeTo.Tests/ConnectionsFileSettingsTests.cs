/*
 * Tests per-file settings addressed by exec_file_seq: the remote connection a file uses
 * (api/Remote) and its paths (api/FilePath). Paths stored under exec_file_seq 0 act as defaults
 * per path type. A file's lookup returns its own path where one exists and the default otherwise.
 * The second test creates its own code type in tb_code so its defaults stay apart from others, and
 * finally removes both the paths and the codes.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsFileSettingsTests
    {
        /// <summary>
        /// Gives a seq from 900000001 to 999999998, because Next excludes its upper bound. For
        /// example, 900000000 + 12345 = 900012345.
        /// </summary>
        private static long NewSeq()
        {
            return 900000000L + new Random().Next(1, 99999999);
        }

        [Fact]
        public void AFilesRemoteConnectionIsKeptChangedScriptedAndDeleted()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // FTP_LOCAL is the same connection the browser tests use. conn_type_key 006|2
                // decides which filtered listing shows the row.
                JObject inserted = api.Send(HttpMethod.Post, "api/Remote", new { exec_file_seq = seq, remote_conn_id = "FTP_LOCAL", conn_type_key = "006|2", remote_path = "/in" });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // Filtering by 006|2 includes the new row, and filtering by 006|1 excludes it.
                Assert.Contains(seq, api.Send(HttpMethod.Get, "api/Remote?conn_type_key=006|2")["Model"].Select(m => (long)m["exec_file_seq"]));
                Assert.DoesNotContain(seq, api.Send(HttpMethod.Get, "api/Remote?conn_type_key=006|1")["Model"].Select(m => (long)m["exec_file_seq"]));

                api.Send(HttpMethod.Put, "api/Remote/" + seq, new { remote_conn_id = "FTP_LOCAL", conn_type_key = "006|2", remote_path = "/out" });
                api.Send(new HttpMethod("PATCH"), "api/Remote/" + seq, new { remote_path = "/out2" });
                Assert.Equal("/out2", (string)api.Send(HttpMethod.Get, "api/Remote/" + seq)["Model"]["remote_path"]);
                // The insert script takes the key as id, while the update script takes it as
                // exec_file_seq.
                Assert.Contains("'/out2'", (string)api.Send(HttpMethod.Get, "api/Remote/get_insert_sql?id=" + seq)["Model"]);
                // The update script ends with an unquoted numeric key, for example WHERE
                // "exec_file_seq" = 900012345;
                Assert.EndsWith("WHERE \"exec_file_seq\" = " + seq + ";", (string)api.Send(HttpMethod.Get, "api/Remote/get_update_sql?exec_file_seq=" + seq)["Model"]);

                Assert.False((bool)api.Send(HttpMethod.Delete, "api/Remote/" + seq)["DidError"]);
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/Remote/" + seq)["Model"].Type);
            }
        }

        [Fact]
        public void AFilesPathsFallBackToTheDefaultPathsOfTheirKinds()
        {
            long seq = NewSeq();
            string kind = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    // Adds two codes of the new type with keys kind|1 and kind|2, built in SQL
                    // with ||. They supply the path type descriptions seen in the lookups.
                    Api.Scalar("INSERT INTO tb_code (code_key, code_type, code_no, code_desc) VALUES (@p0 || '|1', @p0, '1', '來源'), (@p0 || '|2', @p0, '2', '目的')", kind);
                    // exec_file_seq 0 holds the default paths for both types, and the file gets
                    // its own path for type 2 only.
                    api.Send(HttpMethod.Post, "api/FilePath", new { exec_file_seq = 0, file_path_type_key = kind + "|1", file_path = "/default/in" });
                    api.Send(HttpMethod.Post, "api/FilePath", new { exec_file_seq = 0, file_path_type_key = kind + "|2", file_path = "/default/out" });
                    api.Send(HttpMethod.Post, "api/FilePath", new { exec_file_seq = seq, file_path_type_key = kind + "|2", file_path = "/own/out" });

                    JArray paths = (JArray)api.Send(HttpMethod.Get, "api/FilePath/" + seq)["Model"];
                    // The lookup can include rows of other path types, so only this kind is kept,
                    // sorted by key with type 1 before type 2.
                    var mine = paths.Where(p => ((string)p["file_path_type_key"]).StartsWith(kind)).OrderBy(p => (string)p["file_path_type_key"]).ToList();
                    // Type 1 falls back to /default/in, and type 2 uses the file's own /own/out.
                    Assert.Equal(new[] { "/default/in", "/own/out" }, mine.Select(p => (string)p["file_path"]));
                    Assert.Equal("目的", (string)mine[1]["file_path_type"]);

                    // Both lookups take the kind as func_key. One returns the code rows and the
                    // other the default paths, each in code order.
                    Assert.Equal(new[] { "來源", "目的" }, api.Send(HttpMethod.Get, "api/FilePath/DefulatSelectPath?func_key=" + kind)["Model"].Select(c => (string)c["code_desc"]));
                    Assert.Equal(new[] { "/default/in", "/default/out" }, api.Send(HttpMethod.Get, "api/FilePath/DefaultPath?func_key=" + kind)["Model"].Select(p => (string)p["file_path"]));
                    // file_path=/own matches the file's one own path even though the stored value
                    // is longer.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FilePath?exec_file_seq=" + seq + "&file_path=/own")["TotalRows"]);

                    string keys = "exec_file_seq=" + seq + "&file_path_type_key=" + kind + "|2";
                    api.Send(new HttpMethod("PATCH"), "api/FilePath?" + keys, new { file_path = "/own/out2" });
                    Assert.Equal("/own/out2", (string)api.Send(HttpMethod.Get, "api/FilePath?" + keys)["Model"]["file_path"]);
                    Assert.Contains("'/own/out2'", (string)api.Send(HttpMethod.Get, "api/FilePath/get_insert_sql?" + keys)["Model"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FilePath?" + keys)["DidError"]);
                    // Once the own type 2 path is deleted, the lookup falls back to the default
                    // again.
                    Assert.Equal("/default/out", (string)api.Send(HttpMethod.Get, "api/FilePath/" + seq)["Model"].Single(p => (string)p["file_path_type_key"] == kind + "|2")["file_path"]);
                }
                finally
                {
                    // The LIKE pattern kind || '|%' removes both defaults and any own path of this
                    // kind.
                    Api.Scalar("DELETE FROM tb_file_path WHERE file_path_type_key LIKE @p0 || '|%'", kind);
                    Api.Scalar("DELETE FROM tb_code WHERE code_type = @p0", kind);
                }
            }
        }
    }
}
