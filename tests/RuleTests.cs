/*
 * Checks the quarter rules directly, through the Kwartieren helper and
 * PersoneelskwartierenManager.NormalizeJob, and through the activity and roster routes. It reuses
 * RoosterTests' helpers and Datum. The tests cover the time-to-quarter maps, how overlapping
 * activity bookings replace each other, and what normalization does with quarters inside and
 * outside the roster. They also check that bad roster rows are skipped while valid days are
 * updated or removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalvotraApiDb.EntityClasses;
using Xunit;
using ZenviVik.BusinessLogic;
using ZenviVik.Helpers;
using ZenviVik.Models;
using static ZenviVik.Tests.RoosterTests;

namespace ZenviVik.Tests
{
    [Collection("Service")]
    public class RuleTests
    {
        private const string Dinsdag = "2031-03-04";
        private readonly ServiceFixture _service;

        public RuleTests(ServiceFixture service) => _service = service;

        private static void Rooster(int id, string datum, int start, int eind) =>
            Insert($"\"Personeelsrooster\" (\"PersoneelsId\", \"Datum\", \"StarttijdId\", \"EindtijdId\") VALUES ({id}, '{datum}', {start}, {eind}) RETURNING 0");

        /// <summary>
        /// min() over no matching rows still returns one row with NULL, so a name that matches
        /// nothing inserts a quarter without an activity.
        /// </summary>
        private static void Kwartier(int id, string datum, int kwartier, string activiteit, bool overwerk = false) =>
            Insert($"\"Personeelskwartier\" (\"PersoneelsId\", \"Datum\", \"KwartierId\", \"PersoneelsactiviteitId\", \"IsOverwerk\") " +
                   $"SELECT {id}, '{datum}', {kwartier}, min(\"PersoneelsactiviteitId\"), {overwerk} FROM \"Personeelsactiviteit\" WHERE \"Naam\" = '{activiteit}' RETURNING 0");

        private static long Op(int id, string datum, string where) =>
            Count($"\"Personeelskwartier\" WHERE \"PersoneelsId\" = {id} AND \"Datum\" = '{datum}' AND {where}");

        /// <summary>
        /// Runs the normalization job directly for one department, starting at Datum.
        /// </summary>
        private static Task Normalize(int afdelingsId) => PersoneelskwartierenManager.NormalizeJob(
            new NormalizePersoneelskwartierenInputModel { AfdelingsId = afdelingsId, StartDate = DateTime.Parse(Datum) }, CancellationToken.None);

        [Fact]
        public void KwartierenMapTimesAndClampToRooster()
        {
            // Quarter n begins at (n-1)*15 minutes and ends 15 minutes later. So 00:00 only begins
            // a quarter and 24:00 only ends one.
            Assert.Equal(1, Kwartieren.BeginTijdstippen["00:00"]);
            Assert.Equal(96, Kwartieren.BeginTijdstippen["23:45"]);
            Assert.False(Kwartieren.BeginTijdstippen.ContainsKey("24:00"));
            Assert.Equal(1, Kwartieren.EindTijdstippen["00:15"]);
            Assert.Equal(96, Kwartieren.EindTijdstippen["24:00"]);
            Assert.False(Kwartieren.EindTijdstippen.ContainsKey("00:00"));
            Assert.True(Kwartieren.LooksLikeTimePair("08:00", "16:00"));
            Assert.False(Kwartieren.LooksLikeTimePair("8:00", "16:00"));
            Assert.False(Kwartieren.LooksLikeTimePair("08:00", null));
            // 08:00-12:00 is 33-48. A roster of 37-44 narrows it to 37-44, while a roster without
            // an EindtijdId leaves it unchanged.
            Assert.Equal((33, 48), Kwartieren.GetKwartierRange("08:00", "12:00", null));
            var rooster = new PersoneelsroosterEntity { StarttijdId = 37, EindtijdId = 44 };
            Assert.Equal((37, 44), Kwartieren.GetKwartierRange("08:00", "12:00", rooster));
            Assert.Equal((33, 48), Kwartieren.GetKwartierRange("08:00", "12:00", new PersoneelsroosterEntity { StarttijdId = 37 }));
            // (0, 0) means no range: the times lie outside the roster, are not on a quarter
            // boundary, or are reversed.
            Assert.Equal((0, 0), Kwartieren.GetKwartierRange("12:00", "16:00", rooster));
            Assert.Equal((0, 0), Kwartieren.GetKwartierRange("08:10", "12:00", null));
            Assert.Equal((0, 0), Kwartieren.GetKwartierRange("12:00", "08:00", null));
        }

        [Fact]
        public async Task BookingRespectsPriorityAndClearsEmptiedActivity()
        {
            var (afdeling, id) = await Rostered(_service);
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Opleiding", Datum, "09:00", "10:00") });
            // Productief 07:00-13:00 is clamped to the 33-48 roster and doesn't replace Opleiding:
            // 16 - 4 = 12.
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Productief", Datum, "07:00", "13:00") });
            Assert.Equal(4, Geboekt(id, "Opleiding"));
            Assert.Equal(12, Geboekt(id, "Productief"));
            // Ziek 09:30-10:30 (39-42) replaces two Opleiding and two Productief quarters.
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Ziek", Datum, "09:30", "10:30") });
            Assert.Equal(2, Geboekt(id, "Opleiding"));
            Assert.Equal(10, Geboekt(id, "Productief"));
            Assert.Equal(4, Geboekt(id, "Ziek"));
            // An empty first time pair clears Ziek. Its four quarters are left without activity,
            // and the second pair books nothing.
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Ziek", Datum, "", "", "08:00", "09:00") });
            Assert.Equal(0, Geboekt(id, "Ziek"));
            Assert.Equal(4, Op(id, Datum, "\"PersoneelsactiviteitId\" IS NULL"));
            // The Opleiding row with no times leaves its two quarters, and the 86-cell Verlof row
            // is skipped.
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Opleiding", Datum), Row(86, id, "Verlof", Datum, "08:00", "12:00") });
            Assert.Equal(2, Geboekt(id, "Opleiding"));
            Assert.Equal(0, Geboekt(id, "Verlof"));
            // Rows apply in order: Verlof takes 33-36, then Ziek takes 33-34 back from it.
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Verlof", Datum, "08:00", "09:00"), Row(87, id, "Ziek", Datum, "08:00", "08:30") });
            Assert.Equal(2, Geboekt(id, "Ziek"));
            Assert.Equal(2, Geboekt(id, "Verlof"));
            var lijnen = (await _service.Get("lijnen", new { afdeling })).Select(r => (int)r[3]).ToArray();
            // Empties quarters 45-48, putting 45-46 on the first line and 47-48 on the second.
            ServiceFixture.Scalar($"UPDATE \"Personeelskwartier\" SET \"PersoneelsactiviteitId\" = NULL, \"LijnId\" = CASE WHEN \"KwartierId\" <= 46 THEN {lijnen[0]} ELSE {lijnen[1]} END WHERE \"PersoneelsId\" = {id} AND \"KwartierId\" >= 45");
            await _service.Post("activiteiten-individueel", new[] { Row(87, id, "Productief", Datum, "11:00", "12:00") });
            // Exactly the two quarters on the second line must get the activity and keep their
            // line.
            Assert.Equal(2, Op(id, Datum, $"\"LijnId\" = {lijnen[1]} AND \"PersoneelsactiviteitId\" IS NOT NULL"));
        }

        [Fact]
        public async Task NormalizationMarksOverwerkRemovesAndAddsQuarters()
        {
            var afdelingsId = Afdeling(ServiceFixture.Unique("Overwerk"));
            var id = Medewerker(afdelingsId);
            Rooster(id, Datum, 33, 48);
            // Quarter 29 lies outside the 33-48 roster, 33 is wrongly flagged overwerk, and 49 and
            // 53 lie outside with Lunchpauze and no activity. On Dinsdag, which has no roster,
            // there are Opleiding at 41 and Productief at 40.
            Kwartier(id, Datum, 29, "Productief");
            Kwartier(id, Datum, 33, "Productief", true);
            Kwartier(id, Datum, 49, "Lunchpauze");
            Kwartier(id, Datum, 53, null);
            Kwartier(id, Dinsdag, 41, "Opleiding");
            Kwartier(id, Dinsdag, 40, "Productief");
            await Normalize(afdelingsId);
            // 17 quarters remain: 33-48 added or kept without overwerk, plus 29 flagged overwerk.
            // On Dinsdag, only the Productief quarter 40 remains, as overwerk.
            Assert.Equal(17, Op(id, Datum, "true"));
            Assert.Equal(16, Op(id, Datum, "\"KwartierId\" BETWEEN 33 AND 48 AND NOT \"IsOverwerk\""));
            Assert.Equal(1, Op(id, Datum, "\"KwartierId\" = 29 AND \"IsOverwerk\""));
            Assert.Equal(1, Op(id, Dinsdag, "true"));
            Assert.Equal(1, Op(id, Dinsdag, "\"KwartierId\" = 40 AND \"IsOverwerk\""));
        }

        [Fact]
        public async Task RoosterPostSkipsBadRowsAndUpdatesOrRemovesDays()
        {
            var afdelingsId = Afdeling(ServiceFixture.Unique("Rooster"));
            var a = Medewerker(afdelingsId);
            var b = Medewerker(afdelingsId);
            for (var d = 3; d <= 5; d++) Rooster(b, $"2031-03-0{d}", 33, 48);
            // Rows with 85 cells or an empty id are skipped. Employee b's pairs apply to
            // consecutive days from Datum. 10:00-12:00 updates Datum to 41-48, and the empty pair
            // and the misaligned 08:10 pair remove the next two days. 06:00-07:00 adds 2031-03-06
            // as quarters 25-28.
            await _service.Post("rooster-afdeling", new[]
            {
                Row(85, a, Datum, "08:00", "16:00"),
                Row(86, "", "", "08:00", "16:00"),
                Row(86, b, Datum, "10:00", "12:00", "", "", "08:10", "12:00", "06:00", "07:00")
            });
            Assert.Equal(0, Count($"\"Personeelsrooster\" WHERE \"PersoneelsId\" = {a}"));
            Assert.Equal(2, Count($"\"Personeelsrooster\" WHERE \"PersoneelsId\" = {b}"));
            Assert.Equal(1, Count($"\"Personeelsrooster\" WHERE \"PersoneelsId\" = {b} AND \"Datum\" = '{Datum}' AND \"StarttijdId\" = 41 AND \"EindtijdId\" = 48"));
            Assert.Equal(1, Count($"\"Personeelsrooster\" WHERE \"PersoneelsId\" = {b} AND \"Datum\" = '2031-03-06' AND \"StarttijdId\" = 25 AND \"EindtijdId\" = 28"));
        }
    }
}
