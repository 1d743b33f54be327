/*
 * Turns per-line standstill administration for one department and date into flat table rows, and
 * writes an edited table back. Get first deletes incomplete planning records, then loads the
 * lines, the active status and that day's planning, and emits one 20-cell row per line. Post
 * parses 11-cell rows into up to three standstill slots per line and compares them with the stored
 * records. Exact matches are kept, the closest other records are updated and unmatched slots are
 * inserted. Leftover records are deleted, all in one unit of work committed in a single
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using Nancy.Extensions;
using Newtonsoft.Json;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using Transaction = JalvotraApiDb.HelperClasses.Transaction;

namespace ZenviVik.BusinessLogic
{
    internal static class StilstandAdministratieManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetStilstandAdministratieInputModel model)
        {
            // Runs before the query so rows with missing or zero start/end ids, or no status, are
            // deleted rather than returned; Get therefore has a write side effect.
            await CleanUpOrderlijnplanningCollection().ConfigureAwait(false);

            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();

            var lijnen = await metaData.Lijn
                                       .Where(x => x.AfdelingsId == afd.AfdelingsId)
                                       .OrderBy(x => x.LijnPositie)
                                       .ToArrayAsync()
                                       .ConfigureAwait(false);

            // The first non-standstill status id the query yields; FirstOrDefault gives 0 when
            // none exists, and then no planning counts as active below.
            var actieveStatus = await metaData.Lijnstatus
                                              .Where(x => !x.IsStilstand)
                                              .Select(x => x.LijnstatusId)
                                              .FirstOrDefaultAsync()
                                              .ConfigureAwait(false);

            // Prefetching status, quarter boundaries and order lets CreateRows and CreateStilstand
            // read those navigations from memory; the department filter goes through the related
            // line.
            var orderlijnplanning = await metaData.Orderlijnplanning
                                                  .WithPath(olp => olp.Prefetch(x => x.Lijnstatus)
                                                                      .Prefetch(x => x.KwartierStart)
                                                                      .Prefetch(x => x.KwartierEind)
                                                                      .Prefetch(x => x.Order))
                                                  .Where(x => x.Datum == model.Datum && x.Lijn.AfdelingsId == afd.AfdelingsId)
                                                  .ToArrayAsync()
                                                  .ConfigureAwait(false);

            // Emits four cells per requested index: status name, start time, end time and an empty
            // spacer; ElementAtOrDefault plus the null-conditionals turn a missing slot into
            // nulls, so indices 0–2 always give 12 cells.
            IEnumerable<object> CreateStilstand(OrderlijnplanningEntity[] stilstand, int[] indices)
            {
                foreach (var i in indices)
                {
                    yield return stilstand.ElementAtOrDefault(i)?.Lijnstatus.Naam;
                    yield return stilstand.ElementAtOrDefault(i)?.KwartierStart?.Begintijdstip;
                    yield return stilstand.ElementAtOrDefault(i)?.KwartierEind?.Eindtijdstip;
                    yield return null;
                }
            }

            // Emits seven cells; a line at position 3 with an empty name is shown as "Lijn 3", and
            // orders without a number are left out of the comma-separated list.
            IEnumerable<object> CreateRows(LijnEntity lijn, OrderlijnplanningEntity[] olp)
            {
                yield return lijn.LijnPositie;
                yield return string.IsNullOrEmpty(lijn.Lijnnaam) ? $"Lijn {lijn.LijnPositie}" : lijn.Lijnnaam;
                yield return string.Join(", ", olp.Select(x => x.Order?.Ordernummer).Where(s => !string.IsNullOrEmpty(s)));
                yield return null;
                // The Any guard yields null for a line with no active planning instead of calling
                // Min/Max on an empty sequence.
                yield return olp.Any() ? olp.Min(x => x.KwartierStart?.Begintijdstip) : null;
                yield return olp.Any() ? olp.Max(x => x.KwartierEind?.Eindtijdstip) : null;
                yield return null;
            }

            // Each line becomes 7 row cells, 12 standstill cells and its id, 20 cells in all; the
            // sequences are lazy and are built when the caller enumerates them.
            return lijnen.Select(lijn => new
            {
                lijn,
                actieveOlp = orderlijnplanning.Where(x => x.LijnId == lijn.LijnId && x.LijnstatusId == actieveStatus).ToArray()
            })
            .Select(a => new
            {
                a.lijn,
                a.actieveOlp,
                stilstand = orderlijnplanning.Where(x => x.LijnId == a.lijn.LijnId && x.Lijnstatus.IsStilstand).ToArray()
            })
            .Select(a => new IEnumerable<object>[]
                             {
                                 CreateRows(a.lijn, a.actieveOlp),
                                 CreateStilstand(a.stilstand, new []{  0,  1,  2 }),
                                 new object[] { a.lijn.LijnId }
                             }
                             .SelectMany(x => x));
        }

        // ReSharper disable once UnusedMember.Local
        private struct StilstandDto
        {
            /// <summary>
            /// Each id is 0 when its text lookup failed, which IsValid treats as unusable.
            /// </summary>
            public readonly int LijnstatusId;
            public readonly int StarttijdId;
            public readonly int EindtijdId;

            private StilstandDto(int lijnstatusId, int starttijdId, int eindtijdId)
            {
                LijnstatusId = lijnstatusId;
                StarttijdId = starttijdId;
                EindtijdId = eindtijdId;
            }

            /// <summary>
            /// Reads values[0..2] as status name, begin-time text and end-time text, so it needs at
            /// least three values; unknown text maps to 0.
            /// </summary>
            public static StilstandDto Create(IReadOnlyDictionary<string, int> lijnstatussen, params string[] values) =>
                new StilstandDto(
                    lijnstatussen.TryGetValue(values[0], out var lijnstatusId) ? lijnstatusId : 0,
                    Kwartieren.BeginTijdstippen.TryGetValue(values[1], out var starttijdId) ? starttijdId : 0,
                    Kwartieren.EindTijdstippen.TryGetValue(values[2], out var eindtijdId) ? eindtijdId : 0);

            /// <summary>
            /// Start 5 and end 3 is rejected; equal ids are accepted.
            /// </summary>
            public bool IsValid() => LijnstatusId != 0
                                     && StarttijdId != 0
                                     && EindtijdId != 0
                                     && EindtijdId >= StarttijdId;

            /// <summary>
            /// Compares only the three ids; line and date are filtered by the caller.
            /// </summary>
            public static bool Equals(EditableOrderlijnplanningEntity entity, StilstandDto dto) =>
                dto.LijnstatusId == entity.LijnstatusId
                && dto.StarttijdId == entity.StarttijdId
                && dto.EindtijdId == entity.EindtijdId;
        }

        public static async Task Post(IList<string[]> table, string identityName)
        {
            // Keeps rows of exactly 11 cells keyed by the line id in cell 0; of duplicate ids the
            // first row wins, and unparseable ids (null) or ids ≤ 0 are dropped because null > 0
            // is false.
            var checkedTable = table.Where(x => x.Length == 11)
                .Select(x => (Int32.TryParse(x[0], out var lijnId) ? (int?)lijnId : null, x))
                .DistinctBy(x => x.Item1)
                .Where(x => x.Item1 > 0)
                .ToDictionary(x => x.Item1, x => x.Item2);

            if (!checkedTable.Any())
            {
                return;
            }

            // The date comes from cell 1 of the first kept row only and is used for every row; an
            // unparseable date falls back to the SQL minimum and ends the call.
            var datum = DateTime.TryParse(checkedTable.First().Value[1], out var dt) ? dt : SqlDateTime.MinValue.Value;
            if (datum <= SqlDateTime.MinValue.Value)
            {
                return;
            }

            var metaData = new LinqMetaData();

            // Groups by name before building the dictionary so duplicate status names keep the
            // first fetched id instead of throwing on a duplicate key.
            var lijnstatussen = (await metaData.Lijnstatus
                                               .ToArrayAsync()
                                               .ConfigureAwait(false))
                                               .GroupBy(x => x.Naam)
                                               .Select(x => x.First())
                                               .ToDictionary(
                                                   x => x.Naam,
                                                   x => x.LijnstatusId);

            var actieveStatus = await metaData.Lijnstatus
                                              .Where(x => !x.IsStilstand)
                                              .Select(x => x.LijnstatusId)
                                              .FirstOrDefaultAsync()
                                              .ConfigureAwait(false);

            // Loads every stored record for the posted lines and date whose status is not the
            // active one; these are the candidates to keep, update or delete.
            var stilstandFromDb = await metaData.EditableOrderlijnplanning
                                            .Where(x => checkedTable.Keys.Contains(x.LijnId)
                                                        && x.Datum == datum
                                                        && x.LijnstatusId != actieveStatus)
                                            .ToArrayAsync()
                                            .ConfigureAwait(false);

            (List<EditableOrderlijnplanningEntity> entities, List<StilstandDto> result) RemoveMatchingEntities(IEnumerable<EditableOrderlijnplanningEntity> entities, DateTime date, KeyValuePair<int?, string[]> kvp)
            {
                // Cells 2–4, 5–7 and 8–10 are the three slots; slots with blank or unknown values
                // fail IsValid and are dropped.
                var initialEntities = entities.Where(x => x.LijnId == kvp.Key && x.Datum == date).ToArray();

                var initialDtos = new[] { 2, 5, 8 }
                    .Select(j => StilstandDto.Create(
                        lijnstatussen,
                        SliceArray(kvp.Value, j, 3)))
                    .Where(x => x.IsValid())
                    .ToArray();

                // Records and slots that match exactly cancel out and stay untouched; with stored
                // (A,1,4),(B,5,8) and input (A,1,4),(B,5,9), only (B,5,8) and (B,5,9) remain.
                var remainingEntities = initialEntities
                    .Where(x => !initialDtos.Any(y => StilstandDto.Equals(x, y)))
                    .ToList();

                var remainingDtos = initialDtos
                    .Where(x => !initialEntities.Any(y => StilstandDto.Equals(y, x)))
                    .ToList();

                if (remainingDtos.Count > 0)
                {
                    MyLogger.Trace(nameof(StilstandAdministratieManager) + "." + nameof(Post) +
                                 $": {kvp.Key}/{date:yyyy-MM-dd} requested modifications: {JsonConvert.SerializeObject(remainingDtos)}");
                }

                return (remainingEntities, remainingDtos);
            }

            void UpdateEntity(EditableOrderlijnplanningEntity entity, StilstandDto dto, string username)
            {
                entity.LijnstatusId = dto.LijnstatusId;
                entity.StarttijdId = dto.StarttijdId;
                entity.EindtijdId = dto.EindtijdId;
                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = username;
            }

            var uow = new UnitOfWork();

            foreach (var row in checkedTable)
            {
                var (remainingEntities, remainingDtos) = RemoveMatchingEntities(stilstandFromDb, datum, row);

                foreach (var dto in remainingDtos)
                {
                    // Scores each remaining record by how many of the three ids equal the slot's,
                    // keeps the highest and drops score 0; an empty result is a default tuple
                    // whose entity is null. (B,5,8) against (B,5,9) scores 2 and is updated.
                    var bestMatch = remainingEntities
                        .Select(entity => (entity, score: AcceptWhenScore(entity, dto)))
                        .OrderByDescending(x => x.score)
                        .Where(x => x.score > default(int))
                        .FirstOrDefault().entity;

                    if (!(bestMatch is null))
                    {
                        UpdateEntity(bestMatch, dto, identityName);
                        // Removing the chosen record prevents one record from being reused for a
                        // second slot.
                        remainingEntities.Remove(bestMatch);
                        uow.AddForSave(bestMatch);
                    }
                    else
                    {
                        uow.AddForSave(new EditableOrderlijnplanningEntity
                        {
                            LijnId = row.Key,
                            Datum = datum,
                            LijnstatusId = dto.LijnstatusId,
                            StarttijdId = dto.StarttijdId,
                            EindtijdId = dto.EindtijdId,
                            DatumBijgewerkt = DateTime.UtcNow,
                            BijgewerktDoorGebruiker = identityName
                        });
                    }
                }

                // Records no slot claimed are deleted, so clearing a slot in the input removes its
                // stored standstill.
                uow.AddCollectionForDelete(new EditableOrderlijnplanningCollection(remainingEntities));
            }

            // Counted before commit for the log line that follows.
            var elementsToDelete = uow.GetCollectionElementsToDelete().Sum(x => x.Collection.Count);

            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, nameof(uow)), true)
                     .ConfigureAwait(false);

            MyLogger.Trace(
                nameof(StilstandAdministratieManager) + "." + nameof(Post) + " " +
                $"Transaction UOW Insert: {uow.GetInsertQueue().Count}, Update: {uow.GetUpdateQueue().Count}, Delete: {elementsToDelete}.");

            // Counts matching ids, giving 0 to 3.
            static int AcceptWhenScore(EditableOrderlijnplanningEntity entity, StilstandDto dto) => new[]
                { dto.LijnstatusId == entity.LijnstatusId, dto.StarttijdId == entity.StarttijdId, dto.EindtijdId == entity.EindtijdId }.Count(x => x);
        }

        /// <summary>
        /// The | operators combine the predicates with OR, so a row meeting any single condition is
        /// deleted.
        /// </summary>
        private static Task CleanUpOrderlijnplanningCollection() =>
            new OrderlijnplanningCollection().DeleteMultiAsync(
                OrderlijnplanningFields.StarttijdId == DBNull.Value
                | OrderlijnplanningFields.StarttijdId == 0
                | OrderlijnplanningFields.EindtijdId == DBNull.Value
                | OrderlijnplanningFields.EindtijdId == 0
                | OrderlijnplanningFields.LijnstatusId == DBNull.Value);

        /// <summary>
        /// Copies count elements from offset; Post only passes 11-cell rows, so offset 8 with count
        /// 3 stays within bounds.
        /// </summary>
        private static T[] SliceArray<T>(T[] array, int offset, int count) =>
            new ArraySegment<T>(array, offset, count).ToArray();
    }
}
