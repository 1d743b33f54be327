/*
 * Builds a booking list for one department and date range from quarter-hour staff schedule rows.
 * Get loads the quarters, the Leegloop fallback activity, the empty days of inactive staff, and
 * the department's line planning. QueryResultset then pairs each quarter with the planning that
 * covers it, and QueryResult flattens each pair into a record. Get groups those records into rows
 * of twelve values and turns quarter counts into hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Extensions;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace ZenviVik.BusinessLogic {

    public static class BoekingslijstManager {

        private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These activity names appear as themselves in the last column instead of being classed as
        /// overtime or regular roster time.
        /// </summary>
        private static readonly string[] ApartePersoneelsactiviteitNamen = new[] { "Lunchpauze", "Roostervrij" };

        public static async Task<IEnumerable<IEnumerable<dynamic>>> Get(GetBoekingslijstInputModel model) {

            // A missing department, a start before Constants.MinDate or a reversed range returns
            // one empty row without querying.
            if (string.IsNullOrEmpty(model.Afdeling) || model.DatumVan < Constants.MinDate || model.DatumVan > model.DatumTot) {
                return new[] { new object[0] };
            }

            var afd = new AfdSubParam(model.Afdeling);

            var metaData = new LinqMetaData();

            // Activity named Leegloop, used wherever a quarter ends up with no activity.
            var leegloopActiviteit = await metaData.Personeelsactiviteit.CacheResultset().FirstAsync(x => x.Naam == "Leegloop").ConfigureAwait(false);

            // An empty Subafdeling matches every subdepartment, and staff are included through
            // either their own department or their work department.
            var personeelskwartieren = await (from x in metaData.Personeelskwartier.WithPath(pk => pk
                .Prefetch(x => x.Kwartier)
                .Prefetch(x => x.Personeel)
                .Prefetch(x => x.Personeelsactiviteit).SubPath(pa => pa
                    .Prefetch(x => x.Hoofdactiviteit))
                .Prefetch(x => x.Lijn))
                where (x.Personeel.AfdelingsId == afd.AfdelingsId || x.Personeel.WerkafdelingsId == afd.AfdelingsId)
                    && (afd.Subafdeling == "" || x.Personeel.Subafdeling == afd.Subafdeling)
                    && x.Datum >= model.DatumVan && x.Datum <= model.DatumTot
                orderby x.Datum, x.Personeel.Achternaam, x.Personeel.Voornaam, x.Personeelsactiviteit.ActiviteitnummerX, x.Personeelsactiviteit.ActiviteitnummerY, x.Personeelsactiviteit.ActiviteitnummerZ, x.Lijn.Lijnnaam, x.Personeelsactiviteit.Naam
                select x).ExecuteAsync<PersoneelskwartierCollection>().ConfigureAwait(false);

            // These are days on which an inactive employee has only rows with neither a line nor
            // an activity. QueryResultset skips every quarter of these employee-day pairs.
            var inactiefPersoneelMetLeegRooster = (await (from x in metaData.Personeelskwartier.WithPath(pk => pk
                .Prefetch(x => x.Personeel))
                where (x.Personeel.AfdelingsId == afd.AfdelingsId || x.Personeel.WerkafdelingsId == afd.AfdelingsId)
                    && (afd.Subafdeling == "" || x.Personeel.Subafdeling == afd.Subafdeling)
                    && x.Datum >= model.DatumVan && x.Datum <= model.DatumTot
                    && !x.Personeel.IsActief
                select x).ToArrayAsync().ConfigureAwait(false)).GroupBy(x => (x.Personeel.PersoneelsId, x.Datum)).Where(grouping => grouping.All(y => y.LijnId == null && y.PersoneelsactiviteitId == null)).Select(grouping => grouping.Key).ToArray();

            MyLogger.Debug($"BoekingslijstManager.Get(): inactiefPersoneelMetLeegRooster = {string.Join(" ", inactiefPersoneelMetLeegRooster.Select(x => $"{x.PersoneelsId}@{x.Datum:yyyy-MM-dd}"))}");

            // Planning is filtered by the line's department only, not by subdepartment, and is
            // matched to quarters in memory afterwards.
            var orderlijnplanning = await (from x in metaData.Orderlijnplanning.WithPath(olp => olp
                .Prefetch(x => x.Order)
                .Prefetch(x => x.Lijnstatus).SubPath(ls => ls
                    .Prefetch(x => x.Personeelsactiviteit))
                .Prefetch(x => x.KwartierStart)
                .Prefetch(x => x.KwartierEind))
                where x.Lijn.AfdelingsId == afd.AfdelingsId && x.Datum >= model.DatumVan && x.Datum <= model.DatumTot
                orderby x.Datum, x.StarttijdId
                select x).ExecuteAsync<OrderlijnplanningCollection>().ConfigureAwait(false);

            var boekingskwartieren = personeelskwartieren.QueryResultset(orderlijnplanning, leegloopActiviteit, inactiefPersoneelMetLeegRooster);

            // Each record is one quarter hour, so the group count divided by four gives hours; 10
            // quarters give 2.5. Records whose group keys compare equal merge into one row. The
            // rows are then sorted by date string, surname, the three activity numbers and order
            // number.
            return boekingskwartieren
                .GroupBy(x => new BoekingslijstGroupDto(x))
                .Select(x => new object[] {
                    x.Key.CompasNr,
                    x.Key.PersoneelsId,
                    x.Key.Achternaam,
                    x.Key.Voornaam,
                    x.Key.Datum.ToString("yyyy-MM-dd"),
                    (decimal)x.Count() / 4,
                    x.Key.ActiviteitnummerX,
                    x.Key.ActiviteitnummerY,
                    x.Key.ActiviteitnummerZ,
                    x.Key.ActiviteitOfLijnNaam,
                    x.Key.OrderNummer,
                    x.Key.RoosterTijdOfOverwerk
                })
                .OrderBy(x => x[4])
                .ThenBy(x => x[2])
                .ThenBy(x => x[6])
                .ThenBy(x => x[7])
                .ThenBy(x => x[8])
                .ThenBy(x => x[10]);
        }

        /// <summary>
        /// Employee fields come from the quarter and activity fields from the chosen activity; the
        /// planning may be null.
        /// </summary>
        internal static BoekingslijstKwartierDto QueryResult(this PersoneelskwartierEntity personeelskwartierEntity, OrderlijnplanningEntity orderlijnplanningEntity, PersoneelsactiviteitEntity leegloopAct) {

            // During a line stoppage, the stoppage status's activity replaces the quarter's own.
            // If that is null, Leegloop is used, so pa is non-null whenever leegloopAct is.
            var pa = (orderlijnplanningEntity?.Lijnstatus?.IsStilstand == true
                ? orderlijnplanningEntity.Lijnstatus.Personeelsactiviteit
                : personeelskwartierEntity.Personeelsactiviteit)
                    ?? leegloopAct;

            // A null date or quarter id becomes DateTime's default or 0, and a line name takes
            // precedence over the activity name.
            return new BoekingslijstKwartierDto {
                CompasNr = personeelskwartierEntity.Personeel.CompasNr,
                PersoneelsId = personeelskwartierEntity.Personeel.PersoneelsId,
                Achternaam = personeelskwartierEntity.Personeel.Achternaam,
                Voornaam = personeelskwartierEntity.Personeel.Voornaam,
                Datum = personeelskwartierEntity.Datum ?? default(DateTime),
                KwartierId = personeelskwartierEntity.KwartierId ?? default(int),
                ActiviteitnummerX = pa.ActiviteitnummerX,
                ActiviteitnummerY = pa.ActiviteitnummerY,
                ActiviteitnummerZ = pa.ActiviteitnummerZ,
                ActiviteitOfLijnNaam = personeelskwartierEntity.Lijn?.Lijnnaam ?? pa.Naam,
                OrderNummer = orderlijnplanningEntity?.Order?.Ordernummer,
                RoosterTijdOfOverwerk = ApartePersoneelsactiviteitNamen.Contains(pa.Naam) ? pa.Naam : personeelskwartierEntity.IsOverwerk ? "Overwerk" : "Roostertijd"
            };
        }

        /// <summary>
        /// Lazily yields one record per quarter in collection order, so the work is redone each
        /// time the result is enumerated.
        /// </summary>
        internal static IEnumerable<BoekingslijstKwartierDto> QueryResultset(this PersoneelskwartierCollection personeelskwartierCollection, OrderlijnplanningCollection orderlijnplanningCollection, PersoneelsactiviteitEntity leegloopAct, (int PersoneelsId, DateTime? Datum)[] personeelMetLeegRooster) {
            foreach (var personeelskwartier in personeelskwartierCollection) {

                if (personeelMetLeegRooster.Contains((personeelskwartier.PersoneelsId ?? 0, personeelskwartier.Datum))) {
                    // Skip whole day for inactive employees @ leegloop or in another activiteit (the query will contain random stuff)
                    continue;
                }

                // A quarter without a line gets no planning, so its activity is its own or
                // Leegloop.
                if ((personeelskwartier.LijnId ?? 0) == 0) {
                    yield return personeelskwartier.QueryResult(null, leegloopAct);
                    continue;
                }

                // Keeps plannings for the same line and date whose inclusive start-to-end quarter
                // range covers this quarter. Sorting descending on the nullable flag puts
                // stoppages first, then running plans, then plans without a status.
                var orderlijnplanningEntityArray = orderlijnplanningCollection
                    .Where(x => x.LijnId == personeelskwartier.LijnId
                        && x.Datum == personeelskwartier.Datum
                        && x.StarttijdId <= personeelskwartier.KwartierId
                        && x.EindtijdId >= personeelskwartier.KwartierId)
                    .OrderByDescending(x => x.Lijnstatus?.IsStilstand)
                    .ToArray();

                var orderlijnplanningEntity = orderlijnplanningEntityArray.FirstOrDefault();

                // When a stoppage overlaps a running plan, the stoppage still decides the activity
                // but takes the running plan's order, so the row shows an order number. The
                // assignment changes the stoppage entity inside the collection, so later quarters
                // matched to it see that order too.
                if (orderlijnplanningEntity?.Lijnstatus?.IsStilstand == true
                    && orderlijnplanningEntityArray.Any(x => x.Lijnstatus?.IsStilstand == false)) {

                    orderlijnplanningEntity.Order = orderlijnplanningEntityArray.First(x => !x.Lijnstatus.IsStilstand).Order;
                }

                yield return personeelskwartier.QueryResult(orderlijnplanningEntity, leegloopAct);
            }
        }
    }
}
