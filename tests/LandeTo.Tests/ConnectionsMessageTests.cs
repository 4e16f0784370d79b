/*
 * Exercises the Message endpoints through Api and checks what they leave on disk: a logged and
 * echoed message, echoed device records and an uploaded file. HostDir finds where the service's
 * c:\ paths are written, and both tests build their expected file paths from it. A random id or
 * file name tags each run, so its log lines and files stand apart from those of other runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsMessageTests
    {
        /// <summary>
        /// The host's working directory (src/), where the controller's c:\... paths land on Linux.
        /// </summary>
        private static string HostDir()
        {
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(typeof(ConnectionsMessageTests).Assembly.Location));
            // Walks up from the test assembly's folder until one holds src/LandeTo.csproj, then
            // answers that folder's .run subfolder.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "LandeTo.csproj")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, ".run");
        }

        [Fact]
        public void AMessageIsLoggedAndEchoedWithItsType()
        {
            string id = "M" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // On Windows, c:\ibs\log is rooted, so Path.Combine drops HostDir. On Linux the
            // backslashed text is one ordinary folder name under .run. Either way this line names
            // the same log file the service writes.
            string log = Path.Combine(HostDir(), @"c:\ibs\log", DateTime.Now.ToString("yyyyMMdd"), "log.txt");
            using (Api api = new Api())
            {
                Assert.Equal(HttpStatusCode.NoContent, api.Raw(HttpMethod.Get, "api/Message/" + id).StatusCode);
                // The echo joins id, type, msg1 and msg2 with slashes, then adds a dash and the
                // date. With msg2 absent, its place is left empty.
                Assert.StartsWith(id + "/T/m1/m2-" + DateTime.Now.ToString("yyyy-MM-dd"), JsonConvert.DeserializeObject<string>(api.Text("api/Message/" + id + "?msg_type=T&msg1=m1&msg2=m2")));
                Assert.StartsWith(id + "/T/m1/-", JsonConvert.DeserializeObject<string>(api.Text("api/Message/" + id + "?msg_type=T&msg1=m1")));
                // The filter keeps only this run's lines, one per call above and in call order.
                // The bare call logs a timestamp; the others log msg1 and msg2 run together.
                string[] lines = File.ReadAllLines(log).Where(l => l.StartsWith(id + "-")).ToArray();
                Assert.Equal(3, lines.Length);
                Assert.Matches(@"^" + id + @"-\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", lines[0]);
                Assert.StartsWith(id + "-m1m2-", lines[1]);
                Assert.StartsWith(id + "-m1-", lines[2]);
            }
        }

        [Fact]
        public void DevicesAreEchoedAndAnUploadIsWrittenUnderItsOwnName()
        {
            string name = "U" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
            string written = Path.Combine(HostDir(), @"c:\sfa\out\" + name);
            using (Api api = new Api())
            using (Api admin = Api.Admin())
            {
                try
                {
                    Assert.Equal("X1", (string)api.Send(HttpMethod.Post, "api/Message", new { mac = "aa:bb", model = "X1" })["model"]);
                    HttpResponseMessage all = api.Raw(HttpMethod.Post, "api/Message/InsertAll", new[] { new { mac = "a", model = "X" }, new { mac = "b", model = "Y" } });
                    Assert.Equal(new[] { "a", "b" }, JArray.Parse(all.Content.ReadAsStringAsync().Result).Select(d => (string)d["mac"]));

                    Assert.Equal(HttpStatusCode.Unauthorized, api.Raw(HttpMethod.Post, "api/Message/upload", new { filename = name, binarydata = new byte[] { 104 } }).StatusCode);
                    Assert.False(File.Exists(written));
                    // The admin sends the name with a ../ prefix. The reply echoes it as sent, yet
                    // the bytes are expected at the plain name under c:\sfa\out.
                    HttpResponseMessage up = admin.Raw(HttpMethod.Post, "api/Message/upload", new { filename = "../" + name, binarydata = new byte[] { 104, 105 } });
                    Assert.Equal("../" + name, JsonConvert.DeserializeObject<string>(up.Content.ReadAsStringAsync().Result));
                    Assert.Equal(new byte[] { 104, 105 }, File.ReadAllBytes(written));
                }
                finally
                {
                    // File.Delete does not throw for a missing file, so this cleanup also passes
                    // when the upload was never written.
                    File.Delete(written);
                }
            }
        }
    }
}
