/*
 * Checks the link between a file and a group's mail in api/FileEmailAttach, addressed by
 * exec_file_seq. It runs insert, keyword search, PUT, PATCH and delete, then checks what GET, PUT
 * and PATCH answer once the row is gone. The seq comes from FilesImportTests.NewSeq(), and finally
 * deletes tb_file rows with that seq.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsFileEmailAttachTests
    {
        [Fact]
        public void AFileIsAttachedToAGroupsMailAndItsKeywordChanged()
        {
            long seq = FilesImportTests.NewSeq();
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                try
                {
                    Assert.Equal("新增" + seq + "成功", (string)api.Send(HttpMethod.Post, "api/FileEmailAttach", new { exec_file_seq = seq, exec_group = group, file_keyword = "daily", note = "n1" })["Message"]);
                    Assert.Equal("daily", (string)api.Send(HttpMethod.Get, "api/FileEmailAttach?exec_group=" + group + "&keyword=" + seq)["Model"].Single()["file_keyword"]);
                    api.Send(HttpMethod.Put, "api/FileEmailAttach/" + seq, new { exec_group = group, file_keyword = "weekly", note = "n2" });
                    // PATCH with only note keeps the file_keyword set by the PUT and the creator
                    // recorded at insert.
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileEmailAttach/" + seq, new { note = "n3" });
                    Assert.Equal("weekly", (string)patched["Model"]["file_keyword"]);
                    Assert.Equal("ADMIN", (string)patched["Model"]["creator"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileEmailAttach?keyword=n3&exec_group=" + group)["TotalRows"]);
                    // After the PUT the old keyword daily no longer matches, while the new note n3
                    // does.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileEmailAttach?keyword=daily&exec_group=" + group)["TotalRows"]);
                    Assert.Equal("刪除" + seq + "成功", (string)api.Send(HttpMethod.Delete, "api/FileEmailAttach/" + seq)["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_file WHERE exec_file_seq = @p0", seq);
                }
                // Runs after cleanup: GET, PUT and PATCH of the removed seq each report absence
                // with a different message.
                Assert.Equal("查詢" + seq + "無資料", (string)api.Send(HttpMethod.Get, "api/FileEmailAttach/" + seq)["Message"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Put, "api/FileEmailAttach/" + seq, new { note = "x" })["ErrorMessage"]);
                Assert.Equal("查無資料異常", (string)api.Send(new HttpMethod("PATCH"), "api/FileEmailAttach/" + seq, new { note = "x" })["ErrorMessage"]);
            }
        }
    }
}
