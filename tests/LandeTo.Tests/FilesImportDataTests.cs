/*
 * Tests three import data rule routes (expression, lookup, and search and replace) whose rows are
 * named by schema, table and column in the query string, and for two of them also by a source or
 * search value. Each test adds rows, lists and filters them, replaces then patches one, reads its
 * insert and update scripts, deletes it and confirms it is gone. Table names built from NewSeq
 * keep each run's rows apart. A direct SQL delete in finally clears any rows the test left.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class FilesImportDataTests
    {
        [Fact]
        public void AnExpressionIsMadeReadChangedScriptedAndDeleted()
        {
            // The leading "t" plus the number give a table name no other run uses. keys is the
            // query string that names the single row.
            string table = "t" + FilesImportTests.NewSeq();
            string keys = "schemaname=public&tablename=" + table + "&columnname=amt";
            using (Api api = Api.Admin())
            {
                try
                {
                    // The add message joins schema, table and column with dots.
                    JObject inserted = api.Send(HttpMethod.Post, "api/FileImportDataExpression", new { schemaname = "public", tablename = table, columnname = "amt", expression = "amt * 100" });
                    Assert.Equal("新增public." + table + ".amt成功", (string)inserted["Message"]);
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportDataExpression?schemaname=public&tablename=" + table)["TotalRows"]);
                    // A column filter that matches nothing gives a total of 0, even with paging
                    // given.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportDataExpression?tablename=" + table + "&columnname=zzz&pageSize=5")["TotalRows"]);

                    // The PUT result is not checked. The PATCH that follows sets the value the
                    // later asserts look for.
                    api.Send(HttpMethod.Put, "api/FileImportDataExpression?" + keys, new { expression = "amt * 10" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportDataExpression?" + keys, new { expression = "amt * 1" });
                    Assert.Equal("amt * 1", (string)patched["Model"]["expression"]);
                    // The insert script holds the patched expression as a quoted literal.
                    Assert.Contains("'amt * 1'", (string)api.Send(HttpMethod.Get, "api/FileImportDataExpression/get_insert_sql?" + keys)["Model"]);
                    Assert.StartsWith("UPDATE tb_data_expression SET", (string)api.Send(HttpMethod.Get, "api/FileImportDataExpression/get_update_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportDataExpression?" + keys)["DidError"]);
                    // After the delete, reading by the same keys yields a null Model.
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/FileImportDataExpression?" + keys)["Model"].Type);
                }
                finally
                {
                    // Clears every row for this table, whatever an earlier step left.
                    Api.Scalar("DELETE FROM tb_data_expression WHERE tablename = @p0", table);
                }
            }
        }

        [Fact]
        public void ALookupIsMadeReadChangedScriptedAndDeleted()
        {
            string table = "t" + FilesImportTests.NewSeq();
            // lookup_src is part of the key, so these keys reach the "N" row and leave the "S" row
            // alone.
            string keys = "schemaname=public&tablename=" + table + "&columnname=region&lookup_src=N";
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/FileImportDataLookup", new { schemaname = "public", tablename = table, columnname = "region", lookup_src = "N", lookup_result = "North" });
                    api.Send(HttpMethod.Post, "api/FileImportDataLookup", new { schemaname = "public", tablename = table, columnname = "region", lookup_src = "S", lookup_result = "South" });
                    // The keyword "Sou" finds the "South" result only, out of the two rows in this
                    // column.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportDataLookup?schemaname=public&tablename=" + table + "&columnname=region&keyword=Sou")["TotalRows"]);

                    api.Send(HttpMethod.Put, "api/FileImportDataLookup?" + keys, new { lookup_result = "Nord" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportDataLookup?" + keys, new { lookup_result = "Norte" });
                    Assert.Equal("Norte", (string)patched["Model"]["lookup_result"]);
                    Assert.Contains("'Norte'", (string)api.Send(HttpMethod.Get, "api/FileImportDataLookup/get_insert_sql?" + keys)["Model"]);
                    // The update script's WHERE ends on lookup_src, the last part of the key.
                    Assert.EndsWith("\"lookup_src\" = 'N';", (string)api.Send(HttpMethod.Get, "api/FileImportDataLookup/get_update_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportDataLookup?" + keys)["DidError"]);
                    // Once deleted, asking for the row's update script reports not-found through
                    // ErrorMessage.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/FileImportDataLookup/get_update_sql?" + keys)["ErrorMessage"]);
                }
                finally
                {
                    // The "S" row is never deleted through the API, so only this cleanup removes
                    // it.
                    Api.Scalar("DELETE FROM tb_data_lookup WHERE tablename = @p0", table);
                }
            }
        }

        [Fact]
        public void ASearchAndReplaceIsMadeReadChangedScriptedAndDeleted()
        {
            string table = "t" + FilesImportTests.NewSeq();
            // The search value is part of the key and contains non-ASCII text, so it is escaped
            // for the URL.
            string keys = "schemaname=public&tablename=" + table + "&columnname=name&search_value=" + System.Uri.EscapeDataString("股份有限公司");
            using (Api api = Api.Admin())
            {
                try
                {
                    api.Send(HttpMethod.Post, "api/FileImportDataSearchReplace", new { schemaname = "public", tablename = table, columnname = "name", search_value = "股份有限公司", replace_value = "(股)" });
                    // The column filter "nam" finds the row in column "name", and the escaped
                    // replace value, used as keyword, finds it too.
                    Assert.Equal(1, (int)api.Send(HttpMethod.Get, "api/FileImportDataSearchReplace?schemaname=public&tablename=" + table + "&columnname=nam&keyword=" + System.Uri.EscapeDataString("(股)"))["TotalRows"]);
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/FileImportDataSearchReplace?schemaname=public&tablename=" + table + "&columnname=name&keyword=zzz")["TotalRows"]);

                    api.Send(HttpMethod.Put, "api/FileImportDataSearchReplace?" + keys, new { replace_value = "公司" });
                    JObject patched = api.Send(new HttpMethod("PATCH"), "api/FileImportDataSearchReplace?" + keys, new { replace_value = "Co." });
                    Assert.Equal("Co.", (string)patched["Model"]["replace_value"]);
                    Assert.Contains("'Co.'", (string)api.Send(HttpMethod.Get, "api/FileImportDataSearchReplace/get_insert_sql?" + keys)["Model"]);
                    Assert.StartsWith("UPDATE tb_data_search_replace SET", (string)api.Send(HttpMethod.Get, "api/FileImportDataSearchReplace/get_update_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/FileImportDataSearchReplace?" + keys)["DidError"]);
                    // A second delete of the same keys is answered with the not-found Message.
                    Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/FileImportDataSearchReplace?" + keys)["Message"]);
                }
                finally
                {
                    Api.Scalar("DELETE FROM tb_data_search_replace WHERE tablename = @p0", table);
                }
            }
        }
    }
}
