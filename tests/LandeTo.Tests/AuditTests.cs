/*
 * Checks auditing end to end. One test counts tb_webapi_audit rows before and after calls. The
 * other counts matching lines in today's NLog file with and without a tb_audit_table_settings row
 * for Sch.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class AuditTests
    {
        [Fact]
        public void EveryCallAndAnInsertWriteAnAuditRow()
        {
            // Thirty-two hex digits, fresh per run, so rows from earlier runs cannot match.
            string mark = Guid.NewGuid().ToString("N");
            using (Api api = Api.Admin())
            {
                JObject inserted = api.Send(HttpMethod.Post, "api/WebApiAudit", new { controller_name = "AuditTests", action = "Insert", json_data = mark });
                Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                // The body sets no creator, so ADMIN must come from the logged-in session.
                Assert.Equal(1L, Api.Scalar("SELECT count(*) FROM tb_webapi_audit WHERE json_data = @p0 AND creator = 'ADMIN'", mark));

                string count = "SELECT count(*) FROM tb_webapi_audit WHERE controller_name = 'SchDayTime' AND action = 'GetListsAsync'";
                long before = (long)Api.Scalar(count);
                api.Send(HttpMethod.Get, "api/SchDayTime?keyword=" + mark);
                Assert.Equal(before + 1, Api.Scalar(count));
            }
        }

        [Fact]
        public void OnlyAuditedControllersWriteNLogLines()
        {
            DirectoryInfo root = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Climbs from the working directory to the folder holding src/NLog.config, where the
            // log path is anchored.
            while (!File.Exists(Path.Combine(root.FullName, "src/NLog.config")))
            {
                root = root.Parent;
            }
            string log = Path.Combine(root.FullName, "src/App_Data/logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Regex.Escape makes the pipes and dots literal, so only lines with exactly this user,
            // address, controller and method count.
            Func<int> lines = () => File.Exists(log) ? Regex.Matches(File.ReadAllText(log), Regex.Escape("|ADMIN|127.0.0.1 |Sch|getUpdateSQLAsync|")).Count : 0;
            using (Api api = Api.Admin())
            {
                int before = lines();
                api.Send(HttpMethod.Get, "api/Sch/get_update_sql?sch_no=none");
                Assert.Equal(before, lines());

                Api.Scalar("INSERT INTO tb_audit_table_settings (schemaname, tablename) VALUES ('public', 'Sch')");
                try
                {
                    api.Send(HttpMethod.Get, "api/Sch/get_update_sql?sch_no=none");
                }
                finally
                {
                    // Runs in finally, so the setting is removed even when the call fails and
                    // cannot leak into later tests.
                    Api.Scalar("DELETE FROM tb_audit_table_settings WHERE tablename = 'Sch'");
                }
                Assert.Equal(before + 1, lines());
            }
        }
    }
}
