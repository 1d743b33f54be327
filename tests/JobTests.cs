/*
 * Tests for the service's background work. They cover the WTE comparison routes against a Python
 * stub server, the Hangfire recurring import job, the scheduling of WTE server rechecks, and the
 * normalize route that queues a Hangfire job. Rows are seeded with the static helpers of
 * RoosterTests, and WaitFor polls until an asynchronous effect appears. StartWte and Stop must be
 * paired, because the stub always listens on port 18089.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Hangfire;
using Xunit;
using ZenviVik.BusinessLogic;
using static ZenviVik.Tests.RoosterTests;

namespace ZenviVik.Tests
{
    [Collection("Service")]
    public class JobTests
    {
        private static readonly Random Random = new Random();
        private readonly ServiceFixture _service;

        public JobTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// Writes the JSON to a unique temp file, starts the Python stub on port 18089 with it, and
        /// then polls until a TCP connection succeeds, so callers only see a listening server.
        /// </summary>
        private static async Task<Process> StartWte(string json)
        {
            var file = Path.Combine(Path.GetTempPath(), ServiceFixture.Unique("wte").Replace(' ', '-') + ".json");
            File.WriteAllText(file, json);
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/wte-server.py");
            var server = Process.Start(new ProcessStartInfo("python3", $"{script} 18089 {file}") { UseShellExecute = false });
            await WaitFor(() =>
            {
                try { using (new TcpClient("localhost", 18089)) return true; }
                catch (SocketException) { return false; }
            });
            return server;
        }

        private static void Stop(Process server)
        {
            server.Kill();
            server.WaitForExit();
            // The file name was built without spaces, so the last argument is taken as the JSON
            // file to remove.
            File.Delete(server.StartInfo.Arguments.Split(' ').Last());
        }

        [Fact]
        public async Task WteEvaluatieShowsScheduleBesideRooster()
        {
            var afdeling = ServiceFixture.Unique("Wte");
            var compasNr = Random.Next(10000000, 99999999);
            var afdelingsId = Afdeling(afdeling);
            var id = Medewerker(afdelingsId, compasNr);
            Insert($"\"Personeelsrooster\" (\"PersoneelsId\", \"Datum\", \"StarttijdId\", \"EindtijdId\") VALUES ({id}, '{Datum}', 25, 56) RETURNING 0");
            // The second schedule falls after datumTot, so only the input route, whose range
            // reaches 2031-04-30, should return it.
            var server = await StartWte($@"{{""items"":[{{""compasNr"":""{compasNr}"",""schedules"":[
{{""datum"":""{Datum}"",""begintijdstip"":""06:00:00"",""eindtijdstip"":""14:00:00"",""wteCode"":""V8"",""pauzeBegintijdstip"":""10:00:00"",""pauzeEindtijdstip"":""10:30:00""}},
{{""datum"":""2031-04-30"",""begintijdstip"":""14:00:00"",""eindtijdstip"":""22:00:00"",""wteCode"":""L8""}}]}}]}}");
            try
            {
                var row = Assert.Single(await _service.Get("wte-evaluatie", new { afdeling, datumVan = Datum, datumTot = "2031-03-10" }));
                // The expected values start at column 2: compasNr, date, code, schedule times and
                // pause times, the roster times, and the person id. JSON integers come back as
                // long and are narrowed to int so they equal compasNr.
                Assert.Equal(new object[] { compasNr, Datum, "V8", "06:00", "14:00", "10:00", "10:30", "06:00", "14:00", id },
                    row.Skip(2).Select(x => x.ToObject<object>()).Select(x => x is long l ? (int)l : x));
                var person = Assert.Single(await _service.Get($"wte-evaluatie/input/{afdelingsId}/{Datum}/2031-04-30"));
                Assert.Equal(new[] { "V8", "L8" }, person["Schedules"].Select(s => (string)s["WteCode"]));
            }
            finally
            {
                Stop(server);
            }
        }

        [Fact]
        public async Task ImportsBringEmployeesAndOrders()
        {
            var compasNr = Random.Next(10000000, 99999999);
            var nummer = Random.Next(1000, 9999);
            var afdelingsId = Afdeling(ServiceFixture.Unique("Import"), nummer.ToString());
            var naam = ServiceFixture.Unique("Compas");
            var order = ServiceFixture.Unique("Order");
            // The name and the order number carry surrounding spaces, and the job is expected to
            // store them trimmed.
            Insert($"\"CoNrwActieveMedewerkersResult\" VALUES ('{compasNr}', ' {naam} ', 'Sam', '{nummer}', 38, 'Vast', 1976) RETURNING 0");
            Insert($"\"Importkostenplaats\" (\"Kostenplaats\", \"AfdelingsId\") VALUES ('{compasNr}', {afdelingsId}) RETURNING 0");
            Insert($"\"ExActieveOrders\" VALUES (' {order} ', 'Klant', 'Omschrijving', {compasNr}) RETURNING 0");
            // Triggers the recurring import now instead of waiting for its schedule. The wait then
            // requires both the active person and the order to land in the new Afdeling.
            RecurringJob.TriggerJob(StoredProcedureRunner.RecurringJobId);
            await WaitFor(() => Count($"\"Personeel\" WHERE \"CompasNr\" = {compasNr} AND \"Achternaam\" = '{naam}' AND \"AfdelingsId\" = {afdelingsId} AND \"IsActief\"") == 1
                && Count($"\"Order\" WHERE \"Ordernummer\" = '{order}' AND \"AfdelingsId\" = {afdelingsId}") == 1);
        }

        [Fact]
        public async Task WteWatchSchedulesRecheckOnlyWhenServerIsDown()
        {
            var api = JobStorage.Current.GetMonitoringApi();
            // Counts scheduled RecheckAndSendEmail jobs aimed at the stub's URL. The count is
            // taken before the check because earlier runs may have left such jobs behind.
            long Rechecks() => api.ScheduledJobs(0, int.MaxValue).Count(j =>
                j.Value.Job?.Method.Name == nameof(HttpRemoteServerChecker.RecheckAndSendEmail) && (string)j.Value.Job.Args[0] == "http://localhost:18089/");
            var before = Rechecks();
            var server = await StartWte("{\"items\":[]}");
            try
            {
                await HttpRemoteServerChecker.CheckAndScheduleRecheck();
                // While the server answers, the check must not schedule a recheck. After Stop it
                // must schedule exactly one.
                Assert.Equal(before, Rechecks());
            }
            finally
            {
                Stop(server);
            }
            await HttpRemoteServerChecker.CheckAndScheduleRecheck();
            Assert.Equal(before + 1, Rechecks());
        }

        [Fact]
        public async Task NormalizeRouteRunsJobThatAddsRosteredQuarters()
        {
            var afdelingsId = Afdeling(ServiceFixture.Unique("Norm"));
            var id = Medewerker(afdelingsId);
            Insert($"\"Personeelsrooster\" (\"PersoneelsId\", \"Datum\", \"StarttijdId\", \"EindtijdId\") VALUES ({id}, '{Datum}', 33, 40) RETURNING 0");
            // The response body is the Hangfire job id as a JSON string, so its quotes are trimmed
            // before looking up its state.
            var (status, jobId, _) = await _service.Send("POST", $"api/v1/personeelskwartieren-normalize/{afdelingsId}/{Datum}");
            Assert.Equal(System.Net.HttpStatusCode.OK, status);
            await WaitFor(() =>
            {
                using (var connection = JobStorage.Current.GetConnection())
                    return connection.GetStateData(jobId.Trim('"'))?.Name == "Succeeded";
            });
            Assert.Equal(8, Geboekt(id));
            // KwartierId 33 to 40 inclusive covers 8 ids, matching the 8 rostered quarters counted
            // above.
            Assert.Equal(8, Count($"\"Personeelskwartier\" WHERE \"PersoneelsId\" = {id} AND \"KwartierId\" BETWEEN 33 AND 40 AND \"Datum\" = '{Datum}'"));
        }
    }
}
