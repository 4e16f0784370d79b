/*
 * Tests the SQL endpoints with an admin client. api/Sql/Execute runs any statement and reports
 * either an affected-row message or the database error, and a user without the exec-SQL permission
 * is refused. api/Sql/Format uppercases keywords, collapses spaces and starts each clause on its
 * own line. Tables made by the tests get random zt_ names and are dropped in finally blocks.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    /// <summary>
    /// api/Sql/Execute runs a statement on the database; api/Sql/Format lays one out.
    /// </summary>
    public class TablesSqlTests
    {
        [Fact]
        public void StatementsRunOnTheDatabaseAndTheirErrorsComeBack()
        {
            // A fresh table name of "zt_" plus eight hex digits, so CREATE TABLE cannot clash with
            // an earlier run.
            string t = "zt_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Api api = Api.Admin())
            {
                try
                {
                    // Two statements separated by a semicolon run in one call, and the count is
                    // then checked directly in the database.
                    JObject created = api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "CREATE TABLE public." + t + " (id int); INSERT INTO public." + t + " VALUES (1), (2)" });
                    Assert.False((bool)created["DidError"], (string)created["ErrorMessage"]);
                    Assert.Equal(2L, Api.Scalar("SELECT count(*) FROM public." + t));

                    JObject deleted = api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "DELETE FROM public." + t + " WHERE id = 1" });
                    // For a DELETE, the message reports the number of affected rows, which is 1
                    // here because only id 1 matches.
                    Assert.Equal("執行成功，影響1筆", (string)deleted["Message"]);
                    JObject selected = api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "SELECT * FROM public." + t });
                    Assert.False((bool)selected["DidError"]);
                    // A SELECT does not return its rows; Model echoes the statement back.
                    Assert.Equal("SELECT * FROM public." + t, (string)selected["Model"]["sql_statement"]);
                    // A statement containing braces must run without error, like any other text.
                    JObject braces = api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "SELECT '{}'::json" });
                    Assert.False((bool)braces["DidError"], (string)braces["ErrorMessage"]);

                    JObject wrong = api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "SELEC * FRM public." + t });
                    Assert.True((bool)wrong["DidError"]);
                    // The error message is the PostgreSQL SQLSTATE (42601, syntax error), a colon
                    // and the server's message text. The Message field carries a separate fixed
                    // failure text.
                    Assert.Equal("42601: syntax error at or near \"SELEC\"", (string)wrong["ErrorMessage"]);
                    Assert.Equal("執行失敗", (string)wrong["Message"]);
                    // An empty statement is rejected with a fixed message before anything reaches
                    // the database.
                    Assert.Equal("查無SQL指令", (string)api.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "" })["ErrorMessage"]);
                }
                finally
                {
                    Api.Scalar("DROP TABLE IF EXISTS public." + t);
                }
            }
        }

        [Fact]
        public void AStatementIsFormattedClauseByClause()
        {
            using (Api api = Api.Admin())
            {
                JObject formatted = api.Send(HttpMethod.Post, "api/Sql/Format", new { sql_statement = "select a,  b from t   where a = 1 and b in (select b from u) order by a" });
                // Keywords are uppercased, including those inside the parenthesised subquery,
                // while "in" stays lowercase. Double spaces are collapsed, and FROM, WHERE, AND
                // and ORDER BY each begin a new line.
                Assert.Equal("SELECT a, b\nFROM t\nWHERE a = 1\nAND b in (SELECT b\nFROM u)\nORDER BY a", (string)formatted["Model"]);
                // A body with no sql_statement gets the same missing-statement error as Execute.
                Assert.Equal("查無SQL指令", (string)api.Send(HttpMethod.Post, "api/Sql/Format", new { })["ErrorMessage"]);
            }
        }

        [Fact]
        public void AUserWithoutExecSqlPermissionCannotRunStatements()
        {
            // The new user has no role rows, so they hold none of the permissions that roles
            // grant.
            string userName = "T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            Api.Scalar("INSERT INTO tb_user (\"userName\", password) VALUES (@p0, 'p')", userName);
            try
            {
                using (Api user = new Api())
                {
                    user.Login(userName, "p");
                    // A user whose login succeeds but who lacks the permission still gets a normal
                    // reply, with DidError set instead of an HTTP failure.
                    JObject refused = user.Send(HttpMethod.Post, "api/Sql/Execute", new { sql_statement = "SELECT 1" });
                    Assert.True((bool)refused["DidError"]);
                    Assert.Equal("無權限執行", (string)refused["ErrorMessage"]);
                }
            }
            finally
            {
                Api.Scalar("DELETE FROM tb_user WHERE \"userName\" = @p0", userName);
            }
        }
    }
}
