/*
 * Holds the helpers shared by the users group's tests and tests for the user and role life cycle.
 * Name gives each test run its own row keys. Ok is an extension on Api that sends a request and
 * fails the test on any error answer, so every setup and cleanup step is checked. The two tests
 * cover creating, listing by role, changing and deleting a user, and what the API answers when
 * users or roles do not exist.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// Shared steps of the users group's tests.
    /// </summary>
    internal static class Users
    {
        /// <summary>
        /// PATCH request method used by the partial-update calls in several tests.
        /// </summary>
        public static readonly HttpMethod Patch = new HttpMethod("PATCH");

        public static string Name(string prefix)
        {
            // Appends the first 8 lowercase hex characters of a new GUID; for example, Name("tu")
            // might give "tu3f9a0c12".
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Takes the answer from Send and asserts that DidError is false, putting the path and the
        /// whole answer in the failure message; it returns the answer for further checks.
        /// </summary>
        public static JObject Ok(this Api api, HttpMethod method, string path, object body = null)
        {
            JObject answer = api.Send(method, path, body);
            Assert.False((bool)answer["DidError"], path + ": " + answer);
            return answer;
        }
    }

    public class UsersTests
    {
        [Fact]
        public void AUserIsMadeListedByRoleChangedAndDeleted()
        {
            string user = Users.Name("tu"), role = Users.Name("TR");
            using (Api api = Api.Admin())
            {
                api.Ok(HttpMethod.Post, "api/User", new { userName = user, password = "p1" });
                api.Ok(HttpMethod.Post, "api/Role?id=" + role);
                api.Ok(HttpMethod.Post, "api/UserRole/AddList", new[] { new { userName = user, roleName = role } });
                try
                {
                    JObject byRole = api.Ok(HttpMethod.Get, "api/User?roleName=" + role);
                    Assert.Equal(user, (string)byRole["Model"].Single()["userName"]);
                    // The user filter and the role filter are combined, so this user is not found
                    // under ADMIN.
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/User?userName=" + user + "&roleName=ADMIN")["TotalRows"]);
                    Assert.Equal(role, (string)api.Ok(HttpMethod.Get, "api/UserRole?userName=" + user)["Model"].Single()["roleName"]);
                    Assert.Equal(role, (string)api.Ok(HttpMethod.Get, "api/Role?userName=" + user)["Model"].Single());

                    api.Ok(HttpMethod.Put, "api/User/" + user, new { password = "p2" });
                    // Reading the user returns the password as set by the PUT.
                    Assert.Equal("p2", (string)api.Ok(HttpMethod.Get, "api/User/" + user)["Model"]["password"]);
                    using (Api other = new Api())
                    {
                        // A fresh client can log in with the changed password.
                        Assert.False((bool)other.Login(user, "p2")["DidError"]);
                    }

                    JObject again = api.Send(HttpMethod.Post, "api/UserRole", new { userName = user, roleName = role });
                    Assert.True((bool)again["DidError"]);
                    // The duplicate-link message starts with the user and role joined by '-'.
                    Assert.Equal(user + "-" + role + "資料已存在無法新增", (string)again["ErrorMessage"]);

                    api.Ok(HttpMethod.Delete, "api/UserRole?userName=" + user + "&roleName=" + role);
                    Assert.Equal(0, (int)api.Ok(HttpMethod.Get, "api/User?roleName=" + role)["TotalRows"]);
                }
                finally
                {
                    api.Ok(HttpMethod.Delete, "api/Role?id=" + role);
                    api.Ok(HttpMethod.Delete, "api/User/" + user);
                }
                // After deletion, reading the user gives a null Model rather than an error.
                Assert.Equal(JTokenType.Null, api.Ok(HttpMethod.Get, "api/User/" + user)["Model"].Type);
            }
        }

        [Fact]
        public void MissingUsersAndRolesAreReportedNotChanged()
        {
            using (Api api = Api.Admin())
            {
                // Deleting a missing user, role or link succeeds without error and reports
                // not-found in Message.
                Assert.Equal("查無資料", (string)api.Ok(HttpMethod.Delete, "api/User/no-such-user")["Message"]);
                Assert.Equal("查無資料", (string)api.Ok(HttpMethod.Delete, "api/Role?id=no-such-role")["Message"]);
                Assert.Equal("查無資料", (string)api.Ok(HttpMethod.Delete, "api/UserRole?userName=no-such-user&roleName=ADMIN")["Message"]);
                // Updating a missing user is an error instead, and the not-found text is in
                // ErrorMessage.
                JObject updated = api.Send(HttpMethod.Put, "api/User/no-such-user", new { password = "x" });
                Assert.True((bool)updated["DidError"]);
                Assert.Equal("查無資料", (string)updated["ErrorMessage"]);
            }
        }
    }
}
