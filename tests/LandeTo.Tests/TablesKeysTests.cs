/*
 * Tests the controllers for per-table and per-column settings. Most of them go through one shared
 * cycle in Crud: insert, patch, read, list, script, delete, then confirm the row is gone. Further
 * tests create real tables to check index numbering, the program-check SQL run against data, and
 * the column-group mapping and the SELECT built from it. Names come from NewName so keys and
 * tables never clash, and direct SQL in finally blocks removes whatever the API left.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// Settings kept per table or column: keys (api/PK, api/DupPK), quoted and error columns, column types and index loops,
    /// program checks and their SQL, program SQL, and column group mappings.
    /// </summary>
    public class TablesKeysTests
    {
        private static string NewName()
        {
            // "zt_" plus eight hex characters is a valid unquoted identifier, so the same name
            // serves as a key and as a table name in CREATE TABLE.
            return "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Insert, read, patch (other fields kept), list by a filter, script, delete, then the row is gone.
        /// </summary>
        private static void Crud(Api api, string controller, string key, object row, object patch, string field, string value, string list, string scriptPath)
        {
            // key and list are appended right after the controller name, so each may be a "/id"
            // path or a "?..." query.
            JObject inserted = api.Send(HttpMethod.Post, "api/" + controller, row);
            Assert.False((bool)inserted["DidError"], controller + ": " + (string)inserted["ErrorMessage"]);
            JObject patched = api.Send(new HttpMethod("PATCH"), "api/" + controller + key, patch);
            Assert.False((bool)patched["DidError"], controller + ": " + (string)patched["ErrorMessage"]);
            // Only the field that was patched is checked here, so field and value must name what
            // the patch set or what it left untouched.
            Assert.Equal(value, (string)api.Send(HttpMethod.Get, "api/" + controller + key)["Model"][field]);
            // The list filter must match exactly one row, which the unique names provide.
            Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/" + controller + list)["TotalRows"]);
            // scriptPath is a full route, because script routes do not always follow the
            // controller name, and the script must hold the value as a quoted literal.
            Assert.Contains("'" + value + "'", (string)api.Send(HttpMethod.Get, scriptPath)["Model"]);
            Assert.False((bool)api.Send(HttpMethod.Delete, "api/" + controller + key)["DidError"]);
            // After the delete, a read answers a JSON null Model.
            Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/" + controller + key)["Model"].Type);
        }

        [Fact]
        public void KeyQuoteAndErrorColumnSettingsAreKeptPerTable()
        {
            string t = NewName();
            string table = "?schemaname=public&tablename=" + t;
            using (Api api = Api.Admin())
            {
                // PK rows are keyed by schema, table and pk_col, and their script is served under
                // api/tb_pk.
                Crud(api, "PK", table + "&pk_col=id", new { schemaname = "public", tablename = t, pk_col = "id" }, new { check_type = "U" }, "check_type", "U",
                    table, "api/tb_pk/get_update_sql" + table + "&pk_col=id");
                // The list filter create_time is only part of "create_time desc", so DupPK filters
                // by partial match.
                Crud(api, "DupPK", table, new { schemaname = "public", tablename = t, sort_by_column_list = "a" }, new { sort_by_column_list = "create_time desc" }, "sort_by_column_list", "create_time desc",
                    "?sort_by_column_list=create_time&tablename=" + t, "api/DupPK/get_insert_sql" + table);
                // The patch changes creator while the check reads columnname, which shows a PATCH
                // keeps the fields it does not send.
                Crud(api, "QuoteColumn", table + "&columnname=name", new { schemaname = "public", tablename = t, columnname = "name" }, new { creator = "X" }, "columnname", "name",
                    table, "api/QuoteColumn/get_insert_sql" + table + "&columnname=name");
                // ErrColumn is keyed by schema and table alone, so the patch may rename columnname
                // itself, and "err_" finds "err_msg".
                Crud(api, "ErrColumn", table, new { schemaname = "public", tablename = t, columnname = "err" }, new { columnname = "err_msg" }, "columnname", "err_msg",
                    "?tablename=" + t + "&columnname=err_", "api/ErrColumn/get_update_sql" + table);
            }
        }

        [Fact]
        public void ColumnTypesAndIndexLoopsAreKeptPerColumn()
        {
            string c = NewName();
            using (Api api = Api.Admin())
            {
                Crud(api, "ColumnTypeMapping", "/" + c, new { columnname = c, column_type_key = "k|int", column_type = "int" }, new { column_type = "bigint" }, "column_type", "bigint",
                    "?keyword=" + c, "api/ColumnTypeMapping/get_insert_sql?columnname=" + c);

                // index numbers are per table: schemaname.tablename.nnn, the next after the highest
                string next = "api/ConfigColIndexLoop/Get_max_table_index_seq?schemaname=public&tablename=" + c;
                // A table with no index rows starts at .001.
                string first = (string)api.Send(HttpMethod.Get, next)["Model"];
                Assert.Equal("public." + c + ".001", first);
                Crud(api, "ConfigColIndexLoop", "/" + first, new { table_index_seq = first, schemaname = "public", tablename = c, columnname = "v", job01 = "A" }, new { job02 = "B" + c }, "job02", "B" + c,
                    "?schemaname=public&tablename=" + c + "&columnname=v&keyword=B" + c, "api/ConfigColIndexLoop/get_insert_sql/" + first);
                try
                {
                    // The Crud cycle has already deleted .001, so .009 is the highest number left,
                    // and the next one is .010: the highest plus one, padded to three digits, with
                    // gaps left unfilled.
                    Api.Scalar("INSERT INTO tb_config_col_index_loop (table_index_seq, schemaname, tablename) VALUES (@p0, 'public', @p1)", "public." + c + ".009", c);
                    Assert.Equal("public." + c + ".010", (string)api.Send(HttpMethod.Get, next)["Model"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_config_col_index_loop WHERE tablename = @p0", c);
                }
            }
        }

        [Fact]
        public void AProgramCheckFindsTheRowsMissingFromTheCheckedTable()
        {
            string p = NewName(), temp = NewName(), check = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    // The check table holds only A and the temp table holds A, B and C, so B and C
                    // are the rows missing from the check.
                    Api.Scalar("CREATE TABLE public." + check + " (code varchar(5)); INSERT INTO public." + check + " VALUES ('A');"
                        + "CREATE TABLE public." + temp + " (id int, code varchar(5)); INSERT INTO public." + temp + " VALUES (1, 'A'), (2, 'B'), (3, 'C');");
                    Crud(api, "ProgramCheck", "/" + p, new { program_no = p, temp_schema = "public", temp_table = temp, temp_column_check = "code", check_table = "public." + check, check_column = "code", err_key = "E1", bus_type_key = "042|M" },
                        new { err_desc = "代碼不存在" }, "err_desc", "代碼不存在", "?keyword=" + p, "api/ProgramCheck/get_update_sql/" + p);

                    // Crud deleted the program check at its end, so it is posted again for the SQL
                    // below.
                    api.Send(HttpMethod.Post, "api/ProgramCheck", new { program_no = p, temp_schema = "public", temp_table = temp, temp_column_check = "code", check_table = "public." + check, check_column = "code", err_key = "E1", err_desc = "代碼不存在", bus_type_key = "042|M" });
                    // bus_type_key 042|M reads back as the descriptive text in bus_type.
                    Assert.Equal("合併(依主鍵更新或新增)", (string)api.Send(HttpMethod.Get, "api/ProgramCheck/" + p)["Model"]["bus_type"]);
                    Crud(api, "ProgramCheckPK", "?program_no=" + p + "&column_id=1", new { program_no = p, column_id = 1, check_pk_column = "id", temp_pk_column = "x" }, new { temp_pk_column = "id" }, "temp_pk_column", "id",
                        "?program_no=" + p + "&keyword=id", "api/ProgramCheckPK/get_insert_sql?program_no=" + p + "&column_id=1");
                    // The key pair is likewise posted again, mapping the temp id to the checked
                    // id.
                    api.Send(HttpMethod.Post, "api/ProgramCheckPK", new { program_no = p, column_id = 1, check_pk_column = "id", temp_pk_column = "id" });

                    // schemaname and tablename are sent empty.
                    string sql = (string)api.Send(HttpMethod.Get, "api/ProgramCheck/get_program_check_sql?program_no=" + p + "&schemaname=&tablename=")["Model"];
                    // The temp key column comes from the key pair and the error key and
                    // description are literals, all selected from the temp table aliased t.
                    Assert.StartsWith("SELECT t.id, 'E1' AS err_key, '代碼不存在' AS err_desc\nFROM public." + temp + " t\n", sql);
                    // The trailing semicolon is trimmed so the script can serve as a subquery; its
                    // two rows are B and C, and count(*) comes back as a long.
                    Assert.Equal(2L, Api.Scalar("SELECT count(*) FROM (" + sql.TrimEnd(';') + ") s"));
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/ProgramCheck/get_program_check_sql?program_no=no-such&schemaname=&tablename=")["ErrorMessage"]);
                }
                finally
                {
                    // One call drops both tables and deletes both settings; IF EXISTS lets it run
                    // even when the CREATE failed.
                    Api.Scalar("DROP TABLE IF EXISTS public." + temp + ", public." + check + "; DELETE FROM tb_program_check WHERE program_no = @p0; DELETE FROM tb_program_check_pk WHERE program_no = @p0", p);
                }
            }
        }

        [Fact]
        public void ProgramSqlIsKeptPerProgram()
        {
            string p = NewName();
            using (Api api = Api.Admin())
            {
                Crud(api, "ProgramSQL", "/" + p, new { program_no = p, program_func_desc = "查詢", sql_statement = "select 1" }, new { sql_statement = "select 2" }, "sql_statement", "select 2",
                    "?program_no=" + p + "&sql_statement=select 2", "api/ProgramSQL/get_insert_sql?id=" + p);
            }
        }

        [Fact]
        public void AColumnGroupMapsEveryColumnAndSelectsThem()
        {
            string t = NewName();
            string table = "schemaname=public&tablename=" + t;
            using (Api api = Api.Admin())
            {
                try
                {
                    // The comment on name becomes that column's mapping description.
                    Api.Scalar("CREATE TABLE public." + t + " (id int, name text); COMMENT ON COLUMN public." + t + ".name IS '名稱'");
                    // AddList makes one mapping per column of the table, in column order.
                    JObject added = api.Send(HttpMethod.Post, "api/TableColumnMapping/AddList", new { schemaname = "public", tablename = t, column_group_key = "G1" });
                    Assert.False((bool)added["DidError"], (string)added["ErrorMessage"]);
                    JArray group = (JArray)api.Send(HttpMethod.Get, "api/TableColumnMapping?" + table + "&column_group_key=G1")["Model"];
                    Assert.Equal(new[] { "id", "name" }, group.Select(m => (string)m["mapping_column"]));
                    Assert.Equal("名稱", (string)group[1]["mapping_column_desc"]);

                    // The PUT is keyed by table, column and group, and renames the name mapping to
                    // cust_name.
                    api.Send(HttpMethod.Put, "api/TableColumnMapping?" + table + "&columnname=name&column_group_key=G1", new { mapping_column = "cust_name", mapping_column_desc = "客戶名稱" });
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/TableColumnMapping?" + table + "&keyword=客戶")["TotalRows"]);
                    // Each column is selected through the alias and given its mapping name, and
                    // the output must match this layout exactly.
                    string select = (string)api.Send(HttpMethod.Get, "api/tableColumnMapping/gen_select_sql?" + table + "&column_group_key=G1&table_alias=a")["Model"];
                    Assert.Equal("SELECT a.id AS id,\n       a.name AS cust_name\nFROM public." + t + " a;", select);

                    // adding the group again keeps the changed mapping; a deleted column is gone from the group
                    api.Send(HttpMethod.Post, "api/TableColumnMapping/AddList", new { schemaname = "public", tablename = t, column_group_key = "G1" });
                    // Adding the group again makes no duplicates, and the earlier rename survives.
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/TableColumnMapping?" + table)["TotalRows"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/TableColumnMapping?" + table + "&columnname=id&column_group_key=G1")["DidError"]);
                    Assert.Equal("cust_name", (string)api.Send(HttpMethod.Get, "api/TableColumnMapping?" + table)["Model"].Single()["mapping_column"]);
                }
                finally
                {
                    Api.Scalar("DROP TABLE IF EXISTS public." + t + "; DELETE FROM tb_column_mapping WHERE tablename = @p0", t);
                }
            }
        }
    }
}
