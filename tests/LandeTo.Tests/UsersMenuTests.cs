/*
 * Exercises, through the web API as an administrator, how menus, program pages, programs and
 * permissions link together, and what a login answer carries about them. Each test creates
 * uniquely named rows, checks listings and generated SQL scripts, and removes its rows in a
 * finally block in dependency order: menu placements before pages, pages before menus and
 * programs, program permissions before programs. The first test also logs a second client in as a
 * new user whose role holds only one of two permissions. That user should then see only one of two
 * pages placed under the same menu.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class UsersMenuTests
    {
        [Fact]
        public void TheLoginCarriesTheMenuPagesWhoseProgramsTheUsersRolesMayRun()
        {
            // `other` and `hidden` reuse the prefixes of `program` and `page`, but the random
            // suffix from Name keeps each pair distinct.
            string user = Users.Name("tu"), role = Users.Name("TR"), menu = Users.Name("M"), program = Users.Name("P"), other = Users.Name("P"), page = Users.Name("page"), hidden = Users.Name("page");
            using (Api admin = Api.Admin())
            {
                admin.Ok(HttpMethod.Post, "api/Program", new { program_no = program, program_name = "排程程式" });
                admin.Ok(HttpMethod.Post, "api/Program", new { program_no = other, program_name = "連線程式" });
                // `program` needs Sch and `other` needs Conn; because the role is later granted
                // only Sch, `page` should reach the user's login and `hidden` should not.
                admin.Ok(HttpMethod.Post, "api/ProgramPermission/AddList", new[] { new { program_no = program, permission_no = "Sch" }, new { program_no = other, permission_no = "Conn" } });
                admin.Ok(HttpMethod.Post, "api/Menu", new { menu_no = menu, menu_desc = "測試選單" + menu });
                admin.Ok(HttpMethod.Post, "api/ProgramPage", new { page_name = page, page_desc = "排程頁", program_no = program });
                admin.Ok(HttpMethod.Post, "api/ProgramPage", new { page_name = hidden, page_desc = "連線頁", program_no = other });
                admin.Ok(HttpMethod.Post, "api/ProgramPageMenu/AddList", new[] { new { page_name = page, menu_no = menu }, new { page_name = hidden, menu_no = menu } });
                // The role is created from the `id` query value, with no request body.
                admin.Ok(HttpMethod.Post, "api/Role?id=" + role);
                admin.Ok(HttpMethod.Post, "api/User", new { userName = user, password = "pw" });
                admin.Ok(HttpMethod.Post, "api/UserRole", new { userName = user, roleName = role });
                // This single grant is what separates the two pages placed under the menu.
                admin.Ok(HttpMethod.Post, "api/RolePermission", new { RoleName = role, permission_no = "Sch" });
                try
                {
                    using (Api api = new Api())
                    {
                        JToken rows = api.Login(user, "pw")["Model"]["program_page_menuViewModel"];
                        // Single throws if the Conn-only page also appears under this menu, so
                        // this line also checks that `hidden` was filtered out.
                        JToken row = rows.Single(r => (string)r["menu_no"] == menu);
                        Assert.Equal(page, (string)row["page_name"]);
                        Assert.Equal("排程頁", (string)row["program_pageViewModel"]["page_desc"]);
                        Assert.Equal("測試選單" + menu, (string)row["menuViewModel"]["menu_desc"]);
                    }
                    // The administrator's login lists both placements under the menu, giving a
                    // count of 2.
                    JToken adminRows = admin.Login(Api.AdminName, Api.AdminPassword)["Model"]["program_page_menuViewModel"];
                    Assert.Equal(2, adminRows.Count(r => (string)r["menu_no"] == menu));
                }
                finally
                {
                    admin.Ok(HttpMethod.Delete, "api/Role?id=" + role);
                    admin.Ok(HttpMethod.Delete, "api/User/" + user);
                    foreach (string name in new[] { page, hidden })
                    {
                        // Each placement links a page to the menu, so it is deleted before the
                        // page and, after the loop, before the menu.
                        admin.Ok(HttpMethod.Delete, "api/ProgramPageMenu?page_name=" + name + "&menu_no=" + menu);
                        admin.Ok(HttpMethod.Delete, "api/ProgramPage/" + name);
                    }
                    admin.Ok(HttpMethod.Delete, "api/Menu/" + menu);
                    // Program permissions go before the programs they reference.
                    admin.Ok(HttpMethod.Delete, "api/ProgramPermission?program_no=" + program + "&permission_no=Sch");
                    admin.Ok(HttpMethod.Delete, "api/ProgramPermission?program_no=" + other + "&permission_no=Conn");
                    admin.Ok(HttpMethod.Delete, "api/Program/" + program);
                    admin.Ok(HttpMethod.Delete, "api/Program/" + other);
                }
            }
        }

        [Fact]
        public void MenusPagesAndPlacementsAreListedByEachOtherAndScripted()
        {
            // Builds one program with one page placed on one menu, then looks the chain up from
            // every side.
            string menu = Users.Name("M"), program = Users.Name("P"), page = Users.Name("page");
            using (Api api = Api.Admin())
            {
                // `program_desc` is set so that the keyword filter on the program listing further
                // down has text to match.
                api.Ok(HttpMethod.Post, "api/Program", new { program_no = program, program_name = "名" + program, program_desc = "程式說明" });
                api.Ok(HttpMethod.Post, "api/Menu", new { menu_no = menu, menu_desc = "選單" + menu });
                api.Ok(HttpMethod.Post, "api/ProgramPage", new { page_name = page, page_desc = "頁面" + page, program_no = program });
                api.Ok(HttpMethod.Post, "api/ProgramPageMenu", new { page_name = page, menu_no = menu });
                try
                {
                    // Menus listed by page and pages listed by menu each return exactly the one
                    // linked row, and the page row carries its program's view model.
                    Assert.Equal(menu, (string)api.Ok(HttpMethod.Get, "api/Menu?page_name=" + page)["Model"].Single()["menu_no"]);
                    JToken byMenu = api.Ok(HttpMethod.Get, "api/ProgramPage?menu_no=" + menu)["Model"].Single();
                    Assert.Equal("名" + program, (string)byMenu["ProgramViewModel"]["program_name"]);
                    // A keyword equal to the program's name finds the page, so the page search
                    // also matches its program's fields.
                    Assert.Equal(page, (string)api.Ok(HttpMethod.Get, "api/ProgramPage?keyword=名" + program)["Model"].Single()["page_name"]);
                    Assert.Equal(page, (string)api.Ok(HttpMethod.Get, "api/ProgramPageMenu?keyword=選單" + menu)["Model"].Single()["page_name"]);
                    // Page and keyword filters are combined, and the program still matches both.
                    Assert.Equal(program, (string)api.Ok(HttpMethod.Get, "api/Program?page_name=" + page + "&keyword=程式說明")["Model"].Single()["program_no"]);

                    api.Ok(Users.Patch, "api/Menu/" + menu, new { menu_desc = "改" + menu });
                    // After the PATCH, the generated update script carries the new description as
                    // a quoted literal.
                    Assert.Contains("'改" + menu + "'", (string)api.Ok(HttpMethod.Get, "api/tb_menu/get_update_sql/" + menu)["Model"]);
                    Assert.StartsWith("INSERT INTO tb_program_page (", (string)api.Ok(HttpMethod.Get, "api/ProgramPage/get_insert_sql?page_name=" + page)["Model"]);
                    Assert.StartsWith("INSERT INTO tb_program_page_menu (", (string)api.Ok(HttpMethod.Get, "api/ProgramPageMenu/get_insert_sql?page_name=" + page + "&menu_no=" + menu)["Model"]);
                }
                finally
                {
                    api.Ok(HttpMethod.Delete, "api/ProgramPageMenu?page_name=" + page + "&menu_no=" + menu);
                    api.Ok(HttpMethod.Delete, "api/ProgramPage/" + page);
                    api.Ok(HttpMethod.Delete, "api/Menu/" + menu);
                    api.Ok(HttpMethod.Delete, "api/Program/" + program);
                }
                // Runs only if the try block and the cleanup both succeed; with the placement
                // removed, the page has zero placement rows.
                Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/ProgramPageMenu?page_name=" + page)["TotalRows"]);
            }
        }
    }
}
