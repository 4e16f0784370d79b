/*
 * Exercises the file transfer step routes through the web API while logged in as admin, and checks
 * each answer's DidError, Message, Model and TotalRows fields. One theory runs the same create,
 * find, patch, put, read and delete cycle on each step controller. A second checks that the image
 * steps offer a fixed list of image type codes and can be filtered by them. A walk-through posts
 * steps and their extension rows under one shared group, then lists them, reads their generated
 * insert scripts and asks for the next zip number. It deletes what it made in a finally block and
 * then confirms that tb_file holds none of its numbers.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// The transfer steps kept in tb_file (deleted through the FileController they derive from), and the new user's walk-through.
    /// </summary>
    public class FilesTransferStepTests
    {
        /// <summary>
        /// Each InlineData runs the whole cycle once with that controller name, so every step is
        /// driven through the same api/{controller} route shapes.
        /// </summary>
        [Theory]
        [InlineData("FileFtpDown")]
        [InlineData("FileFtpUp")]
        [InlineData("FileHttp")]
        [InlineData("FileUnZip")]
        [InlineData("FileZipSrc")]
        [InlineData("FilePdf2Image")]
        [InlineData("FileImage")]
        public void AStepIsMadeFoundChangedAndDeletedAsAFile(string controller)
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            // The number keys every value in the test: seq 123 gives group "G123" and file_keyword
            // "*.k123", and "k123" is later used as a search keyword.
            string group = "G" + seq;
            using (Api api = Api.Admin())
            {
                JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, exec_group = group, file_keyword = "*.k" + seq, note = "first" });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // A group named after the new number is expected to hold only this row, so
                // TotalRows must be exactly 1.
                Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=" + group)["TotalRows"]);
                // The keyword "k" + seq is only part of file_keyword, so the search is expected to
                // match on a fragment; Single throws if the search returns no row or more than
                // one.
                Assert.Equal(seq, (long)api.Send(HttpMethod.Get, "api/" + controller + "?keyword=k" + seq)["Model"].Single()["exec_file_seq"]);

                // The PATCH body carries only note, and the check on file_keyword shows that
                // fields left out keep their stored values.
                JObject patched = api.Send(new HttpMethod("PATCH"), "api/" + controller + "/" + seq, new { note = "second" });
                Assert.Equal("*.k" + seq, (string)patched["Model"]["file_keyword"]);
                JObject updated = api.Send(HttpMethod.Put, "api/" + controller + "/" + seq, new { exec_group = group, note = "third" });
                Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                Assert.Equal("third", (string)api.Send(HttpMethod.Get, "api/" + controller + "/" + seq)["Model"]["note"]);

                JObject deleted = api.Send(HttpMethod.Delete, "api/" + controller + "/" + seq);
                // Whichever step route performed the delete, the answer names "File" as its
                // controller, and the message embeds the deleted number.
                Assert.Equal("File", (string)deleted["Controller"]);
                Assert.Equal("刪除" + seq + "成功", (string)deleted["Message"]);
                // Reading a number after its delete gives the per-number no-data message for that
                // number.
                Assert.Equal("查詢" + seq + "無資料", (string)api.Send(HttpMethod.Get, "api/" + controller + "/" + seq)["Message"]);
            }
        }

        [Theory]
        [InlineData("FileImage")]
        [InlineData("FilePdf2Image")]
        public void ImageStepsOfferTheImageTypesAndAreFoundByThem(string controller)
        {
            long seq = FilesTransferExtensionTests.NewSeq();
            using (Api api = Api.Admin())
            {
                JObject types = api.Send(HttpMethod.Get, "api/" + controller + "/get_convert_image_type");
                // The codes are compared as an ordered array, so both the set of codes and their
                // order are part of what is checked.
                Assert.Equal(new[] { "062|BMP", "062|GIF", "062|JPG", "062|PNG", "062|TIF" }, types["Model"].Select(t => (string)t["code_key"]).ToArray());

                // The result of this post is not checked. The finally block below deletes the row
                // even when an assertion fails.
                api.Send(HttpMethod.Post, "api/" + controller, new { exec_file_seq = seq, exec_group = "G" + seq, file_func_proc_key = "062|PNG" });
                try
                {
                    // The keyword is matched against file_func_proc_key inside the group:
                    // "062|PNG" finds the row and "062|GIF" finds none.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=G" + seq + "&keyword=062|PNG")["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/" + controller + "?exec_group=G" + seq + "&keyword=062|GIF")["TotalRows"]);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/" + controller + "/" + seq);
                }
            }
        }

        [Fact]
        public void ANewUserDefinesTransferStepsListsThemAndReadsTheirScripts()
        {
            // One draw gives three consecutive keys, for example 500, 501 and 502, for the FTP,
            // unzip and HTTP steps.
            long ftp = FilesTransferExtensionTests.NewSeq(), unzip = ftp + 1, http = ftp + 2;
            // This starts at 0 because the server assigns it. If the Json2Csv post fails before
            // assignment, the finally block deletes api/FileHttpJson2Csv/0.
            long export_seq = 0;
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/FileFtpDown", new { exec_file_seq = ftp, exec_group = "WALK" + ftp, file_keyword = "*.zip" });
                    // Extension and password rows reuse their step's exec_file_seq rather than
                    // taking a key of their own.
                    api.Send(HttpMethod.Post, "api/FileFtpDownExtension", new { exec_file_seq = ftp, empty_file_check_flag = true });
                    api.Send(HttpMethod.Post, "api/FileUnZip", new { exec_file_seq = unzip, exec_group = "WALK" + ftp });
                    api.Send(HttpMethod.Post, "api/UnzipFilePwd", new { exec_file_seq = unzip, pwd = "walk" });
                    api.Send(HttpMethod.Post, "api/FileHttpJ2C", new { exec_file_seq = http, exec_group = "WALK" + ftp, function_name = "api/orders" });
                    // The Json2Csv row takes its key from the export_seq the server returns in the
                    // answer's Model.
                    export_seq = (long)api.Send(HttpMethod.Post, "api/FileHttpJson2Csv", new { exec_file_seq = http, function_name = "orders", filename = "orders.csv" })["Model"]["export_seq"];

                    // Three steps were posted into this group, and the FileUnZip listing of the
                    // group is expected to report two rows.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/FileUnZip?exec_group=WALK" + ftp)["TotalRows"]);
                    Assert.Contains(api.Send(HttpMethod.Get, "api/FileFtpDownExtension")["Model"], m => (long)m["exec_file_seq"] == ftp);
                    Assert.Contains(api.Send(HttpMethod.Get, "api/UnzipFilePwd")["Model"], m => (long)m["exec_file_seq"] == unzip);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileHttpJ2C?exec_group=WALK" + ftp)["TotalRows"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileHttpJson2Csv?exec_file_seq=" + http)["TotalRows"]);

                    // The File script route takes its key as a query string, while the routes
                    // below take the key as a path segment.
                    Assert.StartsWith("INSERT INTO tb_file (", (string)api.Send(HttpMethod.Get, "api/File/get_insert_sql?exec_file_seq=" + ftp)["Model"]);
                    // The unzip password appears as a quoted literal in the generated insert
                    // script.
                    Assert.Contains("'walk'", (string)api.Send(HttpMethod.Get, "api/UnzipFilePwd/get_insert_sql/" + unzip)["Model"]);
                    Assert.StartsWith("INSERT INTO tb_file_http_j2c (", (string)api.Send(HttpMethod.Get, "api/FileHttpJ2C/get_insert_sql/" + http)["Model"]);
                    Assert.StartsWith("INSERT INTO tb_file_http_json2csv (", (string)api.Send(HttpMethod.Get, "api/FileHttpJson2Csv/get_insert_sql/" + export_seq)["Model"]);

                    // No zip list was ever made for this group, so reading the next zip number it
                    // is given is expected to return DidError false, a null Model and the plain
                    // no-data message.
                    long next = (long)api.Send(HttpMethod.Get, "api/FileZipList/get_max_zip_seq?exec_group=WALK" + ftp)["Model"];
                    JObject zip = api.Send(HttpMethod.Get, "api/FileZipList/" + next);
                    Assert.False((bool)zip["DidError"]);
                    Assert.Equal("查詢無資料", (string)zip["Message"]);
                    Assert.Equal(JTokenType.Null, zip["Model"].Type);
                }
                finally
                {
                    // Cleanup runs in reverse order of creation: the Json2Csv row, the password
                    // and the FTP extension go before the steps they hang on.
                    api.Send(HttpMethod.Delete, "api/FileHttpJson2Csv/" + export_seq);
                    api.Send(HttpMethod.Delete, "api/FileHttpJ2C/" + http);
                    api.Send(HttpMethod.Delete, "api/UnzipFilePwd/" + unzip);
                    api.Send(HttpMethod.Delete, "api/FileUnZip/" + unzip);
                    api.Send(HttpMethod.Delete, "api/FileFtpDownExtension/" + ftp);
                    api.Send(HttpMethod.Delete, "api/FileFtpDown/" + ftp);
                }
                // This check sits outside the finally block, so it runs only after cleanup. It
                // also covers the HTTP number posted through FileHttpJ2C.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_file WHERE exec_file_seq IN (@p0, @p1, @p2)", ftp, unzip, http));
            }
        }
    }
}
