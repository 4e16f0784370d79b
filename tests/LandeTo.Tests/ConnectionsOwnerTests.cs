/*
 * Checks that a user whose role carries Owner sees and changes only the line connections and mail
 * entries they created, while the admin sees all of them. A fresh user is registered and given a
 * throwaway role by direct SQL. The admin and the user then each create one row in both tables,
 * and the test compares what each can list and change. The finally block removes every row the
 * test added, deleting the user last.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsOwnerTests
    {
        [Fact]
        public void OwnersSeeAndChangeOnlyTheirOwnLineConnectionsAndMails()
        {
            string id = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            string role = "R" + id;
            using (Api user = new Api())
            using (Api admin = Api.Admin())
            {
                user.Send(HttpMethod.Post, "api/UserRegister", new { userName = id, password = "p1" });
                try
                {
                    // unnest turns the array into one row per permission, so this single statement
                    // grants all five to the role.
                    Api.Scalar("INSERT INTO tb_rolename_permission (\"RoleName\", permission_no) SELECT @p0, unnest(ARRAY['Line', 'LineOwner', 'Email', 'EditEmail', 'Owner'])", role);
                    Api.Scalar("INSERT INTO tb_user_role (\"userName\", \"roleName\") VALUES (@p0, @p1)", id, role);

                    admin.Send(HttpMethod.Post, "api/ConnLine", new { remote_conn_id = id + "A", password = "a", encrypt_method_key = "046|1" });
                    user.Send(HttpMethod.Post, "api/ConnLine", new { remote_conn_id = id + "U", password = "u", encrypt_method_key = "046|1" });
                    admin.Send(HttpMethod.Post, "api/EmailUser", new { email_id = id + "A", subject = id });
                    user.Send(HttpMethod.Post, "api/EmailUser", new { email_id = id + "U", subject = id });

                    // Both rows start with the id, so the keyword matches both. The user is
                    // expected to get only the row ending in U, while the admin counts both.
                    Assert.Equal(id + "U", (string)user.Send(HttpMethod.Get, "api/ConnLine?keyword=" + id)["Model"].Single()["remote_conn_id"]);
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/ConnLine?keyword=" + id)["TotalRows"]);
                    Assert.Equal(id + "U", (string)user.Send(HttpMethod.Get, "api/EmailUser?keyword=" + id)["Model"].Single()["email_id"]);
                    Assert.Equal(2, (int)admin.Send(HttpMethod.Get, "api/EmailUser?keyword=" + id)["TotalRows"]);

                    // A change to the admin's row fails as if the row did not exist. The same
                    // change to the user's own row goes through.
                    JObject others = user.Send(HttpMethod.Put, "api/ConnLine/" + id + "A", new { user_name = "x", encrypt_method_key = "046|1" });
                    Assert.True((bool)others["DidError"]);
                    Assert.Equal("查無資料異常", (string)others["ErrorMessage"]);
                    Assert.False((bool)user.Send(HttpMethod.Put, "api/ConnLine/" + id + "U", new { user_name = "x", encrypt_method_key = "046|1" })["DidError"]);
                }
                finally
                {
                    // @p0 || 'A' builds both ids from the one parameter by PostgreSQL string
                    // concatenation.
                    Api.Scalar("DELETE FROM tb_conn WHERE remote_conn_id IN (@p0 || 'A', @p0 || 'U')", id);
                    Api.Scalar("DELETE FROM tb_email_user WHERE email_id IN (@p0 || 'A', @p0 || 'U')", id);
                    Api.Scalar("DELETE FROM tb_user_role WHERE \"userName\" = @p0", id);
                    Api.Scalar("DELETE FROM tb_rolename_permission WHERE \"RoleName\" = @p0", role);
                    admin.Send(HttpMethod.Delete, "api/UserRegister/" + id);
                }
            }
        }
    }
}
