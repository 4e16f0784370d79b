/*
 * Checks pages that answer without any login: the home page at the root, the plain test API, and
 * the help pages built from the API routes and their documentation comments.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace LandeTo.Tests
{
    public class PageTests
    {
        [Fact]
        public void HomePageIsServedAtTheRoot()
        {
            using (Api api = new Api())
            {
                // An empty path requests the site root.
                HttpResponseMessage response = api.Raw(HttpMethod.Get, "");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("Home Page", response.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void TestApiAnswers()
        {
            using (Api api = new Api())
            {
                Assert.Contains("測試成功1", api.Text("api/Test"));
            }
        }

        [Fact]
        public void HelpListsTheRoutesWithTheirDocumentationAndShowsOne()
        {
            using (Api api = new Api())
            {
                string index = api.Text("Help");
                Assert.Contains("api/SchDayTime/{id}", index);
                Assert.Contains("取得一筆sch_day_timeViewModel", index);
                Assert.Contains("api/Login", index);

                // A help page id joins the method and the route with hyphens and drops the braces,
                // so PUT api/SchDayTime/{id} becomes PUT-api-SchDayTime-id.
                string one = api.Text("Help/Api/PUT-api-SchDayTime-id");
                Assert.Contains("排程代號", one);
                // The help page lists application/bson among the request formats.
                Assert.Contains("application/bson", one);
            }
        }
    }
}
