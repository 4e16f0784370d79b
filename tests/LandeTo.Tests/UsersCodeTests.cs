/*
 * Checks codes, code extensions, glossary terms and code checks through their API endpoints. Each
 * test seeds rows, checks listing, copying, numbering, changes and generated SQL, and removes its
 * rows in a finally block. Names come from Users.Name. A code's key is its type and number joined
 * by "|", which Key escapes for use in a URL path.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class UsersCodeTests
    {
        /// <summary>
        /// For example, Key("X", "A") gives "X%7CA", since "|" must be escaped in a path segment.
        /// </summary>
        private static string Key(string code_type, string code_no)
        {
            return Uri.EscapeDataString(code_type + "|" + code_no);
        }

        [Fact]
        public void ACodeTypeIsMadeCopiedAndGivesItsNextNumberAndDisplayOrder()
        {
            string from = Users.Name("ct"), to = Users.Name("ct"), main = Users.Name("mt");
            using (Api api = Api.Admin())
            {
                // Two codes under from, A01 with order 1 and A09 with order 4, and one code under
                // main whose number is to.
                api.Ok(HttpMethod.Post, "api/Code/add_list", new[] {
                    new { code_key = from + "|A01", code_type = from, code_no = "A01", code_desc = "甲", display_order_no = 1 },
                    new { code_key = from + "|A09", code_type = from, code_no = "A09", code_desc = "乙", display_order_no = 4 },
                    new { code_key = main + "|" + to, code_type = main, code_no = to, code_desc = "子類別", display_order_no = 1 } });
                try
                {
                    // The copy rebuilds each key under the new type, for example to|A01.
                    JObject copied = api.Ok(HttpMethod.Post, "api/Code/copy/" + from, new { code_key = to, code_type = to });
                    Assert.Equal("複製" + from + "到" + to + "成功", (string)copied["Message"]);
                    JObject listed = api.Ok(HttpMethod.Get, "api/Code?code_type=" + to);
                    Assert.Equal(new[] { to + "|A01", to + "|A09" }, listed["Model"].Select(c => (string)c["code_key"]));
                    Assert.Equal("乙", (string)listed["Model"][1]["code_desc"]);
                    // The count of 2 matches the two codes of to, the type recorded as a code
                    // under main.
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, "api/Code?main_code_type=" + main)["TotalRows"]);
                    // Comma lists combine: 2 types times 2 numbers gives 4 rows.
                    Assert.Equal(4, (int)api.Ok(HttpMethod.Get, "api/Code?code_type=" + from + "," + to + "&code_no=A01,A09")["TotalRows"]);
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/Code?code_type=" + to + "&keyword==乙")["TotalRows"]);

                    // The next number after the highest with that prefix: A09 gives A10, and
                    // prefix B with no codes gives B01.
                    Assert.Equal("A10", (string)api.Ok(HttpMethod.Get, "api/Code/get_max_code_no/" + Key(to, "A"))["Model"]);
                    Assert.Equal("B01", (string)api.Ok(HttpMethod.Get, "api/Code/get_max_code_no/" + Key(to, "B"))["Model"]);
                    // Highest display order plus one, so 4 gives 5; a type with no codes gives 1.
                    Assert.Equal(5, (int)api.Ok(HttpMethod.Get, "api/Code/get_max_display_order_no/" + Key(to, ""))["Model"]);
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/Code/get_max_display_order_no/" + Key(Users.Name("none"), ""))["Model"]);

                    api.Ok(Users.Patch, "api/Code/" + Key(to, "A01"), new { code_desc = "改" });
                    Assert.Contains("'改'", (string)api.Ok(HttpMethod.Get, "api/Code/get_insert_sql/" + Key(to, "A01"))["Model"]);

                    // Copying from a type with no codes reports an error instead of copying
                    // nothing.
                    JObject nothing = api.Send(HttpMethod.Post, "api/Code/copy/" + Users.Name("none"), new { code_key = to, code_type = to });
                    Assert.True((bool)nothing["DidError"]);
                    Assert.Equal("查無資料", (string)nothing["ErrorMessage"]);
                }
                finally
                {
                    // All three types are deleted directly, including the copies.
                    Api.Scalar("DELETE FROM tb_code WHERE code_type IN (@p0, @p1, @p2)", from, to, main);
                }
            }
        }

        [Fact]
        public void CodeExtensionsAndGlossaryTermsAreMadeChangedScriptedAndDeleted()
        {
            // The key contains "|", so it is escaped wherever it goes into a path.
            string key = Users.Name("ext|"), term = Users.Name("term");
            using (Api api = Api.Admin())
            {
                api.Ok(HttpMethod.Post, "api/CodeExt", new { code_key = key, code_value = "值" + key });
                api.Ok(HttpMethod.Post, "api/Glossary", new { eng_name = term, cht_name = "詞" + term });
                try
                {
                    // Keyword matches code_value.
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/CodeExt?keyword=值" + key)["TotalRows"]);
                    api.Ok(HttpMethod.Put, "api/CodeExt/" + Uri.EscapeDataString(key), new { code_key = key, code_value = "新值" });
                    Assert.Equal("新值", (string)api.Ok(HttpMethod.Get, "api/CodeExt?code_key=" + Uri.EscapeDataString(key))["Model"].Single()["code_value"]);
                    Assert.Contains("'新值'", (string)api.Ok(HttpMethod.Get, "api/CodeExt/get_update_sql/" + Uri.EscapeDataString(key))["Model"]);

                    // Keyword matches cht_name and returns eng_name.
                    Assert.Equal(term, (string)api.Ok(HttpMethod.Get, "api/Glossary?keyword=詞" + term)["Model"].Single()["eng_name"]);
                    api.Ok(Users.Patch, "api/Glossary/" + term, new { cht_name = "改" + term });
                    Assert.Equal("改" + term, (string)api.Ok(HttpMethod.Get, "api/Glossary/" + term)["Model"]["cht_name"]);
                    Assert.Contains("'改" + term + "'", (string)api.Ok(HttpMethod.Get, "api/Glossary/get_insert_sql/" + term)["Model"]);
                }
                finally
                {
                    api.Ok(HttpMethod.Delete, "api/CodeExt/" + Uri.EscapeDataString(key));
                    api.Ok(HttpMethod.Delete, "api/Glossary/" + term);
                }
                // A missing term comes back with a null Model and no error, but its insert script
                // does report an error.
                Assert.Equal(JTokenType.Null, api.Ok(HttpMethod.Get, "api/Glossary/" + term)["Model"].Type);
                JObject script = api.Send(HttpMethod.Get, "api/Glossary/get_insert_sql/" + term);
                Assert.True((bool)script["DidError"]);
            }
        }

        /// <summary>
        /// A code check ties table columns to a code type, seen both as a count of columns per type
        /// and as the type's list of codes.
        /// </summary>
        [Fact]
        public void ACodeCheckListsItsTypeAndTheTypesCodes()
        {
            string type = Users.Name("chk"), table = Users.Name("t");
            using (Api api = Api.Admin())
            {
                api.Ok(HttpMethod.Post, "api/Code", new { code_key = type + "|Y", code_type = type, code_no = "Y", code_desc = "是" });
                // Two columns, c1 and c2, are both checked against the new type.
                api.Ok(HttpMethod.Post, "api/CodeCheck", new { schemaname = "public", tablename = table, columnname = "c1", check_type = type });
                api.Ok(HttpMethod.Post, "api/CodeCheck", new { schemaname = "public", tablename = table, columnname = "c2", check_type = type });
                try
                {
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, "api/CodeCheck?schemaname=public&tablename=" + table)["TotalRows"]);
                    Assert.Equal("c2", (string)api.Ok(HttpMethod.Get, "api/CodeCheck?tablename=" + table + "&keyword=c2")["Model"].Single()["columnname"]);
                    // column_count is the number of columns checked against the type, here 2.
                    Assert.Equal(2, (int)api.Ok(HttpMethod.Get, "api/CodeCheck/ViewCodeTypeCheck?keyword=" + type)["Model"].Single()["column_count"]);
                    Assert.Equal("是", (string)api.Ok(HttpMethod.Get, "api/CodeCheck/ViewCodeCheck?check_type=" + type)["Model"].Single()["code_desc"]);
                    // Keyword 否 matches none of the type's codes.
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/CodeCheck/ViewCodeCheck?check_type=" + type + "&keyword=否")["TotalRows"]);

                    // Moving c2 to another type drops the count for the first type to 1.
                    api.Ok(HttpMethod.Put, "api/CodeCheck?schemaname=public&tablename=" + table + "&columnname=c2", new { check_type = "other" });
                    Assert.Equal("other", (string)api.Ok(HttpMethod.Get, "api/CodeCheck?schemaname=public&tablename=" + table + "&columnname=c2")["Model"]["check_type"]);
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/CodeCheck/ViewCodeTypeCheck?keyword=" + type)["Model"].Single()["column_count"]);
                    Assert.StartsWith("INSERT INTO tb_code_check (", (string)api.Ok(HttpMethod.Get, "api/Codecheck/get_insert_sql?schemaname=public&tablename=" + table + "&columnname=c1")["Model"]);
                }
                finally
                {
                    api.Ok(HttpMethod.Delete, "api/CodeCheck?schemaname=public&tablename=" + table + "&columnname=c1");
                    api.Ok(HttpMethod.Delete, "api/CodeCheck?schemaname=public&tablename=" + table + "&columnname=c2");
                    api.Ok(HttpMethod.Delete, "api/Code/" + Uri.EscapeDataString(type + "|Y"));
                }
                // Once its checks are deleted, the type is no longer listed.
                Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/CodeCheck/ViewCodeTypeCheck?keyword=" + type)["TotalRows"]);
            }
        }
    }
}
