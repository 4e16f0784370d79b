/*
 * Checks two guard rules of the job API. A logged-in user without permissions gets the refusal
 * error from every job route tried and causes no database change. Operations on rows that don't
 * exist report not-found instead of creating or returning data.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class JobsRulesTests
    {
        [Fact]
        public void AUserWithoutPermissionsCanNeitherSeeNorChangeNorRunJobs()
        {
            string user = "U" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The user is written straight into tb_user with no permissions; "userName" is quoted
            // because PostgreSQL folds unquoted identifiers to lower case.
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p')", user);
            try
            {
                // A plain Api rather than Api.Admin, so after Login the requests run as this user.
                using (Api api = new Api())
                {
                    api.Login(user, "p");
                    // All six requests are sent while the array is built, before any assertion
                    // runs, covering a read, a create, a run, a log read, a password change and a
                    // bulk schedule link.
                    foreach (JObject answer in new[]
                    {
                        api.Send(HttpMethod.Get, "api/Job"),
                        api.Send(HttpMethod.Post, "api/Job", new { ssis_job_no = user }),
                        api.Send(HttpMethod.Get, "api/RunJob/Get/" + user),
                        api.Send(HttpMethod.Get, "api/JobExecLog"),
                        api.Send(HttpMethod.Put, "api/JobLoop/zip_pwd/1", new { zip_pwd = "x" }),
                        api.Send(HttpMethod.Post, "api/JobSch/AddList", new[] { new { ssis_job_no = user, sch_no = user } }),
                    })
                    {
                        Assert.True((bool)answer["DidError"]);
                        Assert.Equal("無權限執行", (string)answer["ErrorMessage"]);
                    }
                    // The refused create and run must leave no job row and no exec log row; no
                    // matching row gives null here.
                    Assert.Null(Api.Scalar("SELECT 1 FROM tb_job WHERE ssis_job_no = @p0", user));
                    Assert.Null(Api.Scalar("SELECT 1 FROM tb_job_exec_log WHERE ssis_job_no = @p0", user));
                }
            }
            finally
            {
                Api.Scalar("DELETE FROM tb_user WHERE \"userName\" = @p0", user);
            }
        }

        [Fact]
        public void MissingRowsAreReportedNotMade()
        {
            string id = "NONE" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                foreach (JObject answer in new[]
                {
                    api.Send(HttpMethod.Put, "api/Job/" + id, new { ssis_job_name = "x" }),
                    api.Send(HttpMethod.Put, "api/JobStep/" + id, new { ssis_job_no = "x" }),
                    api.Send(HttpMethod.Get, "api/Job/get_insert_sql?ssis_job_no=" + id),
                    api.Send(HttpMethod.Get, "api/JobStep/get_update_sql?job_step_id=" + id),
                })
                {
                    Assert.True((bool)answer["DidError"]);
                    Assert.Equal("查無資料", (string)answer["ErrorMessage"]);
                }
                // Single-row reads behave differently: a missing key, including log sequence -1,
                // gives a null Model rather than an error.
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/JobStep/" + id)["Model"].Type);
                Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/JobExecLog/-1")["Model"].Type);
                // The refused PUT must not have created the job as a side effect.
                Assert.Null(Api.Scalar("SELECT 1 FROM tb_job WHERE ssis_job_no = @p0", id));
            }
        }
    }
}
