/*
 * Drives the running web program for tests. Each instance has its own cookie container, so the
 * session Login sets is carried only by later calls on that instance. Send asserts success and
 * parses the JSON reply, while Scalar reads one value straight from the PostgreSQL database.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace LandeTo.Tests
{
    /// <summary>
    /// A client of the running program (scripts/start.sh): its own session cookie, JSON in and out.
    /// </summary>
    public class Api : IDisposable
    {
        /// <summary>
        /// The port comes from LANDETO_PORT, else 8080. The trailing slash lets relative paths such
        /// as api/Login resolve under the root.
        /// </summary>
        public static readonly string BaseUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("LANDETO_PORT") ?? "8080") + "/";
        public const string AdminName = "ADMIN";
        public const string AdminPassword = "admin";
        private readonly HttpClient client;

        public Api()
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        public static Api Admin()
        {
            Api api = new Api();
            api.Login(AdminName, AdminPassword);
            return api;
        }

        public JObject Login(string userName, string password)
        {
            return Send(HttpMethod.Post, "api/Login", new { userName, password });
        }

        public HttpResponseMessage Raw(HttpMethod method, string path, object body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // Blocks and returns the reply whatever its status code.
            return client.SendAsync(request).Result;
        }

        public string Text(string path)
        {
            return client.GetStringAsync(path).Result;
        }

        public JObject Send(HttpMethod method, string path, object body = null)
        {
            HttpResponseMessage response = Raw(method, path, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // A failing status stops the test with the method, path, numeric status and body,
            // before parsing is tried.
            Xunit.Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + (int)response.StatusCode + " " + text);
            return JObject.Parse(text);
        }

        /// <summary>
        /// One value read straight from the program's database.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection("Host=127.0.0.1;Database=landeto;Username=landeto;Password=landeto"))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind as p0, p1 and so on, in argument order, so the SQL refers to
                    // them as @p0, @p1.
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                connection.Open();
                // Returns the first column of the first row. A count(*) arrives as a long, hence
                // the 1L comparisons.
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
