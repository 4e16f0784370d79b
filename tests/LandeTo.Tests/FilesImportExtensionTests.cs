/*
 * Tests one file extension setting, keyed by exec_file_seq, through add, list, replace, patch,
 * read, scripts and delete. The scripts come from a route named after the table, tb_file_ext_set.
 * A final PUT shows that a deleted row is not recreated, and a direct SQL delete in finally clears
 * anything left behind.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportExtensionTests
    {
        [Fact]
        public void AnImportExtensionIsMadeReadChangedScriptedAndDeleted()
        {
            long seq = FilesImportTests.NewSeq();
            using (Api api = Api.Admin())
            {
                try
                {
                    // file_ext is a single string that may list several extensions separated by
                    // commas.
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileImportExtension", new { exec_file_seq = seq, file_ext = "csv,txt" });
                    Assert.Equal("新增" + seq + "成功", (string)inserted["Message"]);
                    // Only a lower bound is checked, because the list is not limited to this
                    // test's rows. TotalRows counts beyond the one-row page.
                    Assert.True((int)api.Send(HttpMethod.Get, "api/FileImportExtension?pageSize=1&pageNumber=1")["TotalRows"] >= 1);

                    api.Send(HttpMethod.Put, "api/FileImportExtension/" + seq, new { file_ext = "csv" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportExtension/" + seq, new { file_ext = "xlsx" });
                    Assert.Equal("xlsx", (string)patched["Model"]["file_ext"]);
                    // The creator comes from the signed-in admin, and the PUT and PATCH above
                    // leave it as it was.
                    Assert.Equal("ADMIN", (string)api.Send(HttpMethod.Get, "api/FileImportExtension/" + seq)["Model"]["creator"]);
                    Assert.Contains("'xlsx'", (string)api.Send(HttpMethod.Get, "api/tb_file_ext_set/get_insert_sql/" + seq)["Model"]);
                    // The update script's WHERE names exec_file_seq with the number unquoted.
                    Assert.EndsWith("WHERE \"exec_file_seq\" = " + seq + ";", (string)api.Send(HttpMethod.Get, "api/tb_file_ext_set/get_update_sql/" + seq)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportExtension/" + seq)["DidError"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileImportExtension/" + seq)["Model"].Type);
                    // A PUT on the deleted row returns DidError true and does not recreate it.
                    Assert.True((bool)api.Send(HttpMethod.Put, "api/FileImportExtension/" + seq, new { file_ext = "csv" })["DidError"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file_ext_set WHERE exec_file_seq = @p0", seq);
                }
            }
        }
    }
}
