/*
 * Checks audit settings, audit logs and login logs through their API endpoints. Settings are added
 * as table rows and column rows. A table row turns on file logging for the Glossary controller,
 * and table and column rows together decide which changes land in the audit log. Each test takes
 * names from Users.Name and deletes what it made in a finally block, part of it through direct
 * SQL.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class UsersAuditTests
    {
        /// <summary>
        /// Adding an audit table row for "Glossary" makes the Glossary controller write log lines,
        /// and removing it stops them again.
        /// </summary>
        [Fact]
        public void AnAuditedTableAndItsColumnsAreKeptAndTheTableTurnsNLogOnForItsController()
        {
            // Walks up from the working directory until a folder holding src/NLog.config is found.
            DirectoryInfo root = new DirectoryInfo(Directory.GetCurrentDirectory());
            while (!File.Exists(Path.Combine(root.FullName, "src/NLog.config")))
            {
                root = root.Parent;
            }
            // The file for today is read, named yyyy-MM-dd.log under src/App_Data/logs.
            string log = Path.Combine(root.FullName, "src/App_Data/logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Func<int> lines = () => File.Exists(log) ? Regex.Matches(File.ReadAllText(log), Regex.Escape("|ADMIN|127.0.0.1 |Glossary|getUpdateSQLAsync|")).Count : 0;
            string schema = Users.Name("s");
            using (Api api = Api.Admin())
            {
                // Before any setting exists, the call adds no line.
                int before = lines();
                api.Send(HttpMethod.Get, "api/Glossary/get_update_sql/none");
                Assert.Equal(before, lines());

                api.Ok(HttpMethod.Post, "api/AuditTable", new { schemaname = schema, tablename = "Glossary" });
                api.Ok(HttpMethod.Post, "api/AuditTableDetail", new { schemaname = schema, tablename = "Glossary", columnname = "cht_name" });
                api.Ok(HttpMethod.Post, "api/AuditTableDetail", new { schemaname = schema, tablename = "Glossary", columnname = "eng_name" });
                try
                {
                    api.Send(HttpMethod.Get, "api/Glossary/get_update_sql/none");
                    // With the table row in place, the same call adds exactly one line.
                    Assert.Equal(before + 1, lines());

                    Assert.Equal("ADMIN", (string)api.Ok(HttpMethod.Get, "api/AuditTable?schemaname=" + schema + "&tablename=Glossary")["Model"]["creator"]);
                    // "=schema.Glossary" and the bare schema both find the single row.
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/AuditTable?keyword==" + schema + ".Glossary")["TotalRows"]);
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/AuditTable?keyword=" + schema)["TotalRows"]);
                    Assert.StartsWith("INSERT INTO tb_audit_table_settings (", (string)api.Ok(HttpMethod.Get, "api/AuditTable/get_insert_sql?schemaname=" + schema + "&tablename=Glossary")["Model"]);

                    string columns = "api/AuditTableDetail?schemaname=" + schema + "&tablename=Glossary";
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, columns)["TotalRows"]);
                    Assert.Equal("eng_name", (string)api.Ok(HttpMethod.Get, columns + "&keyword==eng_name")["Model"].Single()["columnname"]);
                    // Column rows are listed per table, so another table name gives 0.
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/AuditTableDetail?schemaname=" + schema + "&tablename=Other")["TotalRows"]);
                    // The script ends with a WHERE on the column name.
                    Assert.EndsWith("\"columnname\" = 'eng_name';", (string)api.Ok(HttpMethod.Get, "api/AuditTableDetail/get_update_sql?schemaname=" + schema + "&tablename=Glossary&columnname=eng_name")["Model"]);
                    api.Ok(HttpMethod.Delete, columns + "&columnname=eng_name");
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, columns)["TotalRows"]);
                }
                finally
                {
                    // Column rows go first by schema, covering any the test left, then the table
                    // row through the API.
                    Api.Scalar("DELETE FROM tb_audit_column_settings WHERE schemaname = @p0", schema);
                    api.Ok(HttpMethod.Delete, "api/AuditTable?schemaname=" + schema + "&tablename=Glossary");
                }
                // The count stays at before + 1: with the table row gone, the call logs nothing.
                api.Send(HttpMethod.Get, "api/Glossary/get_update_sql/none");
                Assert.Equal(before + 1, lines());
            }
        }

        /// <summary>
        /// Audit rows are written only when both a column row and a table row exist.
        /// </summary>
        [Fact]
        public void ChangesToAnAuditedColumnAreLoggedAndUnlistedColumnsWriteNothing()
        {
            string word = Users.Name("w");
            using (Api api = Api.Admin())
            {
                // Only a column row at first, with no table row.
                api.Ok(HttpMethod.Post, "api/AuditTableDetail", new { schemaname = "public", tablename = "tb_glossary", columnname = "cht_name" });
                try
                {
                    api.Ok(HttpMethod.Post, "api/Glossary", new { eng_name = word, cht_name = "字" });
                    api.Ok(HttpMethod.Delete, "api/Glossary/" + word);
                    string logs = "api/AuditLogger?schemaname=public&tablename=tb_glossary&keyword==" + word;
                    // The insert and delete of the term wrote no audit rows while the table row
                    // was missing.
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, logs)["TotalRows"]);

                    api.Ok(HttpMethod.Post, "api/AuditTable", new { schemaname = "public", tablename = "tb_glossary" });
                    api.Ok(HttpMethod.Post, "api/Glossary", new { eng_name = word, cht_name = "舊" });
                    api.Ok(HttpMethod.Put, "api/Glossary/" + word, new { eng_name = word, cht_name = "新" });
                    api.Ok(HttpMethod.Delete, "api/Glossary/" + word);
                    JArray rows = (JArray)api.Ok(HttpMethod.Get, logs)["Model"];
                    // Each row reads action:column:old:new. The insert has no old value and the
                    // delete has no new value.
                    Assert.Equal(new[] { "新增:cht_name::舊", "更新:cht_name:舊:新", "刪除:cht_name:新:" },
                        rows.Select(r => r["audit_action"] + ":" + r["columnname"] + ":" + r["oldvalue"] + ":" + r["newvalue"]));
                    Assert.All(rows, r => Assert.Equal("ADMIN", (string)r["creator"]));
                }
                finally
                {
                    // Settings are removed directly, and audit rows by keyvalue, which holds the
                    // term.
                    Api.Scalar("DELETE FROM tb_audit_column_settings WHERE schemaname = 'public' AND tablename = 'tb_glossary'; DELETE FROM tb_audit_table_settings WHERE schemaname = 'public' AND tablename = 'tb_glossary'");
                    Api.Scalar("DELETE FROM tb_audit_logger WHERE keyvalue = @p0", word);
                }
            }
        }

        /// <summary>
        /// Log rows are inserted directly, then found by user, keyword and table.
        /// </summary>
        [Fact]
        public void LoginAndChangeLogsAreListedByUserKeywordAndTable()
        {
            string who = Users.Name("u"), table = Users.Name("t");
            // Two login rows for one user, one with status S and one with status F.
            Api.Scalar("INSERT INTO tb_login_log (client_ip, exec_status_key, user_agent, creator, create_time) VALUES ('10.1.2.3', 'exec_status|S', 'curl', @p0, now()), ('10.9.9.9', 'exec_status|F', 'curl', @p0, now())", who);
            // Two audit rows, one with action key U and one with I.
            Api.Scalar("INSERT INTO tb_audit_logger (schemaname, tablename, columnname, keyvalue, oldvalue, newvalue, audit_action_key, creator) VALUES ('public', @p0, 'c1', 'k1', 'old', 'new', 'audit_action|U', 'ADMIN'), ('public', @p0, 'c2', 'k2', NULL, 'v', 'audit_action|I', 'ADMIN')", table);
            try
            {
                using (Api api = Api.Admin())
                {
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, "api/LoginLog?creator==" + who)["TotalRows"]);
                    // "10.9" is part of the failed row's IP only, and its status key F shows as
                    // 失敗.
                    JToken failed = api.Ok(HttpMethod.Get, "api/LoginLog?creator=" + who + "&keyword=10.9")["Model"].Single();
                    Assert.Equal("失敗", (string)failed["exec_status"]);
                    // Prefixed with "=", the same keyword finds no row.
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/LoginLog?creator=" + who + "&keyword==10.9")["TotalRows"]);

                    string logs = "api/AuditLogger?schemaname=public&tablename=" + table;
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, logs)["TotalRows"]);
                    // "old" matches only the c1 row's old value, whose action key U shows as 更新.
                    JToken changed = api.Ok(HttpMethod.Get, logs + "&keyword=old")["Model"].Single();
                    Assert.Equal("更新", (string)changed["audit_action"]);
                    // Keyword c2 matches the second row through its column name.
                    Assert.Equal("k2", (string)api.Ok(HttpMethod.Get, logs + "&keyword=c2")["Model"].Single()["keyvalue"]);
                }
            }
            finally
            {
                // Both inserted log sets are removed even when a check fails.
                Api.Scalar("DELETE FROM tb_login_log WHERE creator = @p0", who);
                Api.Scalar("DELETE FROM tb_audit_logger WHERE tablename = @p0", table);
            }
        }
    }
}
