/*
 * Each test checks that the three extension controllers share one row per exec_file_seq: it is
 * made through one, read through another, then changed and deleted through the others. Neither
 * test has a finally block: the first removes its row through the API as its last step, and the
 * second only touches a number it never inserts. NewSeq is public here so the HTTP transfer tests
 * draw their numbers from the same 900000001 to 999999998 range.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// FTP download/upload and unzip extensions: three controllers over the one table tb_file_ext_set.
    /// </summary>
    public class FilesTransferExtensionTests
    {
        public static long NewSeq()
        {
            return 900000000L + new Random(Guid.NewGuid().GetHashCode()).Next(1, 99999999);
        }

        [Fact]
        public void AnFtpDownloadExtensionIsMadeReadChangedAndDeletedThroughEachExtensionController()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // The code key is sent as-is, and the PATCH below must leave it unchanged.
                JObject inserted = api.Send(HttpMethod.Post, "api/FileFtpDownExtension", new { exec_file_seq = seq, empty_file_check_flag = true, fail_file_proc_key = "018|1" });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                Assert.Equal("新增" + seq + "成功", (string)inserted["Message"]);
                Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);

                JObject read = api.Send(HttpMethod.Get, "api/FileFtpDownExtension/" + seq);
                Assert.True((bool)read["Model"]["empty_file_check_flag"]);
                JObject listed = api.Send(HttpMethod.Get, "api/FileUnZipExtension");
                // The list from the unzip controller includes the row made through the download
                // controller.
                Assert.Contains(listed["Model"], m => (long)m["exec_file_seq"] == seq);

                // the upload extension reads and patches the same row: only the given field changes
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileFtpUpExtension/" + seq, new { is_check = true });
                Assert.False((bool)patched["DidError"], (string)patched["ErrorMessage"]);
                Assert.True((bool)patched["Model"]["is_check"]);
                Assert.Equal("018|1", (string)patched["Model"]["fail_file_proc_key"]);

                // A PUT through the third controller sets the flag and code on the same row.
                JObject updated = api.Send(HttpMethod.Put, "api/FileUnZipExtension/" + seq, new { empty_file_check_flag = false, fail_file_proc_key = "018|2" });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                // The stored value is read straight from tb_file_ext_set, so the check does not
                // rely on the API's own reply.
                Assert.Equal("018|2", (string)Api.Scalar("SELECT fail_file_proc_key FROM tb_file_ext_set WHERE exec_file_seq = @p0", seq));

                JObject deleted = api.Send(HttpMethod.Delete, "api/FileFtpUpExtension/" + seq);
                Assert.Equal("刪除" + seq + "成功", (string)deleted["Message"]);
                // Deleting through the upload controller makes the row unreadable through the
                // download controller.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileFtpDownExtension/" + seq)["Model"].Type);
            }
        }

        [Fact]
        public void AMissingExtensionIsReportedNotChanged()
        {
            long seq = NewSeq();
            using (Api api = Api.Admin())
            {
                // GET on a missing number is not an error; its message embeds the number.
                Assert.Equal("查詢" + seq + "無資料", (string)api.Send(HttpMethod.Get, "api/FileUnZipExtension/" + seq)["Message"]);

                // PATCH and PUT on a missing row are both errors, but with different ErrorMessage
                // texts.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileFtpDownExtension/" + seq, new { is_check = true });
                Assert.True((bool)patched["DidError"]);
                Assert.Equal("查無資料異常", (string)patched["ErrorMessage"]);

                JObject updated = api.Send(HttpMethod.Put, "api/FileFtpUpExtension/" + seq, new { is_check = true });
                Assert.True((bool)updated["DidError"]);
                Assert.Equal("查無資料", (string)updated["ErrorMessage"]);

                JObject deleted = api.Send(HttpMethod.Delete, "api/FileUnZipExtension/" + seq);
                // DELETE on a missing row is not an error and reports no data in Message instead.
                Assert.False((bool)deleted["DidError"]);
                Assert.Equal("查無資料", (string)deleted["Message"]);
                // Compared with 0L because the count comes back as a long; zero confirms nothing
                // was inserted.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_file_ext_set WHERE exec_file_seq = @p0", seq));
            }
        }
    }
}
