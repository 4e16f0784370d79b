/*
 * Drives the table-definition endpoints end to end against a running API and its database. Each
 * test takes a fresh table name and records the table and its columns in the catalogue through
 * api/Table and api/TableDetail. It then asks the server for generated SQL, runs that SQL, and
 * checks the outcome both in the API replies and in the database itself. Define and Remove are
 * shared by the tests, and Remove sits in a finally block so the database table, its detail rows
 * and its catalogue row go away even when an assertion fails. The last test logs in as a new user
 * instead and checks that it is refused.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// api/Table and api/TableDetail: a table defined, created on the database, read back from the catalogue, and the SQL generated from it.
    /// </summary>
    public class TablesTableTests
    {
        /// <summary>
        /// The name is "zt_" plus the first 8 hex digits of a new GUID, for example "zt_1a2b3c4d".
        /// Format "N" drops the dashes, so the result is lowercase letters, digits and "_" and can
        /// be used unquoted in SQL. It also keeps tests that run side by side from meeting on one
        /// table.
        /// </summary>
        private static string NewName()
        {
            return "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Defines public.{t} (id int PK, name varchar(50), amount numeric default 0) through the API.
        /// </summary>
        private static void Define(Api api, string t)
        {
            // The table row has to exist before its columns are added through AddList.
            Assert.False((bool)api.Send(HttpMethod.Post, "api/Table", new { schemaname = "public", tablename = t, tablecname = "示範" + t, table_cat_desc = "測試" })["DidError"]);
            // column_id 1 to 3 fixes the column order in the generated SQL. Only id has is_pk = 1,
            // so it alone becomes the primary key. The default_value "0" on amount comes out as
            // DEFAULT 0.
            JObject added = api.Send(HttpMethod.Post, "api/TableDetail/AddList", new object[]
            {
                new { schemaname = "public", tablename = t, columnname = "id", columncname = "編號", column_id = 1, data_type = "int", is_nullable = "NO", is_pk = 1 },
                new { schemaname = "public", tablename = t, columnname = "name", columncname = "名稱", column_id = 2, data_type = "varchar(50)", is_nullable = "YES", is_pk = 0 },
                new { schemaname = "public", tablename = t, columnname = "amount", columncname = "金額", column_id = 3, data_type = "numeric(10,2)", is_nullable = "YES", default_value = "0", is_pk = 0 },
            });
            // ErrorMessage is passed as the assertion message so a failed add shows the server's
            // reason.
            Assert.False((bool)added["DidError"], (string)added["ErrorMessage"]);
            Assert.Equal("新增成功", (string)added["Message"]);
        }

        /// <summary>
        /// Steps run from the physical table to the detail rows to the table row, and no reply is
        /// checked. Remove therefore works whatever state a test left behind, including a table
        /// that was never created, since DROP TABLE IF EXISTS does not fail then.
        /// </summary>
        private static void Remove(Api api, string t)
        {
            Api.Scalar("DROP TABLE IF EXISTS public." + t);
            api.Send(HttpMethod.Delete, "api/table/delete_detail?schemaname=public&tablename=" + t);
            api.Send(HttpMethod.Delete, "api/Table?schemaname=public&tablename=" + t);
        }

        /// <summary>
        /// The whole life of one definition: SQL generated from it, the table created from it, and
        /// the catalogue read back, including a column added later.
        /// </summary>
        [Fact]
        public void ADefinedTableIsCreatedOnTheDatabaseAndListedFromTheCatalogue()
        {
            string t = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    Define(api, t);
                    // gen_create_table_sql only returns text; nothing exists until
                    // exec_create_table runs. Lines end in "\n" and are indented four spaces.
                    // is_nullable "NO" gives NOT NULL, and the key constraint is named pk_ plus
                    // the table name. StartsWith is used because COMMENT ON statements follow.
                    string create = (string)api.Send(HttpMethod.Get, "api/table/gen_create_table_sql?schemaname=public&tablename=" + t)["Model"];
                    Assert.StartsWith("CREATE TABLE public." + t + " (\n    id int NOT NULL,\n    name varchar(50),\n    amount numeric(10,2) DEFAULT 0,\n    CONSTRAINT pk_" + t + " PRIMARY KEY (id)\n);", create);
                    // Column comments are taken from columncname.
                    Assert.Contains("COMMENT ON COLUMN public." + t + ".amount IS '金額';", create);
                    // The recreate script is the create script preceded by a DROP TABLE IF EXISTS.
                    Assert.StartsWith("DROP TABLE IF EXISTS public." + t + ";\nCREATE TABLE", (string)api.Send(HttpMethod.Get, "api/table/gen_recreate_table_sql?schemaname=public&tablename=" + t)["Model"]);

                    JObject executed = api.Send(HttpMethod.Get, "api/table/exec_create_table?schemaname=public&tablename=" + t);
                    Assert.False((bool)executed["DidError"], (string)executed["ErrorMessage"]);
                    // A count of 0 shows the table now exists, because the query would fail
                    // otherwise. The expected value is 0L because count(*) is bigint and comes
                    // back as a long.
                    Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM public." + t));

                    // Listing by "schema.table" finds exactly this table, with the Chinese name
                    // given in Define.
                    JObject listed = api.Send(HttpMethod.Get, "api/Table/TableExtList?keyword=public." + t);
                    Assert.Equal(1, (int)listed["TotalRows"]);
                    Assert.Equal("U", (string)listed["Model"][0]["ttype"]);
                    Assert.Equal("示範" + t, (string)listed["Model"][0]["tablecname"]);
                    // The "=" before the name, together with the category given as table_cat_desc
                    // in Define and ttype U, still yields the one row.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/Table/TableExtList?category=測試&ttype=U&keyword==" + t)["TotalRows"]);
                    Assert.Equal("測試", (string)api.Send(HttpMethod.Get, "api/Table/TableExtBy?schemaname=public&tablename=" + t)["Model"]["category"]);

                    // Column details come back in column_id order.
                    JArray columns = (JArray)api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtList?schemaname=public&tablename=" + t)["Model"];
                    Assert.Equal(new[] { "id", "name", "amount" }, columns.Select(c => (string)c["columnname"]));
                    // The database's own spelling, character varying(50) rather than varchar(50),
                    // shows these rows are read from the database catalogue and not from the
                    // definition.
                    Assert.Equal("character varying(50)", (string)columns[1]["data_type"]);
                    // Keyword "pk" narrows the list to the primary-key column only.
                    Assert.Equal("id", (string)api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtList?schemaname=public&tablename=" + t + "&keyword=pk")["Model"].Single()["columnname"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtBy?schemaname=public&tablename=" + t + "&columnname=id")["Model"]["is_pk"]);
                    // This script is rebuilt from the live table, so int appears as integer.
                    Assert.Contains("id integer NOT NULL", (string)api.Send(HttpMethod.Get, "api/Table/CreateTableExtSql?schemaname=public&tablename=" + t)["Model"]["create_sql"]);

                    // The ADD COLUMN statement is built from the query parameters alone. The
                    // Chinese comment is escaped because it is non-ASCII, and default_value ''
                    // reaches the SQL as written.
                    string add = (string)api.Send(HttpMethod.Get, "api/TableDetail/get_add_column_sql?schemaname=public&tablename=" + t
                        + "&columnname=memo&data_type=text&is_nullable=NO&default_value=''&columncname=" + Uri.EscapeDataString("備註") + "&memo=")["Model"];
                    Assert.Equal("ALTER TABLE public." + t + " ADD COLUMN memo text NOT NULL DEFAULT '';\nCOMMENT ON COLUMN public." + t + ".memo IS '備註';", add);
                    // Running the statement adds a fourth column, and the next list shows it
                    // without any change to the definition.
                    Api.Scalar(add);
                    Assert.Equal(4, ((JArray)api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtList?schemaname=public&tablename=" + t)["Model"]).Count);
                }
                finally
                {
                    // Cleanup runs whether or not an assertion above failed.
                    Remove(api, t);
                }
                // This check is reached only when the try block succeeded. After Remove, the
                // catalogue no longer lists the table.
                Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/Table/TableExtList?keyword=public." + t)["TotalRows"]);
            }
        }

        /// <summary>
        /// A default containing braces, here the empty-array literal '{}' for an int[] column, must
        /// reach CREATE TABLE unchanged.
        /// </summary>
        [Fact]
        public void ADefaultWithBracesIsCreatedAsWritten()
        {
            string t = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    // A bare definition with one column, without Define; these replies are not
                    // checked.
                    api.Send(HttpMethod.Post, "api/Table", new { schemaname = "public", tablename = t });
                    api.Send(HttpMethod.Post, "api/TableDetail/AddList", new object[] { new { schemaname = "public", tablename = t, columnname = "tags", column_id = 1, data_type = "int[]", is_nullable = "YES", default_value = "'{}'", is_pk = 0 } });
                    JObject executed = api.Send(HttpMethod.Get, "api/table/exec_create_table?schemaname=public&tablename=" + t);
                    Assert.False((bool)executed["DidError"], (string)executed["ErrorMessage"]);
                    // DEFAULT VALUES fills tags from its default, and casting the empty array to
                    // text yields "{}".
                    Assert.Equal("{}", Api.Scalar("INSERT INTO public." + t + " DEFAULT VALUES RETURNING tags::text"));
                }
                finally
                {
                    Remove(api, t);
                }
            }
        }

        /// <summary>
        /// Each generated statement is either run against a table holding one row or compared with
        /// its expected text.
        /// </summary>
        [Fact]
        public void TheGeneratedSqlRunsOnTheTable()
        {
            string t = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    Define(api, t);
                    api.Send(HttpMethod.Get, "api/table/exec_create_table?schemaname=public&tablename=" + t);
                    // Starting row: id 1, name 'a', amount 5.
                    Api.Scalar("INSERT INTO public." + t + " VALUES (1, 'a', 5)");
                    // sql appends the schema and table to a path, using "&" when the path already
                    // has a query string and "?" otherwise, and returns Model. For example,
                    // "gen_merge_sql?import_mode_key=042%7CM" gets
                    // "&schemaname=public&tablename=...".
                    Func<string, string> sql = path => (string)api.Send(HttpMethod.Get, "api/table/" + path + (path.Contains("?") ? "&" : "?") + "schemaname=public&tablename=" + t)["Model"];

                    // temp table + merge: the temp rows update id 1 and add id 2
                    string merge = sql("gen_create_temp_table_sql") + "\nINSERT INTO tmp_" + t + " VALUES (1, 'b', 6), (2, 'c', 7);\n" + sql("gen_merge_sql?import_mode_key=042%7CM");
                    // After the merge, id 1 holds 'b' and id 2 is new, so the table has 2 rows.
                    Api.Scalar(merge);
                    Assert.Equal("b", Api.Scalar("SELECT name FROM public." + t + " WHERE id = 1"));
                    Assert.Equal(2L, Api.Scalar("SELECT count(*) FROM public." + t));
                    // Mode suffix D gives a script that empties the table before inserting, and
                    // mode A gives one without ON CONFLICT.
                    Assert.StartsWith("DELETE FROM public." + t + ";\nINSERT INTO", sql("gen_merge_sql?import_mode_key=042%7CD"));
                    Assert.DoesNotContain("ON CONFLICT", sql("gen_merge_sql?import_mode_key=042%7CA"));
                    // The file variant fills the temp table from CSV with a header row via COPY
                    // FROM STDIN.
                    Assert.Contains("COPY tmp_" + t + " (id, name, amount) FROM STDIN WITH (FORMAT csv, HEADER true);", sql("gen_file_merge_sql"));

                    // the generated INSERT / UPDATE statements of the rows, run back
                    string insert = (string)Api.Scalar(sql("gen_insert_value_sql").TrimEnd(';') + " ORDER BY 1 LIMIT 1");
                    // gen_insert_value_sql is itself a query yielding one statement per row; ORDER
                    // BY 1 LIMIT 1 picks the id 1 row. Every value is quoted, and numeric(10,2)
                    // renders 6 as '6.00'.
                    Assert.Equal("INSERT INTO public." + t + " (id, name, amount) VALUES ('1', 'b', '6.00');", insert);
                    // The same pattern for UPDATE: the key column goes to WHERE and the other
                    // columns go to SET.
                    string update = (string)Api.Scalar(sql("gen_update_value_sql").TrimEnd(';') + " ORDER BY 1 LIMIT 1");
                    Assert.Equal("UPDATE public." + t + " SET name = 'b', amount = '6.00' WHERE id = '1';", update);
                    // Running the UPDATE back changes nothing but proves it is valid SQL.
                    Api.Scalar(update);

                    // lang_flag=c aliases each column with its columncname, and table_alias sets
                    // "tb".
                    Assert.Equal("SELECT tb.id AS \"編號\",\n       tb.name AS \"名稱\",\n       tb.amount AS \"金額\"\nFROM public." + t + " tb;", sql("gen_select_sql?lang_flag=c&table_alias=tb"));
                    // Without options, the SELECT wrapped as a subquery counts both rows.
                    Assert.Equal(2L, Api.Scalar("SELECT count(*) FROM (" + sql("gen_select_sql").TrimEnd(';') + ") s"));
                    // field_terminator %7C becomes DELIMITER '|', and where_condition "id > 1" is
                    // placed in parentheses.
                    Assert.Equal("COPY (SELECT tb.id, tb.name, tb.amount FROM public." + t + " tb WHERE (id > 1)) TO STDOUT WITH (FORMAT csv, HEADER true, DELIMITER '|');",
                        sql("gen_hs_export_to_file_sql?field_terminator=%7C&where_condition=id%20%3E%201"));

                    // The table comment is cleared here so that update_cht has something to
                    // restore from tablecname.
                    Api.Scalar("COMMENT ON TABLE public." + t + " IS NULL");
                    Assert.False((bool)api.Send(HttpMethod.Get, "api/table/update_cht?schemaname=public&tablename=" + t)["DidError"]);
                    Assert.Equal("示範" + t, Api.Scalar("SELECT obj_description('public." + t + "'::regclass, 'pg_class')"));
                }
                finally
                {
                    Remove(api, t);
                }
            }
        }

        /// <summary>
        /// Copying a definition, scripting it back as INSERT and UPDATE statements, and deleting
        /// its columns.
        /// </summary>
        [Fact]
        public void ADefinitionIsCopiedScriptedAndItsDetailDeleted()
        {
            string t = NewName(), copy = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    Define(api, t);
                    // Only the definition is copied; neither table is created in the database.
                    JObject copied = api.Send(HttpMethod.Get, "api/Table/copy?src_schemaname=public&src_tablename=" + t + "&to_schemaname=public&to_tablename=" + copy);
                    Assert.False((bool)copied["DidError"], (string)copied["ErrorMessage"]);
                    // The copy's tablecname is the new table name, not the source's Chinese name.
                    Assert.Equal(copy, (string)api.Send(HttpMethod.Get, "api/Table?schemaname=public&tablename=" + copy)["Model"]["tablecname"]);
                    // All 3 detail rows are copied.
                    Assert.Equal(3, (int)api.Send(HttpMethod.Get, "api/TableDetail?schemaname=public&tablename=" + copy)["TotalRows"]);
                    Assert.True((bool)api.Send(HttpMethod.Get, "api/Table/copy?src_schemaname=public&src_tablename=no_such&to_schemaname=public&to_tablename=x")["DidError"]);

                    // A three-column definition gives four INSERT lines, the first into
                    // tb_table_list.
                    string script = (string)api.Send(HttpMethod.Get, "api/TableDetail/get_table_insert_sql?schemaname=public&tablename=" + t)["Model"];
                    Assert.Equal(4, script.Split('\n').Count(l => l.StartsWith("INSERT INTO ")));
                    Assert.StartsWith("INSERT INTO tb_table_list", script);
                    Assert.Contains("UPDATE tb_table_detail SET", (string)api.Send(HttpMethod.Get, "api/TableDetail/get_table_update_sql?schemaname=public&tablename=" + t)["Model"]);
                    Assert.Contains("'示範" + t + "'", (string)api.Send(HttpMethod.Get, "api/table/get_insert_sql?schemaname=public&tablename=" + t)["Model"]);

                    // delete_detail removes the detail rows of the copy but keeps its table row.
                    JObject deleted = api.Send(HttpMethod.Delete, "api/table/delete_detail?schemaname=public&tablename=" + copy);
                    Assert.False((bool)deleted["DidError"], (string)deleted["ErrorMessage"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/TableDetail?schemaname=public&tablename=" + copy)["TotalRows"]);

                    // no detail left: nothing to generate, nothing to create
                    JObject empty = api.Send(HttpMethod.Get, "api/table/gen_create_table_sql?schemaname=public&tablename=" + copy);
                    // With no detail rows, generation fails with a fixed message, and
                    // exec_create_table fails as well.
                    Assert.True((bool)empty["DidError"]);
                    Assert.Equal("產生語法錯誤，請確認是否建立自訂資料表及明細資料", (string)empty["ErrorMessage"]);
                    Assert.True((bool)api.Send(HttpMethod.Get, "api/table/exec_create_table?schemaname=public&tablename=" + copy)["DidError"]);
                }
                finally
                {
                    // The copy was never created, so Remove on it only clears catalogue rows.
                    Remove(api, t);
                    Remove(api, copy);
                }
            }
        }

        /// <summary>
        /// Database errors and foreign keys as reported by the API.
        /// </summary>
        [Fact]
        public void CatalogueErrorsAndForeignKeysAreReported()
        {
            string t = NewName(), child = NewName();
            using (Api api = Api.Admin())
            {
                try
                {
                    // a bad data type: the database's own message comes back
                    Define(api, t);
                    // PATCH changes only the stored data_type, so exec_create_table then fails
                    // with the database message naming the type.
                    api.Send(new HttpMethod("PATCH"), "api/TableDetail?schemaname=public&tablename=" + t + "&columnname=amount", new { data_type = "nosuchtype" });
                    JObject failed = api.Send(HttpMethod.Get, "api/table/exec_create_table?schemaname=public&tablename=" + t);
                    Assert.True((bool)failed["DidError"]);
                    Assert.Contains("nosuchtype", (string)failed["ErrorMessage"]);

                    // Both tables are created directly with SQL: t with only an id key, and child
                    // with a foreign key to t.
                    Api.Scalar("CREATE TABLE public." + t + " (id int PRIMARY KEY); CREATE TABLE public." + child + " (cid int, pid int REFERENCES public." + t + " (id))");
                    // Foreign keys are looked up in both directions: from child to t, and from t
                    // to the tables referring to it.
                    JObject fk = api.Send(HttpMethod.Get, "api/Table/TableListFK?schemaname=public&tablename=" + child);
                    Assert.Equal(t, (string)fk["Model"].Single()["fk_tablename"]);
                    Assert.Equal(child, (string)api.Send(HttpMethod.Get, "api/Table/TableListFKed?fk_schemaname=public&fk_tablename=" + t)["Model"].Single()["tablename"]);
                    // The column pair is pid in child referring to id in t.
                    JObject columns = api.Send(HttpMethod.Get, "api/Table/TableDetailFK?schemaname=public&tablename=" + child + "&fk_schemaname=public&fk_tablename=" + t);
                    Assert.Equal("pid", (string)columns["Model"].Single()["columnname"]);
                    Assert.Equal("id", (string)columns["Model"].Single()["fk_columnname"]);

                    // child has no primary key, so no UPDATE can be keyed and the error names
                    // schema.table.
                    JObject noKey = api.Send(HttpMethod.Get, "api/table/gen_update_value_sql?schemaname=public&tablename=" + child);
                    Assert.True((bool)noKey["DidError"]);
                    Assert.Equal("public." + child + "無主鍵欄位", (string)noKey["ErrorMessage"]);
                    Assert.True((bool)api.Send(HttpMethod.Get, "api/table/gen_select_sql?schemaname=public&tablename=no_such_table")["DidError"]);
                }
                finally
                {
                    // child goes first because its foreign key to t would otherwise block dropping
                    // t.
                    Api.Scalar("DROP TABLE IF EXISTS public." + child);
                    Remove(api, t);
                }
            }
        }

        /// <summary>
        /// A user holding no table permission gets the same refusal from three endpoints.
        /// </summary>
        [Fact]
        public void AUserWithoutTablePermissionIsRefused()
        {
            // The user name is "T" plus 8 uppercase hex digits of a new GUID.
            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            // The user row is inserted directly with password 'p' and no permissions.
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p')", userName);
            try
            {
                using (Api user = new Api())
                {
                    user.Login(userName, "p");
                    foreach (string path in new[] { "api/Table/TableExtList", "api/table/exec_create_table?schemaname=public&tablename=x", "api/TableDetail/TableDetailExtList" })
                    {
                        // Only ErrorMessage is compared, so these calls need no valid table; the
                        // path with tablename=x is refused all the same.
                        Assert.Equal("無權限執行", (string)user.Send(HttpMethod.Get, path)["ErrorMessage"]);
                    }
                }
            }
            finally
            {
                // The user row is deleted even when a check fails.
                Api.Scalar("DELETE FROM tb_user WHERE \"userName\" = @p0", userName);
            }
        }
    }
}
