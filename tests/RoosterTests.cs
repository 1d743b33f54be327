/*
 * Tests the roster and activity routes and exposes internal static helpers that RuleTests imports
 * with using static. Rostered posts a department roster for a new employee, then polls with
 * WaitFor until quarter rows exist, because they can appear after the POST has returned. The tests
 * then book activities and read the rows back. Count and Insert run raw SQL through
 * ServiceFixture.Scalar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZenviVik.Tests
{
    [Collection("Service")]
    public class RoosterTests
    {
        internal const string Datum = "2031-03-03";
        private readonly ServiceFixture _service;

        public RoosterTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// The argument is everything after "FROM", including joins and the WHERE clause.
        /// </summary>
        internal static long Count(string sql) => Convert.ToInt64(ServiceFixture.Scalar("SELECT count(*) FROM " + sql));

        /// <summary>
        /// The statement must end in a RETURNING clause that yields one integer. RuleTests returns
        /// 0 where it needs no id.
        /// </summary>
        internal static int Insert(string sql) => Convert.ToInt32(ServiceFixture.Scalar("INSERT INTO " + sql));

        /// <summary>
        /// A null nummer is interpolated as an empty string, not as NULL.
        /// </summary>
        internal static int Afdeling(string naam, string nummer = null) =>
            Insert($"\"Afdeling\" (\"Afdelingsnaam\", \"AfdelingsnummerX\") VALUES ('{naam}', '{nummer}') RETURNING \"AfdelingsId\"");

        internal static int Medewerker(int afdelingsId, int? compasNr = null) =>
            Insert($"\"Personeel\" (\"Achternaam\", \"Voornaam\", \"AfdelingsId\", \"CompasNr\") VALUES ('{ServiceFixture.Unique("Test")}', 'Sam', {afdelingsId}, {compasNr?.ToString() ?? "NULL"}) RETURNING \"PersoneelsId\"");

        /// <summary>
        /// Returns a row of exactly cells strings, with the head values first. For example, Row(86,
        /// id, Datum, "08:00", "12:00") fills five cells and leaves 81 empty.
        /// </summary>
        internal static string[] Row(int cells, params object[] head)
        {
            var row = Enumerable.Repeat("", cells).ToArray();
            Array.Copy(head.Select(x => x.ToString()).ToArray(), row, head.Length);
            return row;
        }

        /// <summary>
        /// Checks up to 300 times, 100 ms apart (about 30 seconds), then asserts once more so a
        /// timeout fails the test.
        /// </summary>
        internal static async Task WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }

        /// <summary>
        /// The LEFT JOIN keeps quarters without an activity, so the count without a name counts
        /// every quarter of the employee.
        /// </summary>
        internal static long Geboekt(int id, string activiteit = null) => Count(
            $"\"Personeelskwartier\" k LEFT JOIN \"Personeelsactiviteit\" a USING (\"PersoneelsactiviteitId\") WHERE \"PersoneelsId\" = {id}" +
            (activiteit == null ? "" : $" AND a.\"Naam\" = '{activiteit}'"));

        // Rosters one new employee 08:00-12:00 on Datum through the route and waits for the normalization to add the quarters.
        internal static async Task<(string Afdeling, int Id)> Rostered(ServiceFixture service)
        {
            var afdeling = ServiceFixture.Unique("Afd");
            var id = Medewerker(Afdeling(afdeling));
            await service.Post("rooster-afdeling", new[] { Row(86, id), Row(86, id, Datum, "08:00", "12:00") });
            await WaitFor(() => Geboekt(id) > 0);
            return (afdeling, id);
        }

        [Fact]
        public async Task RoosterAfdelingPostIsReturnedAndNormalized()
        {
            var (afdeling, id) = await Rostered(_service);
            // 08:00-12:00 is quarters 33 to 48, which is 16 quarters on Datum.
            Assert.Equal(16, Geboekt(id));
            Assert.Equal(16, Count($"\"Personeelskwartier\" WHERE \"PersoneelsId\" = {id} AND \"KwartierId\" BETWEEN 33 AND 48 AND \"Datum\" = '{Datum}'"));
            var row = Assert.Single(await _service.Get("rooster-afdeling", new { afdeling, datum = Datum }));
            // 87 cells: roster start and end at 2 and 3, and the PersoneelsId at 86.
            Assert.Equal(87, row.Count());
            Assert.Equal(new[] { "08:00", "12:00", null }, new[] { (string)row[2], (string)row[3], (string)row[4] });
            Assert.Equal(id, (int)row[86]);
        }

        [Fact]
        public async Task ActiviteitenIndividueelBooksAndShows()
        {
            var (_, id) = await Rostered(_service);
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Opleiding", Datum, "09:00", "10:00") });
            // 09:00-10:00 covers quarters 37-40.
            Assert.Equal(4, Geboekt(id, "Opleiding"));
            var rows = await _service.Get("activiteiten-individueel", new { personeelsId = id, datum = Datum });
            // The first row carries the roster times, and each activity has its own row.
            Assert.Equal(new[] { "08:00", "12:00" }, new[] { (string)rows[0][1], (string)rows[0][2] });
            var opleiding = rows.Single(r => (string)r[0] == "Opleiding");
            Assert.Equal(new[] { "09:00", "10:00", null }, new[] { (string)opleiding[1], (string)opleiding[2], (string)opleiding[3] });
            // An unknown employee id yields a single empty row.
            Assert.Equal("[[]]", (await _service.Get("activiteiten-individueel", new { personeelsId = -id, datum = Datum })).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task PauzeplannerBooksAndShows()
        {
            var (afdeling, id) = await Rostered(_service);
            await _service.Post("pauzeplanner", new[] { Row(87, id, "Lunchpauze", Datum, "10:00", "10:30") });
            // 10:00-10:30 is two quarters.
            Assert.Equal(2, Geboekt(id, "Lunchpauze"));
            var row = Assert.Single(await _service.Get("pauzeplanner", new { afdeling, activiteit = "Lunchpauze", datum = Datum }));
            Assert.Equal(new[] { "10:00", "10:30", null }, new[] { (string)row[3], (string)row[4], (string)row[5] });
            Assert.Equal(id, (int)row[87]);
        }

        [Fact]
        public async Task ActiviteitenAfdelingShowsBookedActivity()
        {
            var (afdeling, id) = await Rostered(_service);
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Verlof", Datum, "11:00", "12:00") });
            var row = Assert.Single(await _service.Get("activiteiten-afdeling", new { afdeling, activiteit = "Verlof", datum = Datum }));
            // The name cell must not carry the "(*)" marker.
            Assert.DoesNotContain("(*)", (string)row[0]);
            Assert.Equal(new[] { "11:00", "12:00" }, new[] { (string)row[3], (string)row[4] });
            // The employee is still listed for Ziek, with no start time because nothing is booked.
            row = Assert.Single(await _service.Get("activiteiten-afdeling", new { afdeling, activiteit = "Ziek", datum = Datum }));
            Assert.Null((string)row[3]);
        }
    }
}
