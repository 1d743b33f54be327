/*
 * Shared xunit fixture that starts the service once for the "Service" test collection and sends
 * test requests straight to the Nancy bootstrapper in-process, with a Basic authorization header.
 * The constructor wires NLog to an in-memory target, sets the host names, starts the service,
 * restores the configuration system, then initialises the bootstrapper. Helpers build requests,
 * check status codes and parse JSON, and Scalar queries the database directly. Parallel test runs
 * are turned off, so all tests use this one instance one after another.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using JalvotraApiDb.DaoClasses;
using Nancy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenviVik.Tests
{
    /// <summary>
    /// Tests marked with this collection name share one ServiceFixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    public sealed class ServiceFixture : IDisposable
    {
        private readonly JalvotraNancyBootstrapper _bootstrapper = new JalvotraNancyBootstrapper();
        private readonly NrwTopshelfService _service = new NrwTopshelfService();

        public ServiceFixture()
        {
            var config = new LoggingConfiguration();
            // Every logger at every level writes to Log, so tests can inspect the captured lines.
            config.AddRuleForAllLevels(Log, "*");
            LogManager.Configuration = config;
            typeof(Program).GetProperty(nameof(Program.AllHostNames)).SetValue(null, new[] { "localhost" });
            // In xunit's AppDomain, Hangfire's ASP.NET shutdown detector lets Mono's System.Web replace the
            // configuration system shortly after the server starts, which empties appSettings: put it back.
            var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // The configuration system is captured before the service starts, so it can be written
            // back later.
            var clientConfiguration = configSystem.GetValue(null);
            _service.Start();
            // Polls up to 100 times at 100 ms, about ten seconds. If the field never changes, the
            // next line just writes back the same object.
            for (var i = 0; i < 100 && configSystem.GetValue(null) == clientConfiguration; i++) Thread.Sleep(100);
            configSystem.SetValue(null, clientConfiguration);
            _bootstrapper.Initialise();
        }

        public MemoryTarget Log { get; } = new MemoryTarget { Layout = "${level:uppercase=true} ${logger} ${message} ${exception}" };

        /// <summary>
        /// For example, "Team" becomes "Team " followed by the first eight hex digits of a new
        /// GUID.
        /// </summary>
        public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public async Task<(HttpStatusCode Status, string Body, Response Response)> Send(string method, string path, object body = null, string user = "tester")
        {
            var (status, bytes, response) = await SendRaw(method, path, body, user).ConfigureAwait(false);
            return (status, Encoding.UTF8.GetString(bytes), response);
        }

        public async Task<(HttpStatusCode Status, byte[] Bytes, Response Response)> SendRaw(string method, string path, object body = null, string user = "tester")
        {
            // A string body is sent as-is, null becomes an empty body, and any other object is
            // serialized to JSON.
            var json = body as string ?? (body == null ? "" : JsonConvert.SerializeObject(body));
            // Only the user name varies; the password is always "pw".
            var headers = new NameValueCollection { { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":pw")) } };
            // Leading slashes are trimmed, so "/api/v1/x" and "api/v1/x" give the same URI.
            var request = new Request(method, new Uri("https://localhost:8443/" + path.TrimStart('/')), headers, new MemoryStream(Encoding.UTF8.GetBytes(json)));
            var response = await _bootstrapper.HandleRequest(request).ConfigureAwait(false);
            using (var stream = new MemoryStream())
            {
                response.Contents(stream);
                return (response.StatusCode, stream.ToArray(), response);
            }
        }

        public async Task<JArray> Get(string route, object body = null)
        {
            var (status, text, _) = await Send("GET", "api/v1/" + route, body).ConfigureAwait(false);
            // The test fails unless the status is 200. A body that is not a JSON array makes Parse
            // throw.
            Assert.Equal(HttpStatusCode.OK, status);
            return JArray.Parse(text);
        }

        public async Task Post(string route, object body)
        {
            var (status, text, _) = await Send("POST", "api/v1/" + route, body).ConfigureAwait(false);
            // The response body becomes the failure message.
            Assert.True(status == HttpStatusCode.OK, text);
        }

        public static object Scalar(string sql)
        {
            // Opens a new connection for each call and returns the first column of the first row.
            using (var connection = new NpgsqlConnection(CommonDaoBase.ActualConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Stops the service once, after every test in the collection has run.
        /// </summary>
        public void Dispose() => _service.Stop();
    }
}
