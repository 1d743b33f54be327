/*
 * Builds and saves a 42-day grid of one employee's availability activities. Get loads the
 * employee's roster and quarter-hour bookings through GetPrefetchPath and turns them into rows: a
 * roster row first, then one row per availability activity, each with a start and end time per
 * day. Post takes edited rows back and loads the affected employees' editable quarters through
 * GetEditablePrefetchPath. UpdatePersoneelskwartierenForOneRow then applies each row, in priority
 * order, to per-day quarter objects that all rows of an employee share. Only quarters marked dirty
 * are written, in batched multi-row updates grouped by activity and line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenviVik.Models;
using ZenviVik.Extensions;
using NLog;
using SD.LLBLGen.Pro.LinqSupportClasses;
// ReSharper disable MethodSupportsCancellation

namespace ZenviVik.BusinessLogic
{

    public class ActiviteitenIndividueelManager
    {
        static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One edited grid row joined to its activity and employee. Rows of the same employee get
        /// the same dictionary instance, so changes made by one row are seen by the rows applied
        /// after it.
        /// </summary>
        private class ActiviteitenRowDto
        {
            public ActiviteitenRowDto(Dictionary<DateTime, PersoneelskwartierDto[]> personeelskwartierenDictionary)
            {
                PersoneelskwartierenDictionary = personeelskwartierenDictionary;
            }

            /// <summary>
            /// Builds new DTOs from the quarters and groups them by date; quarters without a date
            /// go under DateTime.MinValue, the default of DateTime.
            /// </summary>
            public static Dictionary<DateTime, PersoneelskwartierDto[]> PerDatum(JalvotraApiDb.CollectionClasses.EditablePersoneelskwartierCollection editablePersoneelskwartieren)
            {
                return
                    editablePersoneelskwartieren
                        .GroupBy(x => x.Datum.GetValueOrDefault())
                        .ToDictionary(
                            x => x.Key,
                            x => x.Select(y => new PersoneelskwartierDto(y)).ToArray());
            }

            public JalvotraApiDb.CollectionClasses.PersoneelsroosterCollection Personeelsroosters { get; set; }

            /// <summary>
            /// The posted cells: employee id at index 0, activity name at 1, start date at 2, then
            /// one start/end pair per day from index 3 on.
            /// </summary>
            public string[] Row { get; set; }

            public int PersoneelsactiviteitId { get; set; }

            /// <summary>
            /// Comes from the main activity. A lower value wins, because rows are applied in
            /// ascending order and may only overwrite a quarter whose priority is equal or higher.
            /// </summary>
            public int BoekingsPrioriteit { get; set; }

            public bool IsProductief { get; set; }

            public int PersoneelsId { get; set; }

            public Dictionary<DateTime, PersoneelskwartierDto[]> PersoneelskwartierenDictionary { get; }
        }

        /// <summary>
        /// In-memory copy of one editable quarter; Post persists only the instances that have been
        /// changed.
        /// </summary>
        private class PersoneelskwartierDto
        {
            public PersoneelskwartierDto(JalvotraApiDb.EntityClasses.EditablePersoneelskwartierEntity editablePersoneelskwartier)
            {
                PersoneelskwartierId = editablePersoneelskwartier.PersoneelskwartierId;
                PersoneelsactiviteitId = editablePersoneelskwartier.PersoneelsactiviteitId;
                BoekingsPrioriteit = editablePersoneelskwartier.GetBoekingsPrioriteit();
                KwartierId = editablePersoneelskwartier.KwartierId;
                LijnId = editablePersoneelskwartier.LijnId;
            }

            public int PersoneelskwartierId { get; }

            /// <summary>
            /// Starts with the entity's priority. After SetActiviteitNull it is int.MaxValue, so
            /// any row may claim a cleared quarter.
            /// </summary>
            public int BoekingsPrioriteit { get; private set; }

            /// <summary>
            /// Set by every SetActiviteit call, even when the values stay the same; Post writes
            /// only instances with this flag.
            /// </summary>
            public bool IsDirty { get; private set; }

            public int? KwartierId { get; }

            public int? LijnId { get; private set; }

            public int? PersoneelsactiviteitId { get; private set; }

            /// <summary>
            /// Post passes mustResetLijn as true for activities whose main activity is not
            /// productive, which clears the line.
            /// </summary>
            public void SetActiviteit(int? personeelsactiviteitId, bool mustResetLijn, int boekingsPrioriteit = int.MaxValue)
            {
                IsDirty = true;

                PersoneelsactiviteitId = personeelsactiviteitId;
                BoekingsPrioriteit = boekingsPrioriteit;
                if (mustResetLijn)
                {
                    LijnId = null;
                }
            }

            public void SetActiviteitNull()
            {
                SetActiviteit(null, true);
            }

            /// <summary>
            /// Compares with == on int?, so a null id would also match quarters without an activity
            /// and mark them dirty.
            /// </summary>
            public static void UpdateActiviteitToNull(int? personeelsactiviteitId, IEnumerable<PersoneelskwartierDto> proxies)
            {
                foreach (var proxy in proxies.Where(x => x.PersoneelsactiviteitId == personeelsactiviteitId))
                {
                    proxy.SetActiviteitNull();
                }
            }
        }


        /// <summary>
        /// Returns a single empty row when the id is 0, the date is before the minimum or no active
        /// employee matches. Otherwise the roster row comes first, followed by the activity rows.
        /// Each row is a new list, and Union compares lists by reference, so it keeps every row.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetActiviteitenIndividueelInputModel model)
        {
            if (model.PersoneelsId == 0 || model.Datum < Helpers.Constants.MinDate)
            {
                return new List<object>[] { new List<object>() };
            }

            var metaData = new JalvotraApiDb.Linq.LinqMetaData();
            var entity =
                await
                    metaData.ActiefPersoneel.WithPath(GetPrefetchPath(model.Datum))
                        .Where(x => x.PersoneelsId == model.PersoneelsId)
                        .OrderBy(x => x.Achternaam)
                        .ThenBy(x => x.CompasNr)
                        .FirstOrDefaultAsync().ConfigureAwait(false);
            if (entity == null)
            {
                return new List<object>[] { new List<object>() };
            }
            // Uses the same availability filter as the quarter prefetch. Activities without any
            // booking in the window still get a row, with all time cells null.
            var activiteiten = (await PersoneelsactiviteitenManager.GetAll().ConfigureAwait(false))
                    .Where(x => x.Hoofdactiviteit != null && x.Hoofdactiviteit.IsBeschikbaarheid)
                    .OrderBy(x => x.HoofdactiviteitId)
                    .ThenBy(x => x.Naam)
                    .ToArray();

            return
                RoosterAsEnumerable(entity.Personeelsroosters, model.Datum)
                    .Union(PersoneelskwartierenAsEnumerable(entity.Personeelskwartieren, activiteiten, model.Datum));
        }

        /// <summary>
        /// Loads the 42 days from datum on: roster entries with their start and end quarters, and
        /// quarters booked on availability activities, with their activity and quarter. Dates are
        /// compared exactly, so datum must have the same time part as the stored dates.
        /// </summary>
        internal static Func<IPathEdgeRootParser<JalvotraApiDb.EntityClasses.ActiefPersoneelEntity>, IPathEdgeRootParser<JalvotraApiDb.EntityClasses.ActiefPersoneelEntity>> GetPrefetchPath(DateTime datum)
        {
            return p =>
                p.Prefetch(x => x.Personeelsroosters)
                    .FilterOn(x => x.Datum >= datum && x.Datum < datum.AddDays(42))
                    .OrderBy(x => x.Datum)
                    .SubPath(pr => pr.Prefetch(x => x.KwartierEind))
                    .SubPath(pr => pr.Prefetch(x => x.KwartierStart))
                    .Prefetch(x => x.Personeelskwartieren)
                    .FilterOn(x => x.Datum >= datum && x.Datum < datum.AddDays(42) && x.Personeelsactiviteit.Hoofdactiviteit.IsBeschikbaarheid)
                    .OrderBy(x => x.Personeelsactiviteit.HoofdactiviteitId)
                    .OrderBy(x => x.Personeelsactiviteit.Naam)
                    .OrderBy(x => x.Datum)
                    .OrderBy(x => x.KwartierId)
                    .SubPath(pk => pk.Prefetch(x => x.Personeelsactiviteit))
                    .SubPath(pk => pk.Prefetch(x => x.Kwartier));
        }

        /// <summary>
        /// Builds the single roster row: a label, 84 time cells (start then end for each of 42
        /// days) and a trailing null. That makes 86 cells, the same width as an activity row.
        /// </summary>
        internal static IEnumerable<IEnumerable<object>> RoosterAsEnumerable(IList<JalvotraApiDb.EntityClasses.PersoneelsroosterEntity> entities, DateTime datum)
        {
            var list = new List<object>
            {
                ">>> Roostertijd"
            };
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                // Only the first roster entry of a day is used. A missing entry, or a missing
                // start or end quarter, leaves a null cell.
                var entity = entities.FirstOrDefault(x => x.Datum == d);
                if (entity == null)
                {
                    list.Add(null);
                    list.Add(null);
                }
                else
                {
                    list.Add(entity.KwartierStart?.Begintijdstip);
                    list.Add(entity.KwartierEind?.Eindtijdstip);
                }
            }

            // Fills the place of the activity id that ends each activity row.
            list.Add(null);

            return new[] { list };
        }

        /// <summary>
        /// Yields one row per activity, in the given order, and passes each only the quarters
        /// booked on that activity.
        /// </summary>
        internal static IEnumerable<IEnumerable<object>> PersoneelskwartierenAsEnumerable(
            IList<JalvotraApiDb.EntityClasses.PersoneelskwartierEntity> entities,
            IEnumerable<JalvotraApiDb.EntityClasses.PersoneelsactiviteitEntity> activiteiten, DateTime datum)
        {
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var activiteit in activiteiten)
            {
                yield return PersoneelskwartierenAsEnumerable(
                    activiteit,
                    entities.Where(x => x.PersoneelsactiviteitId == activiteit.PersoneelsactiviteitId).ToArray(),
                    datum);
            }
        }

        /// <summary>
        /// Row layout: activity name, then for each of the 42 days the begin time of the first
        /// matching quarter and the end time of the last, then the activity id. First and last
        /// follow the order in which the quarters are passed in. The two cells span from the first
        /// to the last quarter even when quarters in between are missing.
        /// </summary>
        internal static IEnumerable<object> PersoneelskwartierenAsEnumerable(
            JalvotraApiDb.EntityClasses.PersoneelsactiviteitEntity activiteit, 
            IList<JalvotraApiDb.EntityClasses.PersoneelskwartierEntity> entities, DateTime datum)
        {
            var list = new List<object>
            {
                activiteit.Naam
            };
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                list.Add(entities.FirstOrDefault(x => x.Datum == d && x.PersoneelsactiviteitId == activiteit.PersoneelsactiviteitId)?.Kwartier.Begintijdstip);
                // ReSharper disable once PossibleNullReferenceException
                list.Add(entities.LastOrDefault(x => x.Datum == d && x.PersoneelsactiviteitId == activiteit.PersoneelsactiviteitId)?.Kwartier.Eindtijdstip);
            }

            list.Add(activiteit.PersoneelsactiviteitId);

            return list;
        }

        /// <summary>
        /// Unlike GetPrefetchPath, loads quarters of every activity in the window, not only
        /// availability ones, with their activity, main activity and quarter. All of them compete
        /// on priority in UpdatePersoneelskwartierenForOneRow.
        /// </summary>
        internal static Func<IPathEdgeRootParser<JalvotraApiDb.EntityClasses.ActiefPersoneelEntity>, IPathEdgeRootParser<JalvotraApiDb.EntityClasses.ActiefPersoneelEntity>> GetEditablePrefetchPath(DateTime startDatum)
        {
            return p =>
                p.Prefetch(x => x.Personeelsroosters)
                    .FilterOn(
                        x =>
                            x.Datum >= startDatum &&
                            x.Datum < startDatum.AddDays(42))
                    .Prefetch(x => x.EditablePersoneelskwartieren)
                    .FilterOn(
                        x =>
                            x.Datum >= startDatum &&
                            x.Datum < startDatum.AddDays(42))
                    .SubPath(
                        pk => 
                            pk.Prefetch(x => x.Personeelsactiviteit)
                                .SubPath(pa => 
                                    pa.Prefetch(x => x.Hoofdactiviteit))
                                .Prefetch(x => x.Kwartier));
        }

        /// <summary>
        /// Applies a posted grid to the database and stamps each changed quarter with the UTC time
        /// and identityName.
        /// </summary>
        public static async Task Post(IEnumerable<string[]> table, string identityName)
        {
            var metaData = new JalvotraApiDb.Linq.LinqMetaData();
            var activiteiten = await PersoneelsactiviteitenManager.GetAll().ConfigureAwait(false);
            // Keeps only rows of exactly 87 cells (3 key cells plus 42 start/end pairs) that have
            // at least one filled time cell. A row whose times are all empty is dropped here and
            // so clears nothing.
            var checkedTable = table.Where(x => x.Length == 87 && x.Skip(3).Any(y => !string.IsNullOrEmpty(y))).ToArray();
            if (checkedTable.Length == 0)
            {
                MyLogger.Warn("checkedTable contains no records.");
                return;
            }

            // int.Parse throws on a non-numeric id, which stops the post before anything is
            // written.
            var personeelsIds =
                checkedTable.Select(x => int.Parse(x[0])).Distinct().ToArray();
            // The start date is read from the first row only, parsed with the current culture, and
            // used for every row and employee.
            var startDatum = DateTime.Parse(checkedTable[0][2]);

            var actiefPersoneel =
                await
                    metaData.ActiefPersoneel.WithPath(GetEditablePrefetchPath(startDatum))
                        .Where(x => personeelsIds.Contains(x.PersoneelsId))
                        .ExecuteAsync<JalvotraApiDb.CollectionClasses.ActiefPersoneelCollection>()
                        .ConfigureAwait(false);
            // One dictionary per employee, shared below by all of that employee's rows.
            var personeelskwartieren = actiefPersoneel.ToDictionary(p => p.PersoneelsId, p => ActiviteitenRowDto.PerDatum(p.EditablePersoneelskwartieren));
            // The inner joins drop rows whose activity name is unknown or whose employee is not
            // active. The sort by employee, main activity priority and name sets the order in
            // which rows are applied. Under the rule in UpdatePersoneelskwartierenForOneRow, the
            // lowest priority value wins, and among equal priorities the row later by name wins.
            var activiteitenRows =
                checkedTable.Join(activiteiten, r => r[1], a => a.Naam, (r, a) => new {r, a})
                    .Join(actiefPersoneel, a => int.Parse(a.r[0]), p => p.PersoneelsId, (a, p) => new {a, p})
                    .OrderBy(p => p.p.PersoneelsId)
                    .ThenBy(p => p.a.a.Hoofdactiviteit.BoekingsPrioriteit)
                    .ThenBy(p => p.a.a.Naam)
                    .Select(
                        p =>
                            new ActiviteitenRowDto(personeelskwartieren[p.p.PersoneelsId])
                            {
                                Row = p.a.r,
                                PersoneelsactiviteitId = p.a.a.PersoneelsactiviteitId,
                                BoekingsPrioriteit = p.a.a.Hoofdactiviteit.BoekingsPrioriteit,
                                IsProductief = p.a.a.Hoofdactiviteit.IsProductief,
                                PersoneelsId = p.p.PersoneelsId,
                                Personeelsroosters = p.p.Personeelsroosters
                            })
                    .ToArray();

            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < activiteitenRows.Length; i++)
            {
                var x = activiteitenRows[i];
                UpdatePersoneelskwartierenForOneRow(x, startDatum);
            }

            // Distinct reduces the shared DTOs of an employee's several rows to single instances.
            // Grouping by activity and line lets one update set the same values on every id in a
            // group.
            foreach (var items in activiteitenRows
                .SelectMany(x => x.PersoneelskwartierenDictionary.SelectMany(y => y.Value)).Distinct()
                .Where(x => x.IsDirty).GroupBy(x => new { x.PersoneelsactiviteitId, x.LijnId }))
            {
                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (var itemsChunk in items.Chunk(251))
                {
                    // Batches of at most 251 ids, awaited one after another.
                    await UpdatePersoneelskwartier(itemsChunk.ToArray()).ConfigureAwait(false);
                }
            }

            // Takes line and activity from the first proxy; the grouping makes them equal for the
            // whole batch. All quarters whose id is in the list are updated in one multi-row
            // update.
            Task UpdatePersoneelskwartier(IReadOnlyList<PersoneelskwartierDto> proxies)
            {
                var personeelskwartierIds = proxies.Select(x => x.PersoneelskwartierId).ToArray();
                var proxy = new JalvotraApiDb.EntityClasses.EditablePersoneelskwartierEntity
                {
                    LijnId = proxies[0].LijnId,
                    PersoneelsactiviteitId = proxies[0].PersoneelsactiviteitId,
                    DatumBijgewerkt = DateTime.UtcNow,
                    BijgewerktDoorGebruiker = identityName
                };
                return new JalvotraApiDb.CollectionClasses.EditablePersoneelskwartierCollection().UpdateMultiAsync(proxy, JalvotraApiDb.HelperClasses.EditablePersoneelskwartierFields.PersoneelskwartierId == personeelskwartierIds);
            }
        }

        /// <summary>
        /// Applies one grid row to the employee's shared quarters, one day per start/end pair.
        /// Cells that do not look like a time pair, or that give no start quarter, remove this
        /// activity from that day.
        /// </summary>
        private static void UpdatePersoneelskwartierenForOneRow(ActiviteitenRowDto element, DateTime startDatum)
        {
            // Starts a day early because d is advanced at the top of each pass. The pair at index
            // 3 then maps to startDatum, the pair at 5 to the next day, and so on up to index 85
            // for day 42.
            var d = startDatum.AddDays(-1);
            MyLogger.Trace($"PersoneelId={element.PersoneelsId}, ActiviteitId={element.PersoneelsactiviteitId}");
            for (var j = 3; j < element.Row.Length; j += 2)
            {
                d = d.AddDays(1);
                // Days without any loaded quarter are skipped, so times entered for them are
                // ignored and no quarters are created.
                if (!element.PersoneelskwartierenDictionary.TryGetValue(d, out var kwartierProxies))
                {
                    continue;
                }

                var starttijdId = 0;
                var eindtijdId = 0;
                if (Helpers.Kwartieren.LooksLikeTimePair(element.Row[j], element.Row[j + 1]))
                {
                    var entity = element.Personeelsroosters.FirstOrDefault(y => y.Datum == d);

                    (starttijdId, eindtijdId) = Helpers.Kwartieren.GetKwartierRange(element.Row[j], element.Row[j + 1], entity);
                }

                // A start id of 0 means there is no usable range, so every quarter of the day that
                // holds this activity is cleared.
                if (starttijdId == 0)
                {
                    PersoneelskwartierDto.UpdateActiviteitToNull(element.PersoneelsactiviteitId, kwartierProxies);
                }
                else
                {
                    foreach (var kwartierProxy in kwartierProxies)
                    {
                        // Both bounds are inclusive; a quarter without a KwartierId never counts
                        // as active.
                        var isActive = kwartierProxy.KwartierId >= starttijdId && kwartierProxy.KwartierId <= eindtijdId;
                        // Example with range 33 to 36 and row priority 3: quarter 40 holding this
                        // activity is cleared, quarter 35 holding another activity at priority 5
                        // is taken over, and quarter 35 at priority 2 is left alone. Quarters
                        // already holding this activity inside the range are not touched, so they
                        // keep their line.
                        if (kwartierProxy.PersoneelsactiviteitId == element.PersoneelsactiviteitId && !isActive)
                        {
                            kwartierProxy.SetActiviteitNull();
                        }
                        else if (kwartierProxy.PersoneelsactiviteitId != element.PersoneelsactiviteitId && isActive &&
                                 element.BoekingsPrioriteit <= kwartierProxy.BoekingsPrioriteit)
                        {
                            // The quarter takes the row's priority, so a later row, which sorts at
                            // an equal or higher value, can replace it only when the values are
                            // equal.
                            kwartierProxy.SetActiviteit(element.PersoneelsactiviteitId, !element.IsProductief, element.BoekingsPrioriteit);
                        }
                    }
                }
            }
        }
    }
}
