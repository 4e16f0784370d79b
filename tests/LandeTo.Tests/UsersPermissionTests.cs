/*
 * Checks that a role's permissions decide what its users may call, that deleting a role drops its
 * links, and that a permission can be created, found, changed, scripted, granted and deleted. The
 * first test uses two clients: `admin` makes each change, and `api`, logged in once as the test
 * user, observes the effect on its next call without logging in again. Cleanup runs in finally
 * blocks, and the asserting Ok helper fails the test on any error answer.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class UsersPermissionTests
    {
        [Fact]
        public void APermissionGrantedOrTakenAwayChangesWhatTheRolesUserMayCall()
        {
            string user = Users.Name("tu"), role = Users.Name("TR");
            using (Api admin = Api.Admin())
            using (Api api = new Api())
            {
                admin.Ok(HttpMethod.Post, "api/Role?id=" + role);
                admin.Ok(HttpMethod.Post, "api/User", new { userName = user, password = "pw" });
                admin.Ok(HttpMethod.Post, "api/UserRole", new { userName = user, roleName = role });
                try
                {
                    api.Login(user, "pw");
                    // With no granted permissions, the role's user gets the no-permission message.
                    Assert.Equal("無權限執行", (string)api.Send(HttpMethod.Get, "api/Code")["ErrorMessage"]);

                    admin.Ok(HttpMethod.Post, "api/RolePermission/AddList", new[] { new { RoleName = role, permission_no = "Code" } });
                    // The Code permission opens reading codes, but the next two calls show that it
                    // does not extend to the user listing or to adding codes.
                    Assert.False((bool)api.Send(HttpMethod.Get, "api/Code?code_type=program_type")["DidError"]);
                    Assert.Equal("無權限執行", (string)api.Send(HttpMethod.Get, "api/User")["ErrorMessage"]);
                    Assert.Equal("無權限執行", (string)api.Send(HttpMethod.Post, "api/Code/add_list", new object[0])["ErrorMessage"]);

                    JObject held = admin.Ok(HttpMethod.Get, "api/RolePermission?RoleName=" + role);
                    // Role permission rows embed the permission, whose function description for
                    // Code is Auth.CanCode.
                    Assert.Equal("Auth.CanCode", (string)held["Model"].Single()["permissionViewModel"]["permission_func_desc"]);
                    // The role listing filtered by permission returns bare role-name strings, so
                    // each item is cast directly.
                    Assert.Contains(role, admin.Ok(HttpMethod.Get, "api/Role?permission_no=Code")["Model"].Select(r => (string)r));

                    admin.Ok(HttpMethod.Delete, "api/RolePermission?RoleName=" + role + "&permission_no=Code");
                    // Revoking takes effect for the already logged-in client on its next call.
                    Assert.Equal("無權限執行", (string)api.Send(HttpMethod.Get, "api/Code")["ErrorMessage"]);
                }
                finally
                {
                    admin.Ok(HttpMethod.Delete, "api/Role?id=" + role);
                    admin.Ok(HttpMethod.Delete, "api/User/" + user);
                }
            }
        }

        [Fact]
        public void DeletingARoleTakesAwayItsUsersAndPermissions()
        {
            string user = Users.Name("tu"), role = Users.Name("TR");
            using (Api admin = Api.Admin())
            {
                admin.Ok(HttpMethod.Post, "api/Role?id=" + role);
                // The user name was never created through api/User, yet the role link is accepted,
                // as Ok asserts.
                admin.Ok(HttpMethod.Post, "api/UserRole", new { userName = user, roleName = role });
                admin.Ok(HttpMethod.Post, "api/RolePermission", new { RoleName = role, permission_no = "Sch" });
                // Reading one role returns its name as the whole Model.
                Assert.Equal(role, (string)admin.Ok(HttpMethod.Get, "api/Role/" + role)["Model"]);

                admin.Ok(HttpMethod.Delete, "api/Role?id=" + role);
                Assert.Equal(0, (int)admin.Ok(HttpMethod.Get, "api/UserRole?roleName=" + role)["TotalRows"]);
                Assert.Equal(0, (int)admin.Ok(HttpMethod.Get, "api/RolePermission?RoleName=" + role)["TotalRows"]);
                // A direct database count confirms the API result; count(*) comes back as a long,
                // hence 0L.
                Assert.Equal(0L, Api.Scalar("SELECT count(*) FROM tb_rolename_permission WHERE \"RoleName\" = @p0", role));
            }
        }

        [Fact]
        public void APermissionIsMadeFoundChangedScriptedAndDeleted()
        {
            string no = Users.Name("TP");
            using (Api api = Api.Admin())
            {
                // The function description follows the Auth.Can prefix pattern, and the keyword
                // search below matches on it.
                api.Ok(HttpMethod.Post, "api/Permission", new { permission_no = no, permission_desc = "測試權限", permission_func_desc = "Auth.Can" + no });
                try
                {
                    Assert.Equal(1, (int)api.Ok(HttpMethod.Get, "api/Permission?keyword=Auth.Can" + no)["TotalRows"]);
                    api.Ok(Users.Patch, "api/Permission/" + no, new { permission_desc = "改過" });
                    Assert.Equal("改過", (string)api.Ok(HttpMethod.Get, "api/Permission/" + no)["Model"]["permission_desc"]);

                    string insert = (string)api.Ok(HttpMethod.Get, "api/tb_permission/get_insert_sql/" + no)["Model"];
                    Assert.StartsWith("INSERT INTO tb_permission (", insert);
                    // The insert script reflects the value set by the preceding PATCH.
                    Assert.Contains("'改過'", insert);
                    // The update script ends with a WHERE on the double-quoted key column, with
                    // the key as a string literal.
                    Assert.EndsWith("WHERE \"permission_no\" = '" + no + "';", (string)api.Ok(HttpMethod.Get, "api/tb_permission/get_update_sql/" + no)["Model"]);

                    // Granting the permission to ADMIN lets the permission listing filtered by
                    // that role return it.
                    api.Ok(HttpMethod.Post, "api/RolePermission", new { RoleName = "ADMIN", permission_no = no });
                    Assert.Equal(no, (string)api.Ok(HttpMethod.Get, "api/Permission?RoleName=ADMIN&keyword=" + no)["Model"].Single()["permission_no"]);
                    string grant = (string)api.Ok(HttpMethod.Get, "api/tb_rolename_permission/get_insert_sql?RoleName=ADMIN&permission_no=" + no)["Model"];
                    Assert.Equal("INSERT INTO tb_rolename_permission (\"RoleName\", \"permission_no\") VALUES ('ADMIN', '" + no + "');", grant);
                    // The generated update script is executed directly against the database, so it
                    // must be valid SQL; the result is ignored.
                    Api.Scalar((string)api.Ok(HttpMethod.Get, "api/tb_rolename_permission/get_update_sql?RoleName=ADMIN&permission_no=" + no)["Model"]);
                    // A second grant of the same role and permission pair is answered with an
                    // error.
                    JObject twice = api.Send(HttpMethod.Post, "api/RolePermission", new { RoleName = "ADMIN", permission_no = no });
                    Assert.True((bool)twice["DidError"]);
                }
                finally
                {
                    // The grant is removed with raw SQL before the permission is deleted, because
                    // the grant refers to it.
                    Api.Scalar("DELETE FROM tb_rolename_permission WHERE permission_no = @p0", no);
                    api.Ok(HttpMethod.Delete, "api/Permission/" + no);
                }
                // Reading a deleted permission is not an error; Model is simply null.
                Assert.Equal(JTokenType.Null, api.Ok(HttpMethod.Get, "api/Permission/" + no)["Model"].Type);
            }
        }
    }
}
