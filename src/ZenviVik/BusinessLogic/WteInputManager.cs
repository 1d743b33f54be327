/*
 * Combines active staff rows from the database with schedules from an external service that is
 * keyed on CompasNr. Get checks its input, loads the matching staff with their roster rows and
 * quarters prefetched, and fetches every schedule in one HTTP call. It then groups the schedules
 * by CompasNr and flattens them into one object row per schedule entry through GetRow. GetInput
 * returns the raw schedule DTOs for a department. Both public methods share FetchSchedules and its
 * single static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using Newtonsoft.Json.Linq;
using NLog;
using SD.LLBLGen.Pro.LinqSupportClasses;
using ZenviVik.Helpers;
using ZenviVik.Models;
using ZenviVik.Models.WteDto;

namespace ZenviVik.BusinessLogic
{
    internal static class WteInputManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetWteInputModel model)
        {
            // Invalid input returns one empty row rather than an empty sequence, so callers always
            // get at least one element.
            if (string.IsNullOrEmpty(model.Afdeling) || model.DatumVan < Constants.MinDate || model.DatumVan > model.DatumTot)
                return new[] { new object[] { } };

            // Gives the department id and the sub-department. An empty Subafdeling switches the
            // sub-department filter off in the query below.
            var afd = new AfdSubParam(model.Afdeling);
            var personeel = await new LinqMetaData().ActiefPersoneel
                .WithPath(p => p
                    .Prefetch<PersoneelsroosterEntity>(x => x.Personeelsroosters).FilterOn(x => x.Datum >= model.DatumVan && x.Datum <= model.DatumTot)
                    .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierStart))
                    .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierEind)))
                .Where(x => (x.AfdelingsId == afd.AfdelingsId || x.WerkafdelingsId == afd.AfdelingsId) &&
                            (afd.Subafdeling == "" || x.Subafdeling == afd.Subafdeling) && x.CompasNr != null)
                .OrderBy(x => x.Achternaam).ThenBy(x => x.PersoneelsId)
                .ToArrayAsync().ConfigureAwait(false);

            // The ToLookup grouping returns an empty sequence for an unknown number, so staff the
            // service does not return produce no rows. Several items with the same CompasNr are
            // merged.
            var wte = (await FetchSchedules(personeel.Select(x => x.CompasNr.Value), model.DatumVan, model.DatumTot).ConfigureAwait(false))
                .ToLookup(x => x.CompasNr);

            // Staff stay in Achternaam then PersoneelsId order, and each person's schedule entries
            // are sorted by date. A null Schedules list counts as empty.
            return personeel.SelectMany(entity => wte[entity.CompasNr.Value]
                .SelectMany(p => p.Schedules ?? new List<WteScheduleDto>())
                .OrderBy(s => s.Datum)
                .Select(s => GetRow(entity, s)));
        }

        public static async Task<IList<WtePersonDto>> GetInput(int afdelingsId, DateTime datumVan, DateTime datumTot)
        {
            var compasNrs = await new LinqMetaData().ActiefPersoneel
                .Where(x => (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId) && x.CompasNr != null)
                .Select(x => x.CompasNr.Value).ToArrayAsync().ConfigureAwait(false);
            return await FetchSchedules(compasNrs, datumVan, datumTot).ConfigureAwait(false);
        }

        private static IEnumerable<object> GetRow(ActiefPersoneelEntity entity, WteScheduleDto s)
        {
            // Matches the roster on the date part of the schedule. If no roster row exists for
            // that date, the last three time columns come out null.
            var rooster = entity.Personeelsroosters.FirstOrDefault(x => x.Datum == s.Datum.Date);
            return new object[]
            {
                entity.Achternaam, entity.Voornaam, entity.CompasNr, $"{s.Datum:yyyy-MM-dd}", s.WteCode,
                $@"{s.Begintijdstip:hh\:mm}", $@"{s.Eindtijdstip:hh\:mm}",
                s.PauzeBegintijdstip?.ToString(@"hh\:mm"), s.PauzeEindtijdstip?.ToString(@"hh\:mm"),
                rooster?.KwartierStart?.Begintijdstip, rooster?.KwartierEind?.Eindtijdstip, entity.PersoneelsId
            };
        }

        private static async Task<IList<WtePersonDto>> FetchSchedules(IEnumerable<int> compasNrs, DateTime datumVan, DateTime datumTot)
        {
            // Duplicates are removed before joining. For example, 12, 12, 7 becomes "12,7". An
            // empty list skips the HTTP call entirely.
            var nrs = string.Join(",", compasNrs.Distinct());
            if (nrs == "")
                return new List<WtePersonDto>();

            var url = $"{ConfigurationManager.AppSettings["WteServerUrl.Vng"]}?compasNr={nrs}&datumVan={datumVan:yyyy-MM-dd}&datumTot={datumTot:yyyy-MM-dd}";
            MyLogger.Trace($"{nameof(FetchSchedules)} GET {url}");
            using (var response = await Client.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    MyLogger.Error($"{nameof(FetchSchedules)} {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                    // Throws HttpRequestException only after the status and body have been logged.
                    response.EnsureSuccessStatusCode();
                }
                // A missing "items" property yields an empty list, not an exception.
                return JObject.Parse(body)["items"]?.ToObject<List<WtePersonDto>>() ?? new List<WtePersonDto>();
            }
        }
    }
}
