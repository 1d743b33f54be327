/*
 * Integration tests that call the planning routes through ServiceFixture's Get and Post, seed and
 * inspect the database with raw SQL, and compare the JSON rows the routes return. Each test
 * creates its own department with a unique name, so tests that share the database don't collide.
 * The private helpers at the end insert employees, orders, quarter bookings and line plans.
 * LijnIds depends on the lijnen GET, which the first test shows creates 25 lines for a department.
 * Quarter 33 starts at 08:00 and quarter 40 ends at 10:00, and the expected strings rely on this
 * numbering.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZenviVik.Tests
{
    /// <summary>
    /// Puts the class in the "Service" xUnit collection, so its tests don't run in parallel with
    /// other classes in that collection and share the ServiceFixture passed to the constructor.
    /// </summary>
    [Collection("Service")]
    public class PlanningTests
    {
        /// <summary>
        /// Fixed planning day. Olp and PlanRow always write this date, so requests must use it to
        /// see their rows.
        /// </summary>
        private const string Dag = "2030-01-07";
        private readonly ServiceFixture _service;

        public PlanningTests(ServiceFixture service) => _service = service;

        [Fact]
        public async Task LijnenGetCreatesNamedLijnenAndPostRenames()
        {
            var (afdId, afd) = Afdeling();
            var rows = await _service.Get("lijnen", new { afdeling = afd });
            // Rows come back in position order. Column 1 holds the name and column 3 holds the
            // LijnId as a string, which the POST rows and LijnIds reuse.
            Assert.Equal(Enumerable.Range(1, 25).Select(i => "Lijn " + i), rows.Select(r => (string)r[1]));
            Assert.Equal(25L, Scalar($"SELECT count(*) FROM \"Lijn\" WHERE \"AfdelingsId\" = {afdId}"));
            // A POST row is position, name, LijnId, department name. Here position 3 is renamed
            // Inpak.
            await _service.Post("lijnen", new[] { new[] { "3", "Inpak", (string)rows[2][3], afd } });
            Assert.Equal("Inpak", Scalar($"SELECT \"Lijnnaam\" FROM \"Lijn\" WHERE \"LijnId\" = {rows[2][3]}"));
            // Inserts a second line at position 3 directly into the table, so the next GET finds
            // two lines sharing one position.
            var extra = Id($"INSERT INTO \"Lijn\" (\"Lijnnaam\", \"LijnPositie\", \"AfdelingsId\", \"DatumBijgewerkt\") VALUES ('Extra', 3, {afdId}, timezone('UTC', now())) RETURNING \"LijnId\"");
            var p = Personeel(afdId);
            // Books quarter 33 on the original position-3 line and quarter 34 on the extra line,
            // so both lines have a booking before the next GET.
            Kwartieren(p, Dag, 33, 33, lijn: rows[2][3].ToString());
            Kwartieren(p, Dag, 34, 34, lijn: extra.ToString());
            // Deleting position 25 checks that the GET fills a missing position again with its
            // default name.
            Scalar($"DELETE FROM \"Lijn\" WHERE \"AfdelingsId\" = {afdId} AND \"LijnPositie\" = 25");
            rows = await _service.Get("lijnen", new { afdeling = afd });
            Assert.Equal(new[] { "Extra", "Lijn 25" }, new[] { (string)rows[2][1], (string)rows[24][1] });
            // Both quarters must point at Extra, the line kept at position 3, so the booking on
            // the other position-3 line has to follow it.
            Assert.Equal(2L, Scalar($"SELECT count(*) FROM \"Personeelskwartier\" WHERE \"PersoneelsId\" = {p} AND \"LijnId\" = {extra}"));
        }

        [Fact]
        public async Task LijnenPostSkipsBadRowsAndKeepsNamesUnique()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            // Each row is judged on its own. The duplicate Pers at position 2 becomes "Pers (Lijn
            // 2)", and the empty name keeps "Lijn 3". Position 26 with no LijnId creates no line,
            // and the three-cell row is ignored, so the count stays 25.
            await _service.Post("lijnen", new[]
            {
                new[] { "1", "Pers", ids[0], afd }, new[] { "2", "Pers", ids[1], afd }, new[] { "3", "", ids[2], afd },
                new[] { "26", "Buiten", "", afd }, new[] { "4", "Kort", ids[3] },
            });
            Assert.Equal("Pers|Pers (Lijn 2)|Lijn 3|Lijn 4", Scalar($"SELECT string_agg(\"Lijnnaam\", '|' ORDER BY \"LijnPositie\") FROM \"Lijn\" WHERE \"AfdelingsId\" = {afdId} AND \"LijnPositie\" <= 4"));
            Assert.Equal(25L, Scalar($"SELECT count(*) FROM \"Lijn\" WHERE \"AfdelingsId\" = {afdId}"));
        }

        [Fact]
        public async Task OrdersPostUpdatesOrderAndWerkafdelingenByKostenplaats()
        {
            var (planId, plan) = Afdeling();
            // The work department is tied to the order only by this shared Kostenplaats. The order
            // itself belongs to the planning department.
            var kp = ServiceFixture.Unique("KP");
            var (_, werk) = Afdeling(kp);
            var nr = Order(planId);
            // The cells are number, remark, action, Kostenplaats, three numbers, start date, end
            // date and a lowercase status. The two-cell row must be ignored without failing the
            // request.
            await _service.Post("orders", new[] { new[] { nr, "Opm", "Actie", kp, "10", "0.5", "5", "2030-01-01", "2030-01-31", "actief" }, new[] { nr, "Kort" } });
            var row = (await _service.Get("orders", new { afdeling = werk })).Single();
            // Columns 1 to 8: 10 and 0.5 come back as 10.0 and 0.5, and columns 2 and 5 stay null.
            Assert.Equal($"\"{nr}\",null,\"Opm\",\"Actie\",null,\"{kp}\",10.0,0.5", string.Join(",", row.Skip(1).Take(8).Select(Json)));
            Assert.Equal("Actief", (string)row[12]);
            // With an empty Kostenplaats, the order leaves the work department's list but stays
            // listed under its own department.
            await _service.Post("orders", new[] { new[] { nr, "Opm", "Actie", "", "10", "0.5", "5", "2030-01-01", "2030-01-31", "Actief" } });
            Assert.Empty(await _service.Get("orders", new { afdeling = werk }));
            Assert.Single(await _service.Get("orders", new { afdeling = plan }));
            // An empty start date and the unparseable end date "x" both leave the dates NULL.
            // count() skips NULLs, so the sum is 0.
            await _service.Post("orders", new[] { new[] { nr, "Opm", "Actie", "", "10", "0.5", "5", "", "x", "Actief" } });
            Assert.Equal(0L, Scalar($"SELECT count(\"StartDatum\") + count(\"EindDatum\") FROM \"Order\" WHERE \"Ordernummer\" = '{nr}'"));
        }

        [Fact]
        public async Task OrdersBeschikbareUrenCountsQuartersPerDayWithoutPauze()
        {
            var (afdId, afd) = Afdeling();
            var p = Personeel(afdId);
            // Eight quarters without activity (08:00-10:00) give 2 hours. The two Lunchpauze
            // quarters add nothing, and four Opleiding quarters on the next day give 1 hour.
            Kwartieren(p, Dag, 33, 40);
            Kwartieren(p, Dag, 41, 42, "Lunchpauze");
            Kwartieren(p, "2030-01-08", 33, 36, "Opleiding");
            var row = (await _service.Get("orders-beschikbare-uren", new { afdeling = afd, datum = Dag })).Single();
            // The row holds 42 values. The first three are Dag, the next day and the day after, as
            // the 2, 1, 0 check shows.
            Assert.Equal(42, row.Count());
            Assert.Equal(new[] { 2m, 1m, 0m }, row.Take(3).Select(x => (decimal)x));
        }

        [Fact]
        public async Task OrderregistratieListsActiveOrdersAndPostsStatus()
        {
            var (afdId, afd) = Afdeling();
            var nr = Order(afdId);
            // A Gereed order in the same department must stay out of the list, which is why Single
            // succeeds.
            Order(afdId, "Gereed");
            var row = (await _service.Get("orderregistratie-orders", new { afdeling = afd, sortKey = "datum" })).Single();
            Assert.Equal(nr, (string)row[3]);
            var id = (string)row[12];
            // POST rows are status then OrderId, taken from column 12. The one-cell row and the
            // row with OrderId 0 must change nothing.
            await _service.Post("orderregistratie-orders", new[] { new[] { "Gereed", id }, new[] { "Actief" }, new[] { "Actief", "0" } });
            Assert.Equal("Gereed", Scalar($"SELECT \"Status\" FROM \"Order\" WHERE \"OrderId\" = {id}"));
            Assert.Empty(await _service.Get("orderregistratie-orders", new { afdeling = afd }));
        }

        [Fact]
        public async Task OrderlijnplanningPlansOrderOnLijn()
        {
            var (afdId, afd) = Afdeling();
            var nr = Order(afdId);
            var row = (await _service.Get("orderlijnplanning", new { afdeling = afd, datum = Dag })).Single();
            // Seven leading cells, then three cells for each of the 25 lines. Position p has its
            // start at 8 + 3(p-1) and its end at 9 + 3(p-1), so position 2 uses 11 and 12.
            Assert.Equal(7 + 75, row.Count());
            await _service.Post("orderlijnplanning", new[] { PlanRow(afd, nr, 2, "08:00", "10:00") });
            row = (await _service.Get("orderlijnplanning", new { afdeling = afd, datum = Dag })).Single();
            Assert.Equal("\"08:00\",\"10:00\"", string.Join(",", row.Skip(11).Take(2).Select(Json)));
            // 08:00-10:00 is stored as quarters 33 to 40.
            Assert.Equal("33-40", Scalar($"SELECT string_agg(\"StarttijdId\" || '-' || \"EindtijdId\", ',') FROM \"Orderlijnplanning\" o JOIN \"Order\" USING (\"OrderId\") WHERE \"Ordernummer\" = '{nr}'"));
        }

        [Fact]
        public async Task OrderlijnplanningSkipsStilstandAndOldOrdersAndEmptyCellsDelete()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            // An order that ended 2030-01-06, before Dag, must not be listed, so the GET still
            // yields a single row.
            Order(afdId, eind: "2030-01-06");
            // The second row is cut to 52 cells, one short of the 53 that PlanRow builds, and its
            // position-2 times must not be saved.
            await _service.Post("orderlijnplanning", new[] { PlanRow(afd, nr, 1, "08:00", "09:00"), PlanRow(afd, nr, 2, "07:00", "09:00").Take(52).ToArray() });
            Olp(nr, ids[2], 33, 36, "Storing");
            var row = (await _service.Get("orderlijnplanning", new { afdeling = afd, datum = Dag })).Single();
            // Cells 8 to 14 are position 1's start and end, then position 2's three cells and
            // position 3's first two, which are all null.
            Assert.Equal("\"08:00\",\"09:00\",null,null,null,null,null", string.Join(",", row.Skip(8).Take(7).Select(Json)));
            await _service.Post("orderlijnplanning", new[] { PlanRow(afd, nr, 1, "", "") });
            Assert.Equal("Storing", Scalar($"SELECT string_agg(s.\"Naam\", ',') FROM \"Orderlijnplanning\" o JOIN \"Lijnstatus\" s USING (\"LijnstatusId\") WHERE \"LijnId\" IN ({ids[0]}, {ids[1]}, {ids[2]})"));
        }

        [Fact]
        public async Task StilstandAdministratiePostsStilstandPerLijn()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            Olp(nr, ids[0], 33, 48);
            // Eleven cells: LijnId, date, then three status/start/end triples, of which only the
            // first is filled.
            await _service.Post("stilstand-administratie", new[] { new[] { ids[0], Dag, "Storing", "09:00", "09:30", "", "", "", "", "", "" } });
            var row = (await _service.Get("stilstand-administratie", new { afdeling = afd, datum = Dag })).First();
            // Position, line name, order number, the order's planned 08:00-12:00 (quarters 33-48),
            // the posted Storing 09:00-09:30 in the first triple, nulls for the rest, and the
            // LijnId last.
            Assert.Equal($"[1,\"Lijn 1\",\"{nr}\",null,\"08:00\",\"12:00\",null,\"Storing\",\"09:00\",\"09:30\",null,null,null,null,null,null,null,null,null,{ids[0]}]", Json(row));
        }

        [Fact]
        public async Task StilstandAdministratieUpdatesBestMatchSkipsInvalidAndDeletesCleared()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            Olp(nr, ids[0], 33, 48);
            // Builds an 11-cell row of LijnId, Dag and the given cells, padded with empty strings
            // to nine. Take(10) below leaves one cell short.
            string[] Row(string lijn, params string[] cells) => new[] { lijn, Dag }.Concat(cells).Concat(Enumerable.Repeat("", 9 - cells.Length)).ToArray();
            await _service.Post("stilstand-administratie", new[] { Row(ids[0], "Storing", "09:00", "09:30") });
            // Stilstand rows are Orderlijnplanning rows without an OrderId. This one was created
            // from 09:00-09:30.
            var id = Scalar($"SELECT \"OrderlijnplanningId\" FROM \"Orderlijnplanning\" WHERE \"LijnId\" = {ids[0]} AND \"OrderId\" IS NULL");
            await _service.Post("stilstand-administratie", new[]
            {
                Row(ids[0], "Storing", "09:00", "10:00", "Wacht op materiaal", "11:00", "11:15", "Storing", "11:00", "10:00"),
                Row("0", "Storing", "09:00", "10:00"), Row(ids[1], "Storing", "09:00").Take(10).ToArray(),
            });
            var stilstand = $"SELECT string_agg(\"OrderlijnplanningId\" || ':' || \"StarttijdId\" || '-' || \"EindtijdId\", ',' ORDER BY \"StarttijdId\") FROM \"Orderlijnplanning\" WHERE \"LijnId\" IN ({ids[0]}, {ids[1]}) AND \"OrderId\" IS NULL";
            // 09:00-10:00 is quarters 37-40 and must update the existing row under its same id.
            // 11:00-11:15 is the single quarter 45. The inverted triple adds nothing, so exactly
            // two rows remain.
            Assert.StartsWith($"{id}:37-40,", (string)Scalar(stilstand));
            Assert.EndsWith(":45-45", (string)Scalar(stilstand));
            Assert.Equal(2, ((string)Scalar(stilstand)).Split(',').Length);
            await _service.Post("stilstand-administratie", new[] { Row(ids[0]) });
            Assert.Equal(DBNull.Value, Scalar(stilstand));
            Assert.Equal(1L, Scalar($"SELECT count(*) FROM \"Orderlijnplanning\" WHERE \"LijnId\" = {ids[0]}"));
        }

        [Fact]
        public async Task UrenplanningAssignsLijnenAndOverwerk()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var p = Personeel(afdId);
            // Roster 08:00-10:00 (quarters 33-40) with matching quarters that have no activity.
            Scalar($"INSERT INTO \"Personeelsrooster\" (\"PersoneelsId\", \"Datum\", \"StarttijdId\", \"EindtijdId\") VALUES ({p}, '{Dag}', 33, 40)");
            Kwartieren(p, Dag, 33, 40);
            var row = (await _service.Get("urenplanning", new { afdeling = afd, datum = Dag })).Single();
            Assert.Equal($"\"08:00\",\"10:00\",2.0", string.Join(",", row.Skip(2).Take(3).Select(Json)));
            // Quarter k sits in column 6 + k. An unbooked quarter reads -1, and a booked quarter
            // without a line reads 0. Columns 103 and 104 hold PersoneelsId and AfdelingsId.
            Assert.Equal(new[] { -1, 0, 0 }, new[] { 32, 33, 40 }.Select(n => (int)row[6 + n]));
            Assert.Equal(new[] { p, afdId }, row.Skip(103).Select(x => (int)x));
            // cells[i] is quarter i + 1 and holds a line position. Quarters 33 and 34 go to
            // position 2, and quarter 41, outside the 33-40 roster, goes to position 3.
            var cells = Enumerable.Repeat("", 96).ToArray();
            cells[32] = cells[33] = "2";
            cells[40] = "3";
            await _service.Post("urenplanning", new[] { new[] { p.ToString(), afdId.ToString(), Dag }.Concat(cells).ToArray() });
            // Quarter 35 was posted empty and has no line. Only quarter 41 is overwerk, because it
            // falls outside the roster.
            Assert.Equal($"33:{ids[1]}:false,34:{ids[1]}:false,35::false,41:{ids[2]}:true", Scalar($"SELECT string_agg(\"KwartierId\" || ':' || coalesce(\"LijnId\"::text, '') || ':' || \"IsOverwerk\", ',' ORDER BY \"KwartierId\") FROM \"Personeelskwartier\" WHERE \"PersoneelsId\" = {p} AND \"KwartierId\" IN (33, 34, 35, 41)"));
        }

        [Fact]
        public async Task UrenplanningCellsForActiviteitOtherAfdelingAndClearedOverwerk()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var andere = await LijnIds(Afdeling().Naam);
            var p = Personeel(afdId);
            Kwartieren(p, Dag, 33, 36);
            Kwartieren(p, Dag, 37, 37, "Lunchpauze");
            Kwartieren(p, Dag, 38, 38, "Leegloop");
            Kwartieren(p, Dag, 41, 41, lijn: ids[0], overwerk: true);
            var cells = Enumerable.Repeat("", 96).ToArray();
            // A line of another department is written as its LijnId times 100 and read back the
            // same way in column 6 + 33.
            cells[32] = (int.Parse(andere[0]) * 100).ToString();
            // Quarters 34 and 37 get position 1. Quarter 37 already holds Lunchpauze, and the
            // trailing two-cell row must be skipped.
            cells[33] = cells[36] = "1";
            await _service.Post("urenplanning", new[] { new[] { p.ToString(), afdId.ToString(), Dag }.Concat(cells).ToArray(), new[] { p.ToString(), afdId.ToString() } });
            var row = (await _service.Get("urenplanning", new { afdeling = afd, datum = Dag })).Single();
            Assert.Equal("1.25,0.25,1.0", string.Join(",", row.Skip(4).Take(3).Select(Json)));
            // Quarter 37 keeps Lunchpauze and reads -1 like the Leegloop quarter 38, so a line
            // position doesn't replace an activity. Quarter 41's empty cell leaves it unbooked.
            Assert.Equal(new[] { int.Parse(andere[0]) * 100, 1, 0, -1, -1, -1 }, new[] { 33, 34, 35, 37, 38, 41 }.Select(n => (int)row[6 + n]));
            Assert.Equal(0L, Scalar($"SELECT count(*) FROM \"Personeelskwartier\" WHERE \"PersoneelsId\" = {p} AND \"IsOverwerk\""));
        }

        [Fact]
        public async Task UrenplanningLijnenShowsPlannedOrdersAndHoursSortedByName()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            Olp(nr, ids[1], 33, 42);
            Scalar($"UPDATE \"Lijn\" SET \"Lijnnaam\" = 'Aa' WHERE \"LijnId\" = {ids[4]}");
            var rows = await _service.Get("urenplanning-lijnen", new { afdeling = afd, datum = Dag });
            Assert.Equal(25, rows.Count);
            // Rows are sorted by name, so the renamed position 5 comes first. A line with no plan
            // has an empty order string and null hours.
            Assert.Equal("[5,\"Aa\",\"\",null]", Json(rows[0]));
            Assert.Equal($"[2,\"Lijn 2\",\"{nr}\",2.5]", Json(rows.Single(r => (int)r[0] == 2)));
        }

        [Fact]
        public async Task UrenVolgensRoosterCountsRoostertijdPerDay()
        {
            var (afdId, _) = Afdeling();
            var p = Personeel(afdId);
            Kwartieren(p, "2030-01-06", 33, 36);
            Kwartieren(p, Dag, 33, 40);
            Kwartieren(p, Dag, 41, 42, "Lunchpauze");
            Kwartieren(p, "2030-01-08", 33, 36, "Opleiding");
            var row = (await _service.Get("uren-volgens-rooster", new { datum = Dag, personeelsId = p })).Single();
            // 84 values. Dag is at index 0 with 2.0, since Lunchpauze is excluded. Index 2 holds
            // 1.0 from the next day's Opleiding, and index 4 holds 0.0. The 2030-01-06 quarters
            // don't count.
            Assert.Equal(84, row.Count());
            Assert.Equal("2.0,null,1.0,null,0.0", string.Join(",", row.Take(5).Select(Json)));
            // Without a personeelsId, the route returns one empty row.
            Assert.Empty((await _service.Get("uren-volgens-rooster", new { datum = Dag })).Single());
        }

        [Fact]
        public async Task BoekingslijstGroupsQuartersPerLijnAndOrder()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            var p = Personeel(afdId);
            Olp(nr, ids[0], 33, 40);
            Kwartieren(p, Dag, 33, 36, lijn: ids[0]);
            var rows = await _service.Get("boekingslijst", new { afdeling = afd, vanDatum = Dag, totDatum = Dag });
            // Column 1 (PersoneelsId) and columns 5 onwards: 1.0 hour for quarters 33-36, three
            // nulls, the line name, the order planned on it, and the Roostertijd category.
            Assert.Equal($"{p},1.0,null,null,null,\"Lijn 1\",\"{nr}\",\"Roostertijd\"", string.Join(",", rows.Single().Skip(5).Select(Json).Prepend(Json(rows[0][1]))));
        }

        [Fact]
        public async Task BoekingslijstSplitsRoostertijdOverwerkPauzeStilstandAndSkipsEmptyInactiveDay()
        {
            var (afdId, afd) = Afdeling();
            var ids = await LijnIds(afd);
            var nr = Order(afdId);
            var stil = ServiceFixture.Unique("Stil");
            // Creates an activity numbered 917 under Beschikbaar and a stilstand line status that
            // books onto it.
            Scalar($"INSERT INTO \"Personeelsactiviteit\" (\"Naam\", \"HoofdactiviteitId\", \"ActiviteitnummerX\") SELECT '{stil}', \"HoofdactiviteitId\", 917 FROM \"Hoofdactiviteit\" WHERE \"Naam\" = 'Beschikbaar'");
            Scalar($"INSERT INTO \"Lijnstatus\" (\"Naam\", \"IsStilstand\", \"PersoneelsactiviteitId\") VALUES ('{stil}', true, {Activiteit(stil)})");
            Olp(nr, ids[0], 33, 48);
            Olp(null, ids[0], 37, 38, stil);
            var p = Personeel(afdId);
            Kwartieren(p, Dag, 33, 34);
            Kwartieren(p, Dag, 35, 36, "Lunchpauze");
            Kwartieren(p, Dag, 37, 40, lijn: ids[0]);
            Kwartieren(p, Dag, 41, 42, lijn: ids[0], overwerk: true);
            // The inactive employee's Dag quarters, which have no activity or line, must not
            // appear, but its Lunchpauze quarter on the next day does.
            var inactief = Personeel(afdId, false);
            Kwartieren(inactief, Dag, 33, 36);
            Kwartieren(inactief, "2030-01-08", 33, 33, "Lunchpauze");
            var rows = await _service.Get("boekingslijst", new { afdeling = afd, vanDatum = Dag, totDatum = "2030-01-08" });
            // Each entry is PersoneelsId, hours, activity number, line or activity name, order and
            // category. Quarters 33-34 without a line are Leegloop. 37-38 fall in the stilstand
            // and carry 917, 39-40 are plain order time, and 41-42 are Overwerk. Every two-quarter
            // block is 0.5 hours.
            var expected = new[]
            {
                $"{p} 0.5 null \"Leegloop\" null \"Roostertijd\"", $"{p} 0.5 null \"Lunchpauze\" null \"Lunchpauze\"",
                $"{p} 0.5 917 \"Lijn 1\" \"{nr}\" \"Roostertijd\"", $"{p} 0.5 null \"Lijn 1\" \"{nr}\" \"Roostertijd\"",
                $"{p} 0.5 null \"Lijn 1\" \"{nr}\" \"Overwerk\"", $"{inactief} 0.25 null \"Lunchpauze\" null \"Lunchpauze\"",
            };
            // Both sides are sorted before comparing, so the route's row order doesn't matter.
            Assert.Equal(expected.OrderBy(s => s), rows.Select(r => string.Join(" ", new[] { r[1], r[5], r[6], r[9], r[10], r[11] }.Select(Json))).OrderBy(s => s));
        }

        /// <summary>
        /// Compact JSON, so expected strings compare nulls as null and strings as quoted text.
        /// </summary>
        private static string Json(JToken token) => token.ToString(Formatting.None);

        private static object Scalar(string sql) => ServiceFixture.Scalar(sql);

        private static int Id(string sql) => Convert.ToInt32(Scalar(sql));

        /// <summary>
        /// Routes take the department name while SQL uses the id, so both are returned. Without a
        /// kostenplaats, the column is NULL.
        /// </summary>
        private static (int Id, string Naam) Afdeling(string kostenplaats = null)
        {
            var naam = ServiceFixture.Unique("Afdeling");
            return (Id($"INSERT INTO \"Afdeling\" (\"Afdelingsnaam\", \"Kostenplaats\") VALUES ('{naam}', {(kostenplaats == null ? "NULL" : $"'{kostenplaats}'")}) RETURNING \"AfdelingsId\""), naam);
        }

        /// <summary>
        /// Every employee gets CompasNr 1 and a unique surname. Passing actief false adds an
        /// inactive one.
        /// </summary>
        private static int Personeel(int afdelingsId, bool actief = true) =>
            Id($"INSERT INTO \"Personeel\" (\"CompasNr\", \"Achternaam\", \"Voornaam\", \"AfdelingsId\", \"IsActief\") VALUES (1, '{ServiceFixture.Unique("Bakker")}', 'Jan', {afdelingsId}, {actief}) RETURNING \"PersoneelsId\"");

        private static string Order(int afdelingsId, string status = "Actief", string eind = null)
        {
            var nr = ServiceFixture.Unique("O");
            Scalar($"INSERT INTO \"Order\" (\"Ordernummer\", \"Klant\", \"Status\", \"AfdelingsId\", \"EindDatum\") VALUES ('{nr}', 'Klant', '{status}', {afdelingsId}, {(eind == null ? "NULL" : $"'{eind}'")})");
            return nr;
        }

        /// <summary>
        /// Returns SQL text, not an id: a subquery for the lowest PersoneelsactiviteitId with that
        /// name, to embed in other statements.
        /// </summary>
        private static string Activiteit(string naam) => $"(SELECT min(\"PersoneelsactiviteitId\") FROM \"Personeelsactiviteit\" WHERE \"Naam\" = '{naam}')";

        /// <summary>
        /// Inserts one row per quarter from van to tot inclusive. Activity and line are NULL unless
        /// given, and lijn is a LijnId written into the SQL as is.
        /// </summary>
        private static void Kwartieren(int personeelsId, string datum, int van, int tot, string activiteit = null, string lijn = null, bool overwerk = false) =>
            Scalar($"INSERT INTO \"Personeelskwartier\" (\"PersoneelsId\", \"Datum\", \"KwartierId\", \"PersoneelsactiviteitId\", \"LijnId\", \"IsOverwerk\") SELECT {personeelsId}, '{datum}', k, {(activiteit == null ? "NULL" : Activiteit(activiteit))}, {lijn ?? "NULL"}, {overwerk} FROM generate_series({van}, {tot}) k");

        /// <summary>
        /// Plans on Dag for quarters start to eind. A null nr stores no OrderId, which is how the
        /// stilstand queries here find such rows. The status is looked up by name and defaults to
        /// Actief.
        /// </summary>
        private static void Olp(string nr, string lijnId, int start, int eind, string status = "Actief") =>
            Scalar($"INSERT INTO \"Orderlijnplanning\" (\"OrderId\", \"Datum\", \"LijnId\", \"StarttijdId\", \"EindtijdId\", \"LijnstatusId\") VALUES ({(nr == null ? "NULL" : $"(SELECT \"OrderId\" FROM \"Order\" WHERE \"Ordernummer\" = '{nr}')")}, '{Dag}', {lijnId}, {start}, {eind}, (SELECT min(\"LijnstatusId\") FROM \"Lijnstatus\" WHERE \"Naam\" = '{status}'))");

        /// <summary>
        /// Department, order number, Dag, then 50 cells holding start and end for 25 positions.
        /// Position 2 uses cells 2 and 3, for 53 cells in all.
        /// </summary>
        private static string[] PlanRow(string afdeling, string nr, int positie, string start, string eind)
        {
            var cells = Enumerable.Repeat("", 50).ToArray();
            cells[2 * positie - 2] = start;
            cells[2 * positie - 1] = eind;
            return new[] { afdeling, nr, Dag }.Concat(cells).ToArray();
        }

        /// <summary>
        /// Returns the department's LijnIds as strings in position order, using the lijnen GET,
        /// which creates the lines when needed.
        /// </summary>
        private async Task<string[]> LijnIds(string afdeling) => (await _service.Get("lijnen", new { afdeling })).Select(r => (string)r[3]).ToArray();
    }
}
