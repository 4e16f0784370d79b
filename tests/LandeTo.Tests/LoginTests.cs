/*
 * Drives the login, registration, password change and logout endpoints over HTTP and checks what
 * each caller may reach afterwards. The tests rely on each Api instance keeping its own signed-in
 * state across calls, so one instance can be refused, log in, and then be let through. A separate
 * admin instance reads the login log and deletes the registered user in a finally block, so no
 * account is left behind.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class LoginTests
    {
        [Fact]
        public void LoginAnswersTheUserOrRefusesAWrongPassword()
        {
            using (Api api = new Api())
            {
                // A wrong password answers with DidError and a null Model, and the 401 that
                // follows shows no session was kept from the attempt.
                JObject wrong = api.Login(Api.AdminName, "not the password");
                Assert.True((bool)wrong["DidError"]);
                Assert.Null(wrong["Model"].ToObject<object>());
                Assert.Equal(HttpStatusCode.Unauthorized, api.Raw(HttpMethod.Get, "api/Sch").StatusCode);

                // The same instance that was just refused gets 200 after this login, which shows
                // the sign-in is held by the instance.
                JObject right = api.Login(Api.AdminName, Api.AdminPassword);
                Assert.False((bool)right["DidError"]);
                Assert.Equal(Api.AdminName, (string)right["Model"]["userViewModel"]["userName"]);
                Assert.Equal(HttpStatusCode.OK, api.Raw(HttpMethod.Get, "api/Sch").StatusCode);
            }
        }

        [Fact]
        public void ACallWithoutLoginIsRefused()
        {
            using (Api api = new Api())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, api.Raw(HttpMethod.Get, "api/SchDayTime").StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, api.Raw(HttpMethod.Post, "api/WebApiAudit", new { controller_name = "x" }).StatusCode);
            }
        }

        [Fact]
        public void ARegisteredUserWithoutPermissionIsRefusedAndCanChangeThePasswordAndLogOut()
        {
            // "T" plus eight upper-cased hex characters gives a new user name on each run, so
            // reruns never meet an account left by an earlier one.
            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            using (Api user = new Api())
            using (Api admin = Api.Admin())
            {
                try
                {
                    JObject registered = user.Send(HttpMethod.Post, "api/UserRegister", new { userName, password = "p1" });
                    Assert.False((bool)registered["DidError"], (string)registered["ErrorMessage"]);
                    Assert.Equal(userName, (string)registered["Model"]["userViewModel"]["userName"]);

                    // Registration signs the new user in but gives no right to api/Sch, so the
                    // refusal comes back in the body as DidError with a message.
                    JObject refused = user.Send(HttpMethod.Get, "api/Sch");
                    Assert.True((bool)refused["DidError"]);
                    Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);

                    JObject updated = user.Send(HttpMethod.Put, "api/UserRegister/" + userName, new { password = "p2" });
                    Assert.False((bool)updated["DidError"], (string)updated["ErrorMessage"]);
                    // After the change, p1 fails and p2 succeeds, and these two attempts add a
                    // failure and then a success to the login log.
                    Assert.True((bool)user.Login(userName, "p1")["DidError"]);
                    Assert.False((bool)user.Login(userName, "p2")["DidError"]);
                    JArray logins = (JArray)admin.Send(HttpMethod.Get, "api/LoginLog?creator==" + userName)["Model"];
                    // The log lists the entries in time order, so index 2 is the failed p1
                    // attempt, and it is recorded from the loopback address.
                    Assert.Equal(new[] { "成功", "成功", "失敗", "成功" }, logins.Select(l => (string)l["exec_status"]));
                    Assert.Equal("127.0.0.1", (string)logins[2]["client_ip"]);

                    // After logout the same instance gets 401 again, and a password change is
                    // refused.
                    JObject loggedOut = user.Send(HttpMethod.Put, "api/Logout?id=" + userName, new { });
                    Assert.False((bool)loggedOut["DidError"]);
                    Assert.Equal(HttpStatusCode.Unauthorized, user.Raw(HttpMethod.Get, "api/Sch").StatusCode);
                    Assert.Equal("無權限執行", (string)user.Send(HttpMethod.Put, "api/UserRegister/" + userName, new { password = "p3" })["ErrorMessage"]);
                }
                finally
                {
                    JObject deleted = admin.Send(HttpMethod.Delete, "api/UserRegister/" + userName);
                    Assert.False((bool)deleted["DidError"], (string)deleted["ErrorMessage"]);
                }
                // Outside the finally block, the p2 login fails, which shows that deleting the
                // user also removed its credentials.
                Assert.True((bool)user.Login(userName, "p2")["DidError"]);
            }
        }
    }
}
