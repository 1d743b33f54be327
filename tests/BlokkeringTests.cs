/*
 * Tests for blocking and unblocking date ranges per Afdeling through the HTTP routes. They check
 * the stored dates in the Afdeling and Personeel tables directly, and read them back through the
 * day and period queries. The period and day routes accept the plain Afdeling name or a name with
 * a " :: " Subafdeling. Helpers from AdminTests create the Afdeling and a person in it.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZenviVik.Tests
{
    [Collection("Service")]
    public class BlokkeringTests
    {
        private readonly ServiceFixture _service;

        public BlokkeringTests(ServiceFixture service) => _service = service;

        [Fact]
        public async Task PeriodeBlokkerenBlocksAfdelingAndPersoneelUntilDeblokkeren()
        {
            var afdeling = AdminTests.NewAfdeling(out var afd);
            var personeel = AdminTests.NewPersoneel(afd, "P", "Sub", true);
            var body = new { afdeling, vanDatum = "2031-05-06", totDatum = "2031-05-08" };
            await _service.Post("periode-blokkeren", body);
            // The same range is posted twice, and the stored dates must still contain each day
            // only once.
            await _service.Post("periode-blokkeren", body);
            Assert.Equal("2031-05-06,2031-05-07,2031-05-08", Datums(afd, personeel));

            var periode = Assert.Single(await _service.Get("periode-blokkering", new { afdeling, datum = "2031-05-05" }));
            // The single row holds 84 flags. It is turned into a 0/1 string so the whole pattern
            // can be compared at once.
            Assert.Equal("00111111".PadRight(84, '0'), string.Concat(periode.Select(b => (bool)b ? 1 : 0)));
            Assert.True(await Dag(afdeling + " :: Sub", "2031-05-07"));
            Assert.False(await Dag(afdeling, "2031-05-09"));

            // The unblock range runs past the blocked days, and only 07 and 08 are removed.
            await _service.Post("periode-deblokkeren", new { afdeling, datumVan = "2031-05-07", datumTot = "2031-05-10" });
            Assert.Equal("2031-05-06", Datums(afd, personeel));
            Assert.False(await Dag(afdeling, "2031-05-07"));
        }

        [Fact]
        public async Task BlokkeringWithoutAfdelingDatumOrPersoneel()
        {
            // Without an Afdeling or a datum, each query returns a single empty row instead of an
            // error.
            Assert.Empty(Assert.Single(await _service.Get("dag-blokkering", new { datum = "2031-05-07" })));
            Assert.Empty(Assert.Single(await _service.Get("periode-blokkering", new { afdeling = "x" })));

            var afdeling = AdminTests.NewAfdeling(out var afd);
            // Equal from and to dates block exactly one day.
            await _service.Post("periode-blokkeren", new { afdeling, vanDatum = "2031-06-01", totDatum = "2031-06-01" });
            Assert.True(await Dag(afdeling, "2031-06-01"));
            await _service.Post("periode-deblokkeren", new { afdeling, datumVan = "2031-06-01", datumTot = "2031-06-01" });
            Assert.False(await Dag(afdeling, "2031-06-01"));
        }

        /// <summary>
        /// The day query must return one row holding one flag.
        /// </summary>
        private async Task<bool> Dag(string afdeling, string datum) =>
            (bool)Assert.Single(Assert.Single(await _service.Get("dag-blokkering", new { afdeling, datum })));

        private static string Datums(int afd, int personeel)
        {
            // Both tables must hold the same dates, so blocking applies to the person as well as
            // the Afdeling. When no dates exist, string_agg yields null for both.
            var afdeling = ServiceFixture.Scalar($"SELECT string_agg(\"Datum\"::text, ',' ORDER BY \"Datum\") FROM \"GeblokkeerdeDatumAfdeling\" WHERE \"AfdelingsId\" = {afd}");
            Assert.Equal(afdeling, ServiceFixture.Scalar($"SELECT string_agg(\"Datum\"::text, ',' ORDER BY \"Datum\") FROM \"GeblokkeerdeDatumPersoneel\" WHERE \"PersoneelsId\" = {personeel}"));
            return (string)afdeling;
        }
    }
}
