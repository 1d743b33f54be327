/*
 * Builds a six-week availability grid for the staff of one department, returned as rows of plain
 * objects. Get checks the input and picks one of three loaders from the overview text. Each loader
 * fetches active staff in a single query, with a prefetch path that loads only child records dated
 * in the 42 days from the start date. It filters staff on department and optional subdepartment
 * and sorts them by surname, then number. Each staff entity is then mapped in memory to a row:
 * surname, first name, an empty cell, then a start and end value per day, 87 values in all.
 */
using ZenviVik.Helpers;
using ZenviVik.Models;
using JalvotraApiDb.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Linq.Expressions;
using JalvotraApiDb.EntityClasses;
using System.Linq;

namespace ZenviVik.BusinessLogic
{
    internal static class WeekoverzichtBeschikbaarheidManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetWeekoverzichtBeschikbaarheidInputModel model)
        {
            // Missing department or overview text, or a start date before Constants.MinDate, gives
            // one empty row rather than an empty sequence.
            if (string.IsNullOrEmpty(model.Afdeling) || string.IsNullOrEmpty(model.Overzicht) || model.Datum < Constants.MinDate)
                return new[] { Array.Empty<object>() };
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            var overzicht = model.Overzicht.ToLowerInvariant();
            // Matching is by case-insensitive substring, and the order matters: text containing
            // "totaal" wins first, and "niet beschikbaar voor werk" is caught by the second test
            // before the third. Unmatched text returns one empty row.
            if (overzicht.Contains("totaal"))
                return await TotaalOverzicht(model, metaData, afd).ConfigureAwait(false);
            else if (overzicht.Contains("niet beschikbaar"))
                return await NietBeschikbaar(model, metaData, afd).ConfigureAwait(false);
            else if (overzicht.Contains("beschikbaar voor werk"))
                return await BeschikbaarVoorWerk(model, metaData, afd).ConfigureAwait(false);
            else return new[] { Array.Empty<object>() };
        }

        private static async Task<IEnumerable<IEnumerable<object>>> BeschikbaarVoorWerk(GetWeekoverzichtBeschikbaarheidInputModel model, LinqMetaData metaData, AfdSubParam afd)
        {
            // The query runs once at ToArrayAsync; the prefetched quarters and their Kwartier
            // entities arrive with it, so GetRow works only on loaded data.
            var actiefPersoneel = await metaData.ActiefPersoneel
                .WithPath(
                    GetRootWithPrefetchForGeplandeMedewerkers(model.Datum)
                )
                .Where(IsActieveMedewerkerVanOpgegevenAfdeling(afd.AfdelingsId, afd.Subafdeling))
                .OrderBy(x => x.Achternaam)
                .ThenBy(x => x.CompasNr)
                .ToArrayAsync().ConfigureAwait(false);
            // Select is lazy, so rows are built when the caller enumerates; the entities are
            // already loaded at that point.
            return actiefPersoneel.Select(x => GetRow(x, model.Datum));
        }

        private static async Task<IEnumerable<IEnumerable<object>>> NietBeschikbaar(GetWeekoverzichtBeschikbaarheidInputModel model, LinqMetaData metaData, AfdSubParam afd)
        {
            var actiefPersoneel = await metaData.ActiefPersoneel
                .WithPath(
                    GetRootWithPrefetchForNietBeschikbareMedewerkers(model.Datum)
                )
                .Where(IsActieveMedewerkerVanOpgegevenAfdelingInclWerkafdeling(afd.AfdelingsId, afd.Subafdeling))
                .OrderBy(x => x.Achternaam)
                .ThenBy(x => x.CompasNr)
                .ToArrayAsync().ConfigureAwait(false);
            return actiefPersoneel.Select(x => GetRowNietBeschikbaar(x, model.Datum));
        }

        private static async Task<IEnumerable<IEnumerable<object>>> TotaalOverzicht(GetWeekoverzichtBeschikbaarheidInputModel model, LinqMetaData metaData, AfdSubParam afd)
        {
            var actiefPersoneel = await metaData.ActiefPersoneel
                .WithPath(
                    GetRootWithPrefetchForAlleMedewerkers(model.Datum)
                )
                .Where(IsActieveMedewerkerGeselecteerdeAfdeling(afd.AfdelingsId, afd.Subafdeling))
                .OrderBy(x => x.Achternaam)
                .ThenBy(x => x.CompasNr)
                .ToArrayAsync().ConfigureAwait(false);
            return actiefPersoneel.Select(x => GetRowTotaal(x, model.Datum));
        }
        internal static Func<IPathEdgeRootParser<ActiefPersoneelEntity>, IPathEdgeRootParser<ActiefPersoneelEntity>> GetRootWithPrefetchForGeplandeMedewerkers(DateTime datum)
        {
            // Keeps only quarters in the window [datum, datum + 42 days) whose main activity
            // counts as roster time but is not productive. The Kwartier subpath supplies the begin
            // and end times that GetRow reads.
            return p => p
            .Prefetch<PersoneelskwartierEntity>((ActiefPersoneelEntity x) => x.Personeelskwartieren)
                .FilterOn((PersoneelskwartierEntity x) =>
                    x.Datum >= datum
                    && x.Datum < datum.AddDays(42)
                    && x.Personeelsactiviteit != null
                    && x.Personeelsactiviteit.Hoofdactiviteit != null
                    && x.Personeelsactiviteit.Hoofdactiviteit.IsRoostertijd
                    && !x.Personeelsactiviteit.Hoofdactiviteit.IsProductief)
                .OrderBy(x => x.Datum)
                .OrderBy(x => x.KwartierId)
                .SubPath(pk => pk
                    .Prefetch<KwartierEntity>((PersoneelskwartierEntity x) => x.Kwartier)
                )
                .OrderBy(x => x.Datum);
        }
        internal static Expression<Func<ActiefPersoneelEntity, bool>> IsActieveMedewerkerVanOpgegevenAfdeling(int afdelingsId, string subafdeling)
        {
            // Staff match on either their home department or their work department. An empty
            // subafdeling disables the subdepartment test.
            return x => (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId) && (subafdeling == "" || x.Subafdeling == subafdeling);
        }
        internal static IEnumerable<object> GetRow(ActiefPersoneelEntity entity, DateTime datum)
        {
            // Columns 0 and 1 hold the name and column 2 is always null. Each day then adds two
            // cells, so day i sits at columns 3 + 2i and 4 + 2i.
            var vals = new List<object>() { entity.Achternaam, entity.Voornaam, null };
            // Days run from datum itself to datum + 41, matching the 42-day prefetch window; a
            // quarter is counted only when its Datum equals d exactly.
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                // Example: prefetched quarters 08:00–08:15 and 16:45–17:00 on one day give 08:00
                // here and 17:00 in the next cell, the day's outer bounds.
                vals.Add(entity.Personeelskwartieren
                    .Where(x => x.Datum == d)
                    .Min(x => x.Kwartier.Begintijdstip));
                vals.Add(entity.Personeelskwartieren
                    .Where(x => x.Datum == d)
                    .Max(x => x.Kwartier.Eindtijdstip));
            }
            return vals;
        }
        internal static Func<IPathEdgeRootParser<ActiefPersoneelEntity>, IPathEdgeRootParser<ActiefPersoneelEntity>> GetRootWithPrefetchForNietBeschikbareMedewerkers(DateTime datum)
        {
            // Selects the opposite of the planned set: quarters with no activity, no main
            // activity, or a main activity that is both roster time and productive. These mark
            // unavailability in GetRowNietBeschikbaar.
            return p => p
                .Prefetch<PersoneelskwartierEntity>((ActiefPersoneelEntity x) => x.Personeelskwartieren)
                .FilterOn((PersoneelskwartierEntity x) =>
                    x.Datum >= datum
                    && x.Datum < datum.AddDays(42)
                    && (x.Personeelsactiviteit == null
                        || x.Personeelsactiviteit.Hoofdactiviteit == null
                        || (x.Personeelsactiviteit.Hoofdactiviteit.IsRoostertijd
                            && x.Personeelsactiviteit.Hoofdactiviteit.IsProductief)))
                .OrderBy(x => x.Datum)
                .OrderBy(x => x.KwartierId)
                .SubPath(pk => pk
                    .Prefetch<KwartierEntity>((PersoneelskwartierEntity x) => x.Kwartier)
                )
                .OrderBy(x => x.Datum);
        }
        /// <summary>
        /// The predicate is identical to IsActieveMedewerkerVanOpgegevenAfdeling, so home and work
        /// departments both match here as well.
        /// </summary>
        internal static Expression<Func<ActiefPersoneelEntity, bool>> IsActieveMedewerkerVanOpgegevenAfdelingInclWerkafdeling(int afdelingsId, string subafdeling)
        {
            return x => (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId) && (subafdeling == "" || x.Subafdeling == subafdeling);
        }
        internal static IEnumerable<object> GetRowNietBeschikbaar(ActiefPersoneelEntity entity, DateTime datum)
        {
            // The row layout and per-day min/max are the same as GetRow; only the set of quarters
            // loaded by the prefetch differs.
            var vals = new List<object>() { entity.Achternaam, entity.Voornaam, null };
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                vals.Add(entity.Personeelskwartieren
                    .Where(x => x.Datum == d)
                    .Min(x => x.Kwartier.Begintijdstip));
                vals.Add(entity.Personeelskwartieren
                    .Where(x => x.Datum == d)
                    .Max(x => x.Kwartier.Eindtijdstip));
            }
            return vals;
        }
        internal static Func<IPathEdgeRootParser<ActiefPersoneelEntity>, IPathEdgeRootParser<ActiefPersoneelEntity>> GetRootWithPrefetchForAlleMedewerkers(DateTime datum)
        {
            // Loads the schedule records in the same 42-day window. The two subpaths fetch both
            // the start and end Kwartier, which GetRowTotaal reads for each day.
            return p => p.Prefetch<PersoneelsroosterEntity>((ActiefPersoneelEntity x) => x.Personeelsroosters)
                .FilterOn((PersoneelsroosterEntity x) =>
                    x.Datum >= datum
                    && x.Datum < datum.AddDays(42))
                .SubPath(pr => pr
                    .Prefetch<KwartierEntity>((PersoneelsroosterEntity x) => x.KwartierStart)
                )
                .SubPath(pr => pr
                    .Prefetch<KwartierEntity>((PersoneelsroosterEntity x) => x.KwartierEind)
                )
                .OrderBy(x => x.Datum);
        }
        internal static Expression<Func<ActiefPersoneelEntity, bool>> IsActieveMedewerkerGeselecteerdeAfdeling(int afdelingsId, string subafdeling)
        {
            // This is the same department and subdepartment test as the other two loaders use.
            return x => (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId) && (subafdeling == "" || x.Subafdeling == subafdeling);
        }
        internal static IEnumerable<object> GetRowTotaal(ActiefPersoneelEntity entity, DateTime datum)
        {
            var vals = new List<object>() { entity.Achternaam, entity.Voornaam, null };
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                // Takes the first schedule record for the day in prefetch order. If there is none,
                // or its start or end Kwartier is missing, the null-conditional chain puts null in
                // that cell.
                vals.Add(entity.Personeelsroosters
                    .FirstOrDefault(x => x.Datum == d)?.KwartierStart?.Begintijdstip);
                vals.Add(entity.Personeelsroosters
                    .FirstOrDefault(x => x.Datum == d)?.KwartierEind?.Eindtijdstip);
            }
            return vals;
        }
    }
}
