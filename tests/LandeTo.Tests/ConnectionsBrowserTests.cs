using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsBrowserTests
    {
        /// <summary>
        /// Returns T followed by the first 8 hex digits of a new GUID, for example T3f9a0c1e, so
        /// repeated runs are unlikely to reuse a connection id or folder name.
        /// </summary>
        private static string NewName()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The steps run in a fixed order because each one reads what the previous one left: the
        /// folder must exist before the upload, the upload must come before the size check and the
        /// download, and the rename must come before the delete.
        /// </summary>
        [Fact]
        public void AnFtpConnectionBrowsesTheLocalFtpServer()
        {
            string conn = NewName();
            string dir = "/" + NewName();
            string local = Path.Combine(Path.GetTempPath(), NewName());
            // The query string carries the same three key fields as the key object below. GET and
            // DELETE name the connection this way, while POST and PUT bodies copy the fields from
            // key.
            string q = "remote_conn_id=" + conn + "&conn_type_key=006|2&encrypt_method_key=046|1";
            var key = new { remote_conn_id = conn, conn_type_key = "006|2", encrypt_method_key = "046|1" };
            using (Api api = Api.Admin())
            {
                // Registers the connection that every later call names by remote_conn_id. Its
                // result is not checked, so a failed insert only shows up as errors from the
                // browse calls.
                api.Send(HttpMethod.Post, "api/ConnFtp", new { remote_conn_id = conn, conn_string = "ftp://127.0.0.1:2121", user_name = "landetoftp", password = "landetoftp", encrypt_method_key = "046|1" });
                try
                {
                    // Listing the root first shows the stored credentials reach the server before
                    // anything is created.
                    Assert.False((bool)api.Send(HttpMethod.Get, "api/FtpFileBrowser?path=/&" + q)["DidError"]);
                    // directory_name drops the leading slash of dir, while the listing below
                    // reports the folder's filepath with the slash.
                    JObject made = api.Send(HttpMethod.Post, "api/FtpDirectoryBrowser", new { key.remote_conn_id, key.conn_type_key, key.encrypt_method_key, filepath = "/", directory_name = dir.Substring(1) });
                    Assert.False((bool)made["DidError"], (string)made["ErrorMessage"]);
                    Assert.Contains(dir, api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser?path=/&" + q)["Model"].Select(d => (string)d["filepath"]));
                    // HasFile answers with the string N or Y in Model, so the empty new folder
                    // must give N here and Y once the upload lands.
                    Assert.Equal("N", (string)api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser/HasFile?path=" + dir + "&" + q)["Model"]);

                    // The two CJK characters take three UTF-8 bytes each, so the expected length
                    // counts bytes, not characters: 6 bytes, plus 1 for the space, plus 9 for the
                    // id gives 16.
                    byte[] content = Encoding.UTF8.GetBytes("上傳 " + conn);
                    JObject uploaded = api.Send(HttpMethod.Post, "api/FtpFileBrowser", new { key.remote_conn_id, key.conn_type_key, key.encrypt_method_key, filepath = dir, filename = "a.txt", binarydata = content });
                    Assert.False((bool)uploaded["DidError"], (string)uploaded["ErrorMessage"]);
                    Assert.Equal("Y", (string)api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser/HasFile?path=" + dir + "&" + q)["Model"]);
                    // keyword=*.txt filters by a wildcard pattern, and Single() also fails unless
                    // exactly one file matched.
                    Assert.Equal(content.Length, (long)api.Send(HttpMethod.Get, "api/FtpFileBrowser?path=" + dir + "&keyword=*.txt&" + q)["Model"].Single()["length"]);

                    // Download writes to local_filepath from the service side, and the test then
                    // reads that folder directly, so the service and the test must share one file
                    // system.
                    Assert.False((bool)api.Send(HttpMethod.Get, "api/FtpFileBrowser/Download?path=" + dir + "&local_filepath=" + local + "&filename=a.txt&" + q)["DidError"]);
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(local, "a.txt")));

                    // The old name goes in both the query and the body, while the new full path
                    // goes only in the body.
                    api.Send(HttpMethod.Put, "api/FtpFileBrowser?filefullname=a.txt", new { key.remote_conn_id, key.conn_type_key, key.encrypt_method_key, filefullname = dir + "/a.txt", new_filefullname = dir + "/b.txt" });
                    // With file_name the endpoint returns one file, so Model is a single object
                    // here rather than the array the plain listing returns.
                    Assert.Equal("b.txt", (string)api.Send(HttpMethod.Get, "api/FtpFileBrowser?path=" + dir + "&file_name=b.txt&" + q)["Model"]["filename"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FtpFileBrowser?path=" + dir + "&filename=b.txt&" + q)["DidError"]);
                    // After the delete the folder holds no files, so TotalRows drops to 0.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FtpFileBrowser?path=" + dir + "&" + q)["TotalRows"]);

                    // The finally block deletes only dir, so the folder renamed to dir plus R has
                    // to be removed here by the test itself.
                    api.Send(HttpMethod.Put, "api/FtpDirectoryBrowser?path=" + dir, new { key.remote_conn_id, key.conn_type_key, key.encrypt_method_key, directory_name = dir.Substring(1) + "R" });
                    JObject deleted = api.Send(HttpMethod.Delete, "api/FtpDirectoryBrowser?path=" + dir + "R&" + q);
                    Assert.False((bool)deleted["DidError"], (string)deleted["ErrorMessage"]);
                    Assert.DoesNotContain(dir + "R", api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser?path=/&" + q)["Model"].Select(d => (string)d["filepath"]));
                }
                finally
                {
                    // Results here are not checked, so cleanup goes on even when the folder was
                    // already renamed and deleted above.
                    api.Send(HttpMethod.Delete, "api/FtpDirectoryBrowser?path=" + dir + "&" + q);
                    api.Send(HttpMethod.Delete, "api/ConnFtp/" + conn);
                    // local exists only if the download step ran, hence the existence check before
                    // the recursive delete.
                    if (Directory.Exists(local))
                    {
                        Directory.Delete(local, true);
                    }
                }
            }
        }

        /// <summary>
        /// Checks four failures in turn: an unknown connection id, a known id requested with
        /// another encrypt method, a folder that is not on the server, and a wrong password.
        /// </summary>
        [Fact]
        public void FtpBrowsingNeedsTheConnectionItsPasswordAndAnExistingFolder()
        {
            string conn = NewName();
            using (Api api = Api.Admin())
            {
                // The message is a fixed prefix followed by the requested id, so the assertion
                // also checks that the right id was looked up.
                Assert.Equal("查無連線no-such-conn", (string)api.Send(HttpMethod.Get, "api/FtpFileBrowser?remote_conn_id=no-such-conn&path=/")["ErrorMessage"]);
                // FTP_LOCAL exists, yet asking for it with encrypt method 046|0 gives the same
                // lookup failure. The lookup therefore has to match the encrypt method key as well
                // as the id.
                Assert.Equal("查無連線FTP_LOCAL", (string)api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser?remote_conn_id=FTP_LOCAL&encrypt_method_key=046|0&path=/")["ErrorMessage"]);

                JObject missing = api.Send(HttpMethod.Get, "api/FtpDirectoryBrowser?remote_conn_id=FTP_LOCAL&path=/no-such-folder");
                Assert.True((bool)missing["DidError"]);
                // 550 and 530 are the standard FTP reply codes for an unavailable file and a
                // failed login. The assertions only require that code to appear somewhere in the
                // message.
                Assert.Contains("550", (string)missing["ErrorMessage"]);

                // Same server and user as the working connection, but with a wrong password.
                api.Send(HttpMethod.Post, "api/ConnFtp", new { remote_conn_id = conn, conn_string = "ftp://127.0.0.1:2121", user_name = "landetoftp", password = "wrong", encrypt_method_key = "046|1" });
                try
                {
                    JObject refused = api.Send(HttpMethod.Get, "api/FtpFileBrowser?remote_conn_id=" + conn + "&path=/");
                    Assert.True((bool)refused["DidError"]);
                    Assert.Contains("530", (string)refused["ErrorMessage"]);
                }
                finally
                {
                    api.Send(HttpMethod.Delete, "api/ConnFtp/" + conn);
                }
            }
        }

        /// <summary>
        /// Works on the service's own disk under the temp folder. The same path strings are used
        /// for the API calls and for the direct File and Directory checks.
        /// </summary>
        [Fact]
        public void TheServersDiskIsBrowsedUploadedAndDownloaded()
        {
            string name = NewName();
            // Only '/' is trimmed, so root is sent as, for example, /tmp rather than /tmp/,
            // matching the filepath the listing is expected to return for dir.
            string root = Path.GetTempPath().TrimEnd('/');
            string dir = Path.Combine(root, name);
            using (Api api = Api.Admin())
            {
                try
                {
                    Assert.False((bool)api.Send(HttpMethod.Post, "api/DirectoryBrowser", new { filepath = root, directory_name = name })["DidError"]);
                    // keyword narrows the listing of root to the new folder, and Single() fails if
                    // other names matched as well.
                    Assert.Equal(dir, (string)api.Send(HttpMethod.Get, "api/DirectoryBrowser?path=" + root + "&keyword=" + name)["Model"].Single()["filepath"]);
                    Assert.Equal(name, (string)api.Send(HttpMethod.Get, "api/DirectoryBrowser/Get?path=" + dir)["Model"]["directory_name"]);

                    // The multipart upload goes through a separate HttpClient with its own cookie
                    // container, so that client logs in itself before posting the form.
                    using (HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Api.BaseUrl) })
                    using (MultipartFormDataContent form = new MultipartFormDataContent())
                    {
                        client.PostAsync("api/Login", new StringContent("{\"userName\":\"ADMIN\",\"password\":\"admin\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
                        form.Add(new StringContent(dir), "filepath");
                        // The third argument sets the part's file name, which becomes the name of
                        // the saved file, as the direct read below checks.
                        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("form")), "file", "form.txt");
                        Assert.Equal(HttpStatusCode.OK, client.PostAsync("api/FileBrowser/FormUpload", form).Result.StatusCode);
                    }
                    Assert.Equal("form", File.ReadAllText(Path.Combine(dir, "form.txt")));

                    api.Send(HttpMethod.Post, "api/FileBrowser", new { filepath = dir, filename = "json.txt", binarydata = Encoding.UTF8.GetBytes("json") });
                    // The default listing is sorted by file name ascending and order_type=false
                    // reverses it. Name order rather than creation order is confirmed by the later
                    // listing, where the newest file, copy.txt, comes first.
                    Assert.Equal(new[] { "form.txt", "json.txt" }, api.Send(HttpMethod.Get, "api/FileBrowser?path=" + dir)["Model"].Select(f => (string)f["filename"]));
                    Assert.Equal(new[] { "json.txt", "form.txt" }, api.Send(HttpMethod.Get, "api/FileBrowser?path=" + dir + "&order_type=false")["Model"].Select(f => (string)f["filename"]));
                    // json.txt holds the four bytes of the text json, so its length is 4.
                    Assert.Equal(4, (long)api.Send(HttpMethod.Get, "api/FileBrowser?path=" + dir + "&file_name=json.txt")["Model"]["length"]);

                    // Rename must run before Copy because the copy reads renamed.txt. Afterwards
                    // json.txt is gone and three files remain.
                    api.Send(HttpMethod.Put, "api/FileBrowser/Rename?filefullname=json.txt", new { filefullname = Path.Combine(dir, "json.txt"), new_filefullname = Path.Combine(dir, "renamed.txt") });
                    api.Send(HttpMethod.Put, "api/FileBrowser/Copy?filefullname=renamed.txt", new { filefullname = Path.Combine(dir, "renamed.txt"), new_filefullname = Path.Combine(dir, "copy.txt") });
                    Assert.Equal(new[] { "copy.txt", "form.txt", "renamed.txt" }, api.Send(HttpMethod.Get, "api/FileBrowser?path=" + dir)["Model"].Select(f => (string)f["filename"]));
                    // Raw returns the HTTP response itself, so the downloaded body is read as
                    // plain text rather than as a JSON envelope.
                    Assert.Equal("json", api.Raw(HttpMethod.Get, "api/FileBrowser/Download?filefullname=" + Path.Combine(dir, "copy.txt")).Content.ReadAsStringAsync().Result);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileBrowser?filefullname=" + Path.Combine(dir, "copy.txt"))["DidError"]);
                    // A second delete of the same file returns the same message the missing-folder
                    // test expects, and downloading it gets HTTP 404.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/FileBrowser?filefullname=" + Path.Combine(dir, "copy.txt"))["ErrorMessage"]);
                    Assert.Equal(HttpStatusCode.NotFound, api.Raw(HttpMethod.Get, "api/FileBrowser/Download?filefullname=" + Path.Combine(dir, "copy.txt")).StatusCode);

                    api.Send(HttpMethod.Put, "api/DirectoryBrowser?path=" + dir, new { directory_name = name + "R" });
                    // The API rename is checked on disk directly, which again needs the service
                    // and the test to see the same file system.
                    Assert.True(Directory.Exists(dir + "R"));
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/DirectoryBrowser?path=" + dir + "R")["DidError"]);
                    Assert.False(Directory.Exists(dir + "R"));
                }
                finally
                {
                    // Deletes whichever of the original or renamed folder still exists, together
                    // with its files.
                    foreach (string d in new[] { dir, dir + "R" }.Where(Directory.Exists))
                    {
                        Directory.Delete(d, true);
                    }
                }
            }
        }

        /// <summary>
        /// For a missing path, both list endpoints and the delete set the error fields, while Get
        /// answers with a null Model and a Message that embeds the path.
        /// </summary>
        [Fact]
        public void MissingFoldersOfTheServersDiskAreReported()
        {
            using (Api api = Api.Admin())
            {
                foreach (string path in new[] { "api/DirectoryBrowser?path=/no/such/folder", "api/FileBrowser?path=/no/such/folder" })
                {
                    JObject missing = api.Send(HttpMethod.Get, path);
                    Assert.True((bool)missing["DidError"]);
                    Assert.Equal("查無資料", (string)missing["ErrorMessage"]);
                }
                JObject none = api.Send(HttpMethod.Get, "api/DirectoryBrowser/Get?path=/no/such/folder");
                Assert.Equal(JTokenType.Null, none["Model"].Type);
                Assert.Equal("查詢/no/such/folder無資料", (string)none["Message"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/DirectoryBrowser?path=/no/such/folder")["ErrorMessage"]);
            }
        }
    }
}
