/*
 * Tests api/TableDetail, which stores column definitions for a schema and table in rows keyed by
 * schemaname, tablename and columnname. The first test builds definitions, moves a column by
 * column_id and col_index, adds the standard columns, filters them and scripts an insert. The
 * second generates ALTER statements, runs them on a real table and reads the column back from the
 * database. The third checks the "not found" replies for a table with no definitions.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// api/TableDetail: column definitions, their order, the standard columns, and the change / drop column SQL.
    /// </summary>
    public class TablesTableDetailTests
    {
        [Fact]
        public void ColumnsAreInsertedAtAPositionAndTheStandardColumnsAppended()
        {
            string t = "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Every call below addresses the same set of column definitions through this
            // query-string key.
            string key = "schemaname=public&tablename=" + t;
            using (Api api = Api.Admin())
            {
                try
                {
                    // a takes column_id 1 and col_index 1 and is the only primary-key column. b
                    // takes 2 and 2.
                    api.Send(HttpMethod.Post, "api/TableDetail", new { schemaname = "public", tablename = t, columnname = "a", column_id = 1, col_index = 1, data_type = "int", is_pk = 1 });
                    JObject inserted = api.Send(HttpMethod.Post, "api/TableDetail", new { schemaname = "public", tablename = t, columnname = "b", column_id = 2, col_index = 2, data_type = "int" });
                    Assert.False((bool)inserted["DidError"], (string)inserted["ErrorMessage"]);
                    Assert.Equal("ADMIN", (string)inserted["Model"]["creator"]);

                    // c goes to position 1: a and b move down
                    api.Send(HttpMethod.Post, "api/TableDetail", new { schemaname = "public", tablename = t, columnname = "c", column_id = 9, col_index = 9, data_type = "text" });
                    // Moving c to column_id 1 shifts each column at or after that position down by
                    // one. Ordered by column_id, the list becomes c, a, b.
                    JObject moved = api.Send(HttpMethod.Put, "api/TableDetail/IncColumnID?" + key + "&columnname=c", new { column_id = 1, col_index = 9, data_type = "text", is_pk = 0 });
                    Assert.False((bool)moved["DidError"], (string)moved["ErrorMessage"]);
                    Func<JArray> columns = () => (JArray)api.Send(HttpMethod.Get, "api/TableDetail?" + key)["Model"];
                    Assert.Equal(new[] { "c", "a", "b" }, columns().Select(c => (string)c["columnname"]));
                    // Moving c to col_index 2 shifts b, which held 2, to 3. a stays at 1, so in
                    // column_id order the indexes read 2, 1, 3.
                    api.Send(HttpMethod.Put, "api/TableDetail/IncColIndex?" + key + "&columnname=c", new { column_id = 1, col_index = 2, data_type = "text", is_pk = 0 });
                    Assert.Equal(new[] { 2, 1, 3 }, columns().Select(c => (int)c["col_index"]));

                    // the standard columns of code type 057 come last, once, in code order
                    api.Send(HttpMethod.Get, "api/TableDetail/InsertColumn?" + key);
                    // The second call must add nothing. The standard columns appear once, after
                    // the highest column_id of 3, as 4 and 5.
                    api.Send(HttpMethod.Get, "api/TableDetail/InsertColumn?" + key);
                    JArray all = columns();
                    Assert.Equal(new[] { "c", "a", "b", "create_time", "creator" }, all.Select(c => (string)c["columnname"]));
                    Assert.Equal(new[] { 4, 5 }, all.Skip(3).Select(c => (int)c["column_id"]));
                    Assert.Equal("timestamp", (string)all[3]["data_type"]);
                    Assert.Equal("建立時間", (string)all[3]["columncname"]);

                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/TableDetail?" + key + "&keyword=pk")["TotalRows"]);
                    // A keyword of "=creator" matches one column, while the plain fragment "creat"
                    // below matches both create_time and creator.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/TableDetail?" + key + "&keyword==creator")["TotalRows"]);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/TableDetail?" + key + "&keyword=creat")["TotalRows"]);
                    // Filtering by columnname returns one object, not a list.
                    Assert.Equal("creator", (string)api.Send(HttpMethod.Get, "api/TableDetail?" + key + "&columnname=creator")["Model"]["columnname"]);
                    // The generated insert script names the table and column as quoted literals,
                    // side by side.
                    Assert.Contains("'" + t + "', 'creator'", (string)api.Send(HttpMethod.Get, "api/TableDetail/get_insert_sql?" + key + "&columnname=creator")["Model"]);
                }
                finally
                {
                    // Cleanup removes the definitions through the table endpoint, not by SQL.
                    api.Send(HttpMethod.Delete, "api/table/delete_detail?" + key);
                }
            }
        }

        [Fact]
        public void TheChangeAndDropColumnSqlRunOnATable()
        {
            string t = "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The column name is part of the key, so each SQL generator below targets column v.
            string key = "schemaname=public&tablename=" + t + "&columnname=v";
            using (Api api = Api.Admin())
            {
                try
                {
                    Api.Scalar("CREATE TABLE public." + t + " (id int, v varchar(10))");
                    string change = (string)api.Send(HttpMethod.Get, "api/TableDetail/get_change_column_sql?" + key + "&data_type=varchar(20)&is_nullable=N&default_value='x'")["Model"];
                    // One ALTER TABLE statement combines the type change, the not-null change and
                    // the default, separated by commas.
                    Assert.Equal("ALTER TABLE public." + t + " ALTER COLUMN v TYPE varchar(20), ALTER COLUMN v SET NOT NULL, ALTER COLUMN v SET DEFAULT 'x';", change);
                    Api.Scalar(change);
                    JObject column = api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtBy?" + key);
                    // TableDetailExtBy reads the live column rather than the stored definition, so
                    // it shows the result of running the generated statement. The default comes
                    // back in PostgreSQL's cast form.
                    Assert.Equal("NO", (string)column["Model"]["is_nullable"]);
                    Assert.Equal("'x'::character varying", (string)column["Model"]["default_value"]);
                    // When is_nullable is YES and the default is empty, the generated statement
                    // ends by dropping both the not-null constraint and the default.
                    Assert.EndsWith("DROP NOT NULL, ALTER COLUMN v DROP DEFAULT;", (string)api.Send(HttpMethod.Get, "api/TableDetail/get_change_column_sql?" + key + "&data_type=text&is_nullable=YES&default_value=")["Model"]);

                    string drop = (string)api.Send(HttpMethod.Get, "api/TableDetail/get_drop_column_sql?" + key)["Model"];
                    Assert.Equal("ALTER TABLE public." + t + " DROP COLUMN v;", drop);
                    Api.Scalar(drop);
                    // Once the column is dropped, the same lookup returns a null Model instead of
                    // an error.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/TableDetail/TableDetailExtBy?" + key)["Model"].Type);
                }
                finally
                {
                    Api.Scalar("DROP TABLE IF EXISTS public." + t);
                }
            }
        }

        [Fact]
        public void MissingColumnsAreReported()
        {
            using (Api api = Api.Admin())
            {
                string key = "schemaname=public&tablename=no_such_table&columnname=x";
                // An update, a PATCH and both script generators must each report the same "no
                // data" reply for a key that matches no definition.
                JObject updated = api.Send(HttpMethod.Put, "api/TableDetail?" + key, new { data_type = "int" });
                Assert.True((bool)updated["DidError"]);
                Assert.Equal("查無資料", (string)updated["ErrorMessage"]);
                Assert.True((bool)api.Send(new HttpMethod("PATCH"), "api/TableDetail?" + key, new { data_type = "int" })["DidError"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/TableDetail/get_update_sql?" + key)["ErrorMessage"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/TableDetail/get_table_insert_sql?schemaname=public&tablename=no_such_table")["ErrorMessage"]);
            }
        }
    }
}
