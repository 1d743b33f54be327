/*
 * Builds a six-week grid of activity times for the active staff of one department. Get checks the
 * input, then queries active personnel in the department, prefetching their rosters and their
 * quarters for the named activity over the 42 days from the start date. Each person then becomes
 * one row through BuildRow.
 */
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Models;
using ZenviVik.Helpers;

namespace ZenviVik.BusinessLogic
{
    internal class ActiviteitenAfdelingManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetActiviteitenAfdelingInputModel model)
        {
            // A missing department or activity, or a date before the minimum, gives a single empty
            // row.
            if ((string.IsNullOrEmpty(model.Afdeling) || string.IsNullOrEmpty(model.Activiteit)) || model.Datum < Constants.MinDate)
            {
                return new object[][] { new object[] { } };
            }

            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            var actiefPersoneel = await metaData.ActiefPersoneel
                        .WithPath(p => p
                           .Prefetch<PersoneelsroosterEntity>(e => e.Personeelsroosters)
                           .FilterOn(x => x.Datum >= model.Datum && x.Datum < model.Datum.AddDays(42))
                                .SubPath(pr => pr.Prefetch<KwartierEntity>(e => e.KwartierStart))
                                .SubPath(pr => pr.Prefetch<KwartierEntity>(e => e.KwartierEind))
                           .OrderBy(x => x.Datum)
                        .Prefetch<PersoneelskwartierEntity>(e => e.Personeelskwartieren)
                           .FilterOn(x => x.Datum >= model.Datum && x.Datum < model.Datum.AddDays(42) && x.Personeelsactiviteit.Naam == model.Activiteit)
                           .OrderBy(x => x.Datum)
                           .OrderBy(x => x.KwartierId)
                           .SubPath(kw => kw.Prefetch<KwartierEntity>(e => e.Kwartier))
                        )
                        .Where(x => (x.AfdelingsId == afd.AfdelingsId || x.WerkafdelingsId == afd.AfdelingsId) &&
                        (afd.Subafdeling == "" || x.Subafdeling == afd.Subafdeling))
                        .OrderBy(x => x.Achternaam).ThenBy(x => x.CompasNr).ToArrayAsync().ConfigureAwait(false);

            // The rows are built by a lazy Select, so BuildRow runs only when the caller
            // enumerates the result.
            return actiefPersoneel.Select(x => BuildRow(x, model.Datum));
        }

        static IEnumerable<object> BuildRow(JalvotraApiDb.EntityClasses.ActiefPersoneelEntity entity, DateTime datum)
        {
            // Rosters are prefetched only for the 42-day window, so the marker flags staff with no
            // roster entry in that window.
            var showAster = entity.Personeelsroosters.Any() ? "" : " (*)";
            var row = new List<dynamic>() { entity.Achternaam + showAster, entity.Voornaam, null };
            // Each day adds two columns, so a row holds 3 + 42 × 2 + 1 = 88 values.
            foreach (var d in Enumerable.Range(0, 6 * 7).Select(i => datum.AddDays(i)))
            {
                // The earliest start and latest end are taken from that day's quarters for the
                // requested activity.
                row.Add(entity.Personeelskwartieren.Where(x => x.Datum == d).Min(x => x.Kwartier.Begintijdstip));
                row.Add(entity.Personeelskwartieren.Where(x => x.Datum == d).Max(x => x.Kwartier.Eindtijdstip));
            }
            row.Add(entity.PersoneelsId);

            return row;
        }
    }
}
