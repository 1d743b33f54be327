/*
 * Integration tests that drive the running service over HTTP through the shared ServiceFixture and
 * then check the effects directly in the database with scalar SQL. Each test builds its own
 * uniquely named rows, so tests sharing one database do not see each other's data. The tests cover
 * the home and database-check pages, request and error logging, the zipped log download, and the
 * insert, list, update and delete routes for Businessunit, Sector, Afdeling, Importkostenplaats,
 * Personeelsactiviteit and Personeel. Rows that a route should reject are verified by counting
 * ERROR lines in the fixture's captured log. The static helpers at the end insert rows straight
 * into tables and return names or ids; NewAfdeling and NewPersoneel are internal so other test
 * classes reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using Xunit;

namespace ZenviVik.Tests
{
    /// <summary>
    /// The class has no IClassFixture, so xUnit supplies the ServiceFixture through the "Service"
    /// collection. Classes in that collection share the fixture and do not run in parallel with one
    /// another.
    /// </summary>
    [Collection("Service")]
    public class AdminTests
    {
        private readonly ServiceFixture _service;

        public AdminTests(ServiceFixture service) => _service = service;

        [Fact]
        public async Task HomePageAndDatabaseCheckShowHostAndServer()
        {
            var (status, home, _) = await _service.Send("GET", "/");
            Assert.Equal(HttpStatusCode.OK, status);
            // Carriage returns are stripped so the expected two-line fragment matches whether the
            // page uses \n or \r\n line endings.
            Assert.Contains($"\"host\": \"localhost\",\n  \"port\": {Program.Port}", home.Replace("\r", ""));
            var (dbStatus, db, _) = await _service.Send("GET", "/check-database-connection");
            Assert.Equal(HttpStatusCode.OK, dbStatus);
            // The database-check page renders an HTML table, and its Server and Catalog cells must
            // show the connected host and database.
            Assert.Contains(">Server</td><td style=\"border:1px solid #999;padding:0.5rem;\">localhost</td>", db);
            Assert.Contains(">Catalog</td><td style=\"border:1px solid #999;padding:0.5rem;\">zenvivik</td>", db);
            // The LLBLGen query engine's trace switch must stay off at its verbose level.
            Assert.False(SD.LLBLGen.Pro.ORMSupportClasses.DynamicQueryEngineBase.Switch.TraceVerbose);
        }

        [Fact]
        public async Task TestExceptionIsLoggedWithItsRequest()
        {
            // A user name unique to this run lets the RequestLog counts isolate rows written by
            // this test from rows written by earlier runs.
            var user = ServiceFixture.Unique("user").Replace(" ", "");
            var (status, _, _) = await _service.Send("GET", "/test-exception", "{\"x\":1}", user);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            // The failing request must still leave exactly one RequestLog row with its method, URL
            // and body. The doubled braces in the interpolated string produce the literal {"x":1}.
            Assert.Equal(1L, Sql($"SELECT count(*) FROM \"RequestLog\" WHERE \"UserName\" = '{user}' AND \"Method\" = 'GET' AND \"Url\" LIKE '%/test-exception' AND \"Payload\" = '{{\"x\":1}}'"));
            Assert.Contains(_service.Log.Logs, l => l.StartsWith("ERROR ZenviVik.JalvotraNancyBootstrapper Test Exception System.ApplicationException"));

            // The list route is called with no body and the per-sector route with "{}". Only the
            // second is expected to produce a RequestLog row.
            await _service.Send("GET", "/api/v1/afdelingen", null, user);
            await _service.Send("GET", "/api/v1/afdelingen-voor-sector", "{}", user);
            Assert.Equal(0L, Sql($"SELECT count(*) FROM \"RequestLog\" WHERE \"UserName\" = '{user}' AND \"Url\" LIKE '%/afdelingen'"));
            Assert.Equal(1L, Sql($"SELECT count(*) FROM \"RequestLog\" WHERE \"UserName\" = '{user}' AND \"Url\" LIKE '%/afdelingen-voor-sector'"));
        }

        [Fact]
        public async Task LogfileDownloadZipsTheLogWithPassword()
        {
            // CodeBase is a file URI, so it is turned into a local path before its directory is
            // taken. The log folder sits beside the test assembly.
            var dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath), "log");
            var file = Path.Combine(dir, "ZenviVik.log");
            var text = ServiceFixture.Unique("log line");
            Directory.CreateDirectory(dir);
            // The file holds a unique line, so the extracted text can only match if the download
            // served this exact file.
            File.WriteAllText(file, text);
            try
            {
                var (status, zip, response) = await _service.SendRaw("GET", "logfile/download");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("application/zip", response.ContentType);
                Assert.Equal("attachment; filename=\"ZenviVik.zip\"", response.Headers["Content-Disposition"]);
                using (var archive = ZipFile.Read(new MemoryStream(zip)))
                using (var content = new MemoryStream())
                {
                    var entry = Assert.Single(archive);
                    Assert.Equal("ZenviVik.log", entry.FileName);
                    Assert.True(entry.UsesEncryption);
                    // A plain Extract would fail on an encrypted entry, so the password-based
                    // extraction is used.
                    entry.ExtractWithPassword(content, "<log-zip-password>");
                    Assert.Equal(text, Encoding.UTF8.GetString(content.ToArray()));
                }
            }
            finally
            {
                // The file is deleted in finally so a failed assertion does not leave it behind
                // for the not-found checks or for other tests.
                File.Delete(file);
            }
            // With the file gone the same route must return 404, and so must a numbered log that
            // does not exist.
            Assert.Equal(HttpStatusCode.NotFound, (await _service.SendRaw("GET", "logfile/download")).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await _service.SendRaw("GET", "logfile/98765/download")).Status);
        }

        [Fact]
        public async Task BusinessunitsInsertSelectUpdateDelete()
        {
            string a = ServiceFixture.Unique("Bu A"), b = ServiceFixture.Unique("Bu B");
            await _service.Post("businessunits-insert", new[] { new[] { a, "1" }, new[] { b, "0" } });
            // Select rows are [id, name, active flag]. Other rows in the shared table are filtered
            // out, and the flag order 1, 0 expects the two new rows in the order they were
            // inserted.
            var rows = (await _service.Get("businessunits-select")).Where(r => (string)r[1] == a || (string)r[1] == b).ToArray();
            Assert.Equal(new[] { 1, 0 }, rows.Select(r => (int)r[2]));
            // The plain names list shows only active units, so b, inserted with flag 0, must be
            // absent.
            var names = await _service.Get("businessunits");
            Assert.Contains(names, r => (string)r[0] == a);
            Assert.DoesNotContain(names, r => (string)r[0] == b);

            // Update rows are [id, name, active]. Here row a is renamed to a+"x" and deactivated.
            await _service.Post("businessunits-update", new[] { new[] { (string)rows[0][0], a + "x", "0" } });
            // Post sends no user name, and the update is expected to be stamped with the fixture's
            // default user, tester.
            Assert.Equal("tester", Sql($"SELECT \"BijgewerktDoorGebruiker\" FROM \"Businessunit\" WHERE \"Businessunitnaam\" = '{a}x' AND NOT \"IsActief\""));

            // Delete takes one-element rows holding only the id.
            await _service.Post("businessunits-delete", rows.Select(r => new[] { (int)r[0] }));
            Assert.Equal(0L, Sql($"SELECT count(*) FROM \"Businessunit\" WHERE \"BusinessunitId\" IN ({rows[0][0]}, {rows[1][0]})"));
        }

        [Fact]
        public async Task SectorenInsertListUpdateDelete()
        {
            string bu = NewBusinessunit(), bu2 = NewBusinessunit(), a = ServiceFixture.Unique("Sector A"), b = ServiceFixture.Unique("Sector B");
            // Insert rows are [name, business-unit name, active], and the unit is looked up by
            // name.
            await _service.Post("sectoren-insert", new[] { new[] { a, bu, "1" }, new[] { b, bu, "0" } });
            var rows = await _service.Get("sectoren-voor-businessunit", new { businessunit = bu });
            Assert.Equal(new[] { $"{a}|{bu}|1", $"{b}|{bu}|0" }, rows.Select(r => $"{r[1]}|{r[2]}|{r[3]}"));
            // The business unit "-" returns sectors of every unit, so exactly the two new ones
            // must carry bu.
            var all = await _service.Get("sectoren-voor-businessunit", new { businessunit = "-" });
            Assert.Equal(2, all.Count(r => (string)r[2] == bu));
            var names = await _service.Get("sectoren");
            Assert.Contains(names, r => (string)r[0] == a);
            Assert.DoesNotContain(names, r => (string)r[0] == b);

            // Updating row b with bu2 moves it to the other unit and activates it. Afterwards bu2
            // lists that one sector and nothing else.
            await _service.Post("sectoren-update", new[] { new[] { (string)rows[1][0], b, bu2, "1" } });
            var moved = Assert.Single(await _service.Get("sectoren-voor-businessunit", new { businessunit = bu2 }));
            Assert.Equal($"{b}|{bu2}|1", $"{moved[1]}|{moved[2]}|{moved[3]}");

            await _service.Post("sectoren-delete", rows.Select(r => new[] { (int)r[0] }));
            Assert.Empty(await _service.Get("sectoren-voor-businessunit", new { businessunit = bu }));
            Assert.Empty(await _service.Get("sectoren-voor-businessunit", new { businessunit = bu2 }));
        }

        [Fact]
        public async Task AfdelingenInsertListUpdateDelete()
        {
            string sector = NewSector(), a = ServiceFixture.Unique("Afd");
            // The six fields are name, Kostenplaats, sector name, two further values and the
            // active flag. The list row repeats them after its leading id.
            await _service.Post("afdelingen-insert", new[] { new[] { a, "K1", sector, "X1", "Y1", "1" } });
            var row = Assert.Single(await _service.Get("afdelingen-voor-sector", new { sector }));
            Assert.Equal($"{a}|K1|{sector}|X1|Y1|1", string.Join("|", row.Skip(1)));
            Assert.Contains(await _service.Get("afdelingen"), r => (string)r[0] == a);

            await _service.Post("afdelingen-update", new[] { new[] { (string)row[0], a, "K2", sector, "X2", "Y2", "0" } });
            row = Assert.Single(await _service.Get("afdelingen-voor-sector", new { sector }));
            Assert.Equal($"{a}|K2|{sector}|X2|Y2|0", string.Join("|", row.Skip(1)));
            // Once deactivated, the Afdeling no longer appears in the plain names list.
            Assert.DoesNotContain(await _service.Get("afdelingen"), r => (string)r[0] == a);

            await _service.Post("afdelingen-delete", new[] { new[] { (int)row[0] } });
            Assert.Empty(await _service.Get("afdelingen-voor-sector", new { sector }));
        }

        [Fact]
        public async Task ImportkostenplaatsenInsertAssignsOrdersUpdateDelete()
        {
            // Both Afdelingen share one random Kostenplaats, and two orders for it are inserted
            // directly: one with status Actief and one with Gereed.
            string a = NewAfdeling(out var afdA), b = NewAfdeling(out var afdB), kpl = Kostenplaats().ToString();
            var actief = Sql($"INSERT INTO \"Order\" (\"Ordernummer\", \"Kostenplaats\", \"Status\") VALUES ('{a}', {kpl}, 'Actief') RETURNING \"OrderId\"");
            var gereed = Sql($"INSERT INTO \"Order\" (\"Ordernummer\", \"Kostenplaats\", \"Status\") VALUES ('{a}', {kpl}, 'Gereed') RETURNING \"OrderId\"");

            // Two mappings for the same Kostenplaats are posted, and only one row may result.
            await _service.Post("importkostenplaatsen-insert", new[] { new[] { kpl, a }, new[] { kpl, b } });
            var row = Assert.Single(await _service.Get("importkostenplaatsen"), r => (string)r[1] == kpl);
            // The test does not fix which of the two mappings is kept. It names the kept one eerst
            // and the other dan, and checks the orders against them.
            var (eerst, dan) = (string)row[2] == a ? ((a, afdA), (b, afdB)) : ((b, afdB), (a, afdA));
            // Only the Actief order receives the mapped AfdelingsId; the Gereed order keeps NULL.
            Assert.Equal(eerst.Item2, Sql($"SELECT \"AfdelingsId\" FROM \"Order\" WHERE \"OrderId\" = {actief}"));
            Assert.Equal(DBNull.Value, Sql($"SELECT \"AfdelingsId\" FROM \"Order\" WHERE \"OrderId\" = {gereed}"));

            await _service.Post("importkostenplaatsen-update", new[] { new[] { (string)row[0], kpl, dan.Item1 } });
            Assert.Equal(dan.Item1, (string)Assert.Single(await _service.Get("importkostenplaatsen"), r => (string)r[1] == kpl)[2]);
            // Updating the mapping to the other Afdeling moves the Actief order along with it.
            Assert.Equal(dan.Item2, Sql($"SELECT \"AfdelingsId\" FROM \"Order\" WHERE \"OrderId\" = {actief}"));

            await _service.Post("importkostenplaatsen-delete", new[] { new[] { (int)row[0] } });
            Assert.DoesNotContain(await _service.Get("importkostenplaatsen"), r => (string)r[1] == kpl);
        }

        [Fact]
        public async Task HoofdactiviteitenAndStilstandUursoortenListNames()
        {
            var seed = new[] { "Beschikbaar", "Opleiding", "Pauze", "Productief", "Verlof", "Ziekte" };
            // Where keeps the service's order. The seed names must therefore appear in exactly
            // this sequence, even though other names may lie between them.
            Assert.Equal(seed, (await _service.Get("hoofdactiviteiten")).Select(r => (string)r[0]).Where(seed.Contains));
            var uursoorten = (await _service.Get("stilstand-uursoorten")).Select(r => (string)r[0]).ToList();
            // Storing must be present and listed before Wacht op materiaal, and Actief must not
            // appear in this list.
            Assert.True(uursoorten.IndexOf("Storing") >= 0 && uursoorten.IndexOf("Storing") < uursoorten.IndexOf("Wacht op materiaal"));
            Assert.DoesNotContain("Actief", uursoorten);
        }

        [Fact]
        public async Task PersoneelsactiviteitenInsertListUpdateDelete()
        {
            string pauze = ServiceFixture.Unique("Pa"), uit = ServiceFixture.Unique("Pa"), prod = ServiceFixture.Unique("Pa");
            // Rows are [name, Hoofdactiviteit, three values, one code, active]. Here pauze is
            // active, uit is inactive, and prod is active under Productief.
            await _service.Post("personeelsactiviteiten-insert", new[]
            {
                new[] { pauze, "Pauze", "1", "2", "3", "W1", "1" }, new[] { uit, "Pauze", "", "", "", "", "0" }, new[] { prod, "Productief", "", "", "", "", "1" }
            });
            // Returns a letter for each of the three new activities that the group lists: P for
            // pauze, U for uit, X for prod. For example, "PX" means pauze and prod appear and uit
            // does not.
            async Task<string> Groep(string groep)
            {
                var rows = await _service.Get("personeelsactiviteiten/" + groep);
                return string.Concat(new[] { pauze, uit, prod }.Select((n, i) => rows.Any(r => (string)r[0] == n) ? "PUX"[i].ToString() : ""));
            }
            Assert.Equal("P", await Groep("pauze"));
            Assert.Equal("P", await Groep("beschikbaarheid"));
            // The pauze and beschikbaarheid groups list only the active Pauze activity. The alle
            // group adds the active Productief one but never the inactive one.
            Assert.Equal("PX", await Groep("alle"));

            var row = Assert.Single(await _service.Get("personeelsactiviteiten-voor-hoofdactiviteit", new { hoofdactiviteit = "Pauze" }), r => (string)r[1] == pauze);
            Assert.Equal($"{pauze}|Pauze|1|2|3|W1|1", string.Join("|", row.Skip(1)));
            // The third field "x" is not numeric, and the next check expects it to come back
            // empty, while 5 and 6 are stored.
            await _service.Post("personeelsactiviteiten-update", new[] { new[] { (string)row[0], pauze, "Opleiding", "x", "5", "6", "W2", "0" } });
            row = Assert.Single(await _service.Get("personeelsactiviteiten-voor-hoofdactiviteit", new { hoofdactiviteit = "Opleiding" }), r => (string)r[1] == pauze);
            Assert.Equal($"{pauze}|Opleiding||5|6|W2|0", string.Join("|", row.Skip(1)));
            // Clearing HoofdactiviteitId directly lets the "-" filter be tested. That filter lists
            // activities without a Hoofdactiviteit, and their Hoofdactiviteit column is null.
            Sql($"UPDATE \"Personeelsactiviteit\" SET \"HoofdactiviteitId\" = NULL WHERE \"PersoneelsactiviteitId\" = {row[0]}");
            row = Assert.Single(await _service.Get("personeelsactiviteiten-voor-hoofdactiviteit", new { hoofdactiviteit = "-" }), r => (string)r[1] == pauze);
            Assert.Null((string)row[2]);

            await _service.Post("personeelsactiviteiten-delete", new[] { new[] { (int)row[0] } });
            Assert.DoesNotContain(await _service.Get("personeelsactiviteiten-voor-hoofdactiviteit", new { hoofdactiviteit = "-" }), r => (string)r[1] == pauze);
        }

        [Fact]
        public async Task PersoneelListAndPost()
        {
            string a = NewAfdeling(out var afdA), b = NewAfdeling(out _);
            var id = NewPersoneel(afdA, "Jansen", "Sub", true);
            var uit = NewPersoneel(afdA, "Bakker", "", false);
            var rows = await _service.Get("personeel", new { afdeling = a, alleenActief = false });
            // Each list row has 13 columns with the id at index 12. The active person is expected
            // first.
            Assert.Equal(new[] { id, uit }, rows.Select(r => (int)r[12]));
            Assert.Equal($"Jansen|Jan||{a}||Sub|||||1||{id}", string.Join("|", rows[0]));
            // With alleenActief set, the inactive person is left out.
            Assert.Single(await _service.Get("personeel", new { afdeling = a, alleenActief = true }));

            // Personeel rows are [second Afdeling, Subafdeling, two values, active, id]. The row
            // updates the existing person instead of inserting a new one.
            await _service.Post("personeel", new[] { new[] { b, "Sub2", "AB-12", "ja", "1", id.ToString() } });
            var row = Assert.Single(await _service.Get("personeel", new { afdeling = b, alleenActief = true }));
            // The home Afdeling a stays in column 3, and b fills column 4. That is why the person
            // is now listed under b.
            Assert.Equal($"Jansen|Jan||{a}|{b}|Sub2|||AB-12|ja|1||{id}", string.Join("|", row));
            Assert.Equal("tester", Sql($"SELECT \"BijgewerktDoorGebruiker\" FROM \"Personeel\" WHERE \"PersoneelsId\" = {id}"));
        }

        [Fact]
        public async Task PersoneelLookupSplitsAfdelingAndSubafdeling()
        {
            string a = NewAfdeling(out var afdA), b = NewAfdeling(out var afdB);
            // The "[" in this surname is expected to be absent from the lookup label, which ends
            // in the id in brackets.
            var een = NewPersoneel(afdA, "de [Vries", "Een", true);
            var twee = NewPersoneel(afdA, "Smit", "Twee", true);
            NewPersoneel(afdA, "Uit", "Een", false);
            var werk = NewPersoneel(afdB, "Werk", "Een", true);
            // This person's home is Afdeling b but its second Afdeling is set to a. The lookup
            // under a must therefore include it.
            Sql($"UPDATE \"Personeel\" SET \"WerkafdelingsId\" = {afdA} WHERE \"PersoneelsId\" = {werk}");

            async Task<string> Lookup(string afdeling) => string.Join(";", (await _service.Get("personeel-lookup", new { afdeling })).Select(r => (string)r[0]));
            // The lookup under a lists the active people with a as either Afdeling and omits the
            // inactive one. Adding " :: Een" narrows the list to that Subafdeling.
            Assert.Equal($"de Vries, Jan [{een}];Smit, Jan [{twee}];Werk, Jan [{werk}]", await Lookup(a));
            Assert.Equal($"de Vries, Jan [{een}];Werk, Jan [{werk}]", await Lookup(a + " :: Een"));
            Assert.Equal($"Smit, Jan [{twee}]", await Lookup(a + " :: Twee"));
            // An unknown Subafdeling or Afdeling gives an empty list, which joins to "".
            Assert.Equal("", await Lookup(a + " :: Drie"));
            Assert.Equal("", await Lookup(ServiceFixture.Unique("Onbekend")));
        }

        [Fact]
        public async Task AfdelingenListsActiveSubafdelingen()
        {
            string a = NewAfdeling(out var afdA), uit = NewAfdeling(out var afdUit);
            Sql($"UPDATE \"Afdeling\" SET \"IsActief\" = false WHERE \"AfdelingsId\" = {afdUit}");
            NewPersoneel(afdA, "P", "Sub", true);
            NewPersoneel(afdA, "Q", "Sub", true);
            NewPersoneel(afdA, "P", "", true);
            NewPersoneel(afdUit, "P", "Sub", true);
            var list = (await _service.Get("afdelingen")).Select(r => (string)r[0]).Where(s => s.StartsWith(a) || s.StartsWith(uit));
            // Two people share Subafdeling Sub but it is listed once, the empty Subafdeling adds
            // no entry, and the deactivated Afdeling is missing entirely, together with its
            // Subafdeling.
            Assert.Equal(new[] { a, a + " :: Sub" }, list);
        }

        [Fact]
        public async Task InsertsSkipWrongLengthAndUnknownReferences()
        {
            var x = ServiceFixture.Unique("Skip");
            // Only x+"ok" has the right length. The other two rows are too long and too short,
            // which gives two length errors here.
            await _service.Post("businessunits-insert", new[] { new[] { x + "ok", "1" }, new[] { x, "1", "1" }, new[] { x } });
            // The first row names an unknown Businessunit and the second is short. Each following
            // insert likewise has one unknown reference and one short row, adding one length error
            // per table, so 2 + 1 + 1 + 1 + 1 = 6 length errors.
            await _service.Post("sectoren-insert", new[] { new[] { x, ServiceFixture.Unique("Bu"), "1" }, new[] { x, "1" } });
            await _service.Post("afdelingen-insert", new[] { new[] { x, "K", ServiceFixture.Unique("S"), "", "", "1" }, new[] { x } });
            await _service.Post("personeelsactiviteiten-insert", new[] { new[] { x, "Geen", "", "", "", "", "1" }, new[] { x, "Pauze" } });
            await _service.Post("importkostenplaatsen-insert", new[] { new[] { x, ServiceFixture.Unique("A") }, new[] { x, "" }, new[] { x } });
            // LIKE matches x+"ok" as well, so a count of one means only that row was stored.
            Assert.Equal(1L, Sql($"SELECT count(*) FROM \"Businessunit\" WHERE \"Businessunitnaam\" LIKE '{x}%'"));
            Assert.Equal(0L, Sql($"SELECT (SELECT count(*) FROM \"Sector\" WHERE \"Sectornaam\" = '{x}') + (SELECT count(*) FROM \"Afdeling\" WHERE \"Afdelingsnaam\" = '{x}') + " +
                $"(SELECT count(*) FROM \"Personeelsactiviteit\" WHERE \"Naam\" = '{x}') + (SELECT count(*) FROM \"Importkostenplaats\" WHERE \"Kostenplaats\" = '{x}')"));
            Assert.Equal(6, _service.Log.Logs.Count(l => l.StartsWith("ERROR") && l.Contains("Incorrect length of row") && l.Contains(x)));
        }

        [Fact]
        public async Task UpdatesSkipWrongLengthBadIdAndMissingRecord()
        {
            var x = ServiceFixture.Unique("Skip");
            var afdeling = NewAfdeling(out var afd);
            var sector = NewSector();
            Sql($"UPDATE \"Afdeling\" SET \"SectorId\" = (SELECT \"SectorId\" FROM \"Sector\" WHERE \"Sectornaam\" = '{sector}') WHERE \"AfdelingsId\" = {afd}");
            // The count is taken before and after, because other tests may already have logged
            // this id.
            int NotFound() => _service.Log.Logs.Count(l => l.StartsWith("ERROR") && l.Contains("ID 2147483647 not found"));
            var notFound = NotFound();
            var personeel = NewPersoneel(afd, "P", "Sub", true);
            // BijgewerktDoorGebruiker is cleared so that any accepted Personeel update would show
            // up as tester.
            Sql($"UPDATE \"Personeel\" SET \"BijgewerktDoorGebruiker\" = NULL WHERE \"PersoneelsId\" = {personeel}");
            // Each pair is a route and its correct update row length.
            var routes = new[] { ("businessunits", 3), ("sectoren", 4), ("afdelingen", 7), ("personeelsactiviteiten", 8), ("importkostenplaatsen", 3) };
            foreach (var (route, length) in routes)
            {
                // Builds an id followed by length-1 copies of x. For example, with sectoren,
                // Row("0") is ["0", x, x, x].
                string[] Row(string id) => new[] { id }.Concat(Enumerable.Repeat(x, length - 1)).ToArray();
                // Each route gets a non-numeric id, id 0, int.MaxValue (which no row has), and a
                // row one field short.
                await _service.Post(route + "-update", new[] { Row("abc"), Row("0"), Row("2147483647"), Row(afd.ToString()).Take(length - 1).ToArray() });
            }
            // The sector name is unknown, yet the check below expects Kostenplaats K to be written
            // while the original SectorId stays.
            await _service.Post("afdelingen-update", new[] { new[] { afd.ToString(), afdeling, "K", ServiceFixture.Unique("S"), "", "", "1" } });
            // These rows have an empty Afdeling, id 0, and only five fields. None of them may
            // change the person, which the NULL check below confirms.
            await _service.Post("personeel", new[] { new[] { "", "Sub", null, null, "1", personeel.ToString() }, new[] { afdeling, x, "", "", "1", "0" }, new[] { afdeling, x, "", "", "1" } });

            Assert.Equal(0L, Sql($"SELECT (SELECT count(*) FROM \"Businessunit\" WHERE \"Businessunitnaam\" = '{x}') + (SELECT count(*) FROM \"Sector\" WHERE \"Sectornaam\" = '{x}') + " +
                $"(SELECT count(*) FROM \"Afdeling\" WHERE \"Afdelingsnaam\" = '{x}') + (SELECT count(*) FROM \"Personeelsactiviteit\" WHERE \"Naam\" = '{x}') + " +
                $"(SELECT count(*) FROM \"Importkostenplaats\" WHERE \"Kostenplaats\" = '{x}') + (SELECT count(*) FROM \"Personeel\" WHERE \"Subafdeling\" = '{x}')"));
            Assert.Equal("K " + sector, Sql($"SELECT a.\"Kostenplaats\" || ' ' || s.\"Sectornaam\" FROM \"Afdeling\" a JOIN \"Sector\" s USING (\"SectorId\") WHERE \"AfdelingsId\" = {afd}"));
            Assert.Equal(DBNull.Value, Sql($"SELECT \"BijgewerktDoorGebruiker\" FROM \"Personeel\" WHERE \"PersoneelsId\" = {personeel}"));
            Assert.Equal(15, _service.Log.Logs.Count(l => l.StartsWith("ERROR") && l.Contains(x) && (l.Contains("Incorrect identifier") || l.Contains("Incorrect length"))));
            // One "not found" line per route, five in all, comes from the int.MaxValue rows.
            Assert.Equal(5, NotFound() - notFound);
        }

        private static object Sql(string sql) => ServiceFixture.Scalar(sql);

        /// <summary>
        /// Takes the first four bytes of a new GUID as an int and masks them to 30 bits. The result
        /// is non-negative and at most 1073741823.
        /// </summary>
        private static int Kostenplaats() => BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & 0x3fffffff;

        private static string NewBusinessunit()
        {
            var name = ServiceFixture.Unique("Bu");
            Sql($"INSERT INTO \"Businessunit\" (\"Businessunitnaam\") VALUES ('{name}')");
            return name;
        }

        private static string NewSector()
        {
            var name = ServiceFixture.Unique("Sector");
            Sql($"INSERT INTO \"Sector\" (\"Sectornaam\") VALUES ('{name}')");
            return name;
        }

        internal static string NewAfdeling(out int id)
        {
            var name = ServiceFixture.Unique("Afd");
            // RETURNING makes the scalar query yield the new AfdelingsId.
            id = (int)Sql($"INSERT INTO \"Afdeling\" (\"Afdelingsnaam\") VALUES ('{name}') RETURNING \"AfdelingsId\"");
            return name;
        }

        /// <summary>
        /// The bool is interpolated as True or False, which PostgreSQL accepts as boolean literals.
        /// The first name is always the same, so lookups differ only by surname.
        /// </summary>
        internal static int NewPersoneel(int afdelingsId, string achternaam, string subafdeling, bool actief) =>
            (int)Sql($"INSERT INTO \"Personeel\" (\"Achternaam\", \"Voornaam\", \"AfdelingsId\", \"Subafdeling\", \"IsActief\") VALUES ('{achternaam}', 'Jan', {afdelingsId}, '{subafdeling}', {actief}) RETURNING \"PersoneelsId\"");
    }
}
