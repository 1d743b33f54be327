/*
 * Reads and writes a daily grid that places orders on the production lines (Lijn) of one
 * department. Get first makes sure every Lijn exists and removes duplicate planning rows for the
 * day. It then returns one flat row per active order, with one slot group for each of 25 line
 * positions. Post takes rows in the same positional layout and turns each start/end pair into a
 * DTO. It then deletes, updates or inserts Orderlijnplanning records, and all of these changes are
 * committed together in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    internal static class OrderlijnplanningManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each returned row holds 82 values: 7 order fields, then 25 groups of three (a null, the
        /// start time, the end time). Group k belongs to the Lijn whose LijnPositie is k.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetOrderlijnplanningInputModel model)
        {
            var metaData = new LinqMetaData();
            var afd = new AfdSubParam(model.Afdeling);

            // Make sure all Lijn exist BEFORE getting Orderlijnplanningen
            await LijnenManager.EnsureLijnen(afd.AfdelingsId).ConfigureAwait(false);

            // Ensure single Orderlijnplanning per Lijn
            await EnsureSingleOrderPerLijn(afd.AfdelingsId, model.Datum).ConfigureAwait(false);

            // The prefetch filter limits each order's plannings to this date and department, and
            // drops any whose Lijnstatus is a standstill. Orders themselves must be Actief, and
            // the date must fall inside their optional StartDatum/EindDatum range. They must also
            // belong to the department directly or through OrderWerkafdelingen.
            var orders = await metaData.Order
                .WithPath(o => o
                    .Prefetch(x => x.Orderlijnplanningen)
                    .FilterOn(x => x.Datum == model.Datum && x.Lijn.AfdelingsId == afd.AfdelingsId && (x.Lijnstatus == null || !x.Lijnstatus.IsStilstand))
                    .SubPath(olp => olp.Prefetch(x => x.Lijn))
                ).Where(x => x.Status == "Actief" && (x.StartDatum == null || x.StartDatum <= model.Datum) && (x.EindDatum == null || x.EindDatum >= model.Datum) && (x.AfdelingsId == afd.AfdelingsId || x.OrderWerkafdelingen.Any(y => y.AfdelingsId == afd.AfdelingsId)))
                .OrderBy(x => x.Klant).ThenBy(x => x.Ordernummer).ExecuteAsync<OrderCollection>().ConfigureAwait(false);

            // Rows are produced lazily by the local iterator, so each order's values are only
            // yielded when a caller enumerates the row.
            return orders.Select(entity => Enumerate(entity));

            IEnumerable<object> Enumerate(OrderEntity entity)
            {
                yield return entity.Klant;
                yield return entity.Ordernummer.Trim();
                yield return entity.OmschrijvingExact;
                yield return entity.Opmerkingen;
                yield return entity.BenodigdeTijd;
                yield return entity.StartDatum;
                yield return entity.EindDatum;
                // If no planning exists for a position, its start and end values are null. If
                // several exist, the first one found is used.
                foreach (var positie in Enumerable.Range(1, 25))
                {
                    var orderlijnplanning = entity.Orderlijnplanningen.FirstOrDefault(x => x.Lijn.LijnPositie == positie);
                    // A fixed null keeps every position group three values wide, so column offsets
                    // stay constant.
                    yield return null;
                    yield return orderlijnplanning?.KwartierStart?.Begintijdstip;
                    yield return orderlijnplanning?.KwartierEind?.Eindtijdstip;
                }
            }
        }

        public static async Task Post(IEnumerable<string[]> table, string identityName)
        {
            // Only rows with 53 cells are used: afdeling, ordernummer, datum, then 25 start/end
            // pairs. Rows of any other length are dropped without notice.
            var checkedTable = table.Where(x => x.Length == 53).ToArray();

            if (checkedTable.Length == 0)
            {
                return;
            }

            // The department is taken from the first valid row only and then applies to the whole
            // batch.
            var afd = new AfdSubParam(checkedTable[0][0]);
            var metaData = new LinqMetaData();

            var orders = await metaData.Order.Where(x => checkedTable.Select(y => y[1]).Contains(x.Ordernummer)).ToArrayAsync().ConfigureAwait(false);
            var lijnen = await metaData.Lijn.Where(x => x.AfdelingsId == afd.AfdelingsId).OrderBy(x => x.LijnPositie).ToArrayAsync().ConfigureAwait(false);

            // The active status is the lowest LijnstatusId that is not a standstill. If there is
            // none, processing continues with a null status after the error is logged.
            var statusActive = await metaData.Lijnstatus.OrderBy(x => x.LijnstatusId).FirstOrDefaultAsync(x => !x.IsStilstand).ConfigureAwait(false);
            if (statusActive == null)
            {
                MyLogger.Error("Lijnstatus \"Active\" not found. (IsStilstand == false)");
            }

            // The steps must run in this order. DTOs are built from the input rows. Records with a
            // zero time id are deleted before existing entities are loaded. The changes are then
            // written in one commit.
            var dtos = CreateOrderlijnplanningDtos(checkedTable, orders, lijnen);

            var orderlijnplanning = await GetEditableOrderlijnplanningEntities(metaData, dtos, statusActive).ConfigureAwait(false);

            await PersistDtosToDatabase(dtos, orderlijnplanning, statusActive, identityName).ConfigureAwait(false);
        }

        private static List<OrderlijnplanningDto> CreateOrderlijnplanningDtos(string[][] checkedTable, OrderEntity[] orders,
            LijnEntity[] lijnen)
        {
            var dtos = new List<OrderlijnplanningDto>();

            foreach (var row in checkedTable)
            {
                var order = orders.FirstOrDefault(x => x.Ordernummer == row[1]);
                // A date that cannot be parsed falls back to the SQL minimum date instead of
                // throwing.
                var datum = DateTime.TryParse(row[2], out var temp) ? temp : SqlDateTime.MinValue.Value;
                // Pairs start at index 3 and map to position (n-1)/2. For example, n=3 reads cells
                // 3 and 4 for position 1, and n=51 reads cells 51 and 52 for position 25.
                for (var n = 3; n < 53; n += 2)
                {
                    // A time text that is not found in the Kwartieren lookups becomes id 0. Later
                    // steps treat 0 as "no planning" for that position.
                    var starttijdId = Kwartieren.BeginTijdstippen.TryGetValue(row[n], out var value) ? value : 0;
                    var eindtijdId = Kwartieren.EindTijdstippen.TryGetValue(row[n + 1], out var value1) ? value1 : 0;
                    dtos.Add(new OrderlijnplanningDto
                    {
                        Order = order,
                        Datum = datum,
                        Lijn = lijnen.FirstOrDefault(x => x.LijnPositie == ((n - 1) / 2)),
                        StarttijdId = starttijdId,
                        EindtijdId = eindtijdId
                    });
                }
            }

            return dtos;
        }

        /// <summary>
        /// Ensures that one Lijn only has one Orderlijnplanning on a given day by deleting all except the first duplicate.
        /// </summary>
        /// <param name="afdelingsId"></param>
        /// <param name="datum"></param>
        /// <returns></returns>
        private static async Task EnsureSingleOrderPerLijn(int afdelingsId, DateTime datum)
        {
            var metaData = new LinqMetaData();

            // Loads every planning of the department for the given day, whatever its order, so
            // duplicates across different orders on the same Lijn are found too.
            var orderlijnplanningen = await metaData.Orderlijnplanning
                .Where(x => x.Lijn.AfdelingsId == afdelingsId && x.Datum == datum)
                .ToArrayAsync().ConfigureAwait(false);

            // Within each LijnId group the record with the lowest OrderlijnplanningId is kept and
            // the rest are marked for deletion. For example, ids 7, 3 and 9 on one Lijn keep 3 and
            // delete 7 and 9.
            var duplicates = orderlijnplanningen
                .GroupBy(x => x.LijnId)
                .SelectMany(x => x.OrderBy(y => y.OrderlijnplanningId).Skip(1)).ToArray();

            if (duplicates.Length == 0)
            {
                return;
            }

            MyLogger.Debug($"{nameof(EnsureSingleOrderPerLijn)}: delete {duplicates.Length} duplicate records for afdeling {afdelingsId} on {datum:yyyy-MM-dd}");

            var uow = new UnitOfWork();
            uow.AddCollectionForDelete(new OrderlijnplanningCollection(duplicates));

            try
            {
                // A failed delete is logged and swallowed, so Get still goes on and returns its
                // data.
                await uow.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                MyLogger.Error(e, $"{nameof(EnsureSingleOrderPerLijn)}: {e.Message}");
            }
        }

        private static async Task<EditableOrderlijnplanningEntity[]> GetEditableOrderlijnplanningEntities(LinqMetaData metaData, IReadOnlyCollection<OrderlijnplanningDto> dtos, LijnstatusEntity statusActive)
        {
            using (var col = new OrderlijnplanningCollection())
            {
                // This delete has no order, date or department filter. It removes every
                // Orderlijnplanning in the table that has a zero start or end id.
                await col.DeleteMultiAsync(
                    OrderlijnplanningFields.StarttijdId == 0 |
                    OrderlijnplanningFields.EindtijdId == 0).ConfigureAwait(false);
            }

            // Orders and dates are collected separately, so the query may return entities for
            // combinations that are not in the DTOs. PersistDtosToDatabase matches each one
            // exactly on order, date and LijnId.
            var orderIds = dtos.Select(x => x.Order.OrderId).Cast<int?>().Distinct().ToArray();
            var datums = dtos.Select(x => x.Datum).Cast<DateTime?>().Distinct().ToArray();

            var lijnstatusId = statusActive?.LijnstatusId;
            // Only plannings that carry the active status are loaded for editing. Plannings with
            // another status are not matched, so a DTO for their slot takes the insert path
            // instead.
            return await metaData.EditableOrderlijnplanning
                .Where(x => x.LijnstatusId == lijnstatusId && orderIds.Contains(x.OrderId) && datums.Contains(x.Datum))
                .ToArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each DTO is handled by a three-way rule. With no matching entity, it is inserted only if
        /// both ids are non-zero. With a matching entity, it is deleted if either id is 0, and
        /// otherwise updated with the new times and audit fields.
        /// </summary>
        private static async Task PersistDtosToDatabase(IEnumerable<OrderlijnplanningDto> dtos, EditableOrderlijnplanningEntity[] orderlijnplanning, LijnstatusEntity statusActive, string identityName)
        {
            var uow = new UnitOfWork();

            foreach (var dto in dtos)
            {
                // When several loaded entities match, only the first one is updated or deleted.
                var entity = orderlijnplanning.FirstOrDefault(x => x.OrderId == dto.Order.OrderId && x.Datum == dto.Datum && x.LijnId == dto.Lijn.LijnId);

                if (entity == null)
                {
                    if (dto.StarttijdId == 0)
                    {
                        continue;
                    }
                    if (dto.EindtijdId == 0)
                    {
                        continue;
                    }
                    uow.AddForSave(new OrderlijnplanningEntity
                    {
                        OrderId = dto.Order.OrderId,
                        Datum = dto.Datum,
                        LijnId = dto.Lijn.LijnId,
                        StarttijdId = dto.StarttijdId,
                        EindtijdId = dto.EindtijdId,
                        LijnstatusId = statusActive?.LijnstatusId,
                        DatumBijgewerkt = DateTime.UtcNow,
                        BijgewerktDoorGebruiker = identityName
                    });
                }
                else
                {
                    if (dto.StarttijdId == 0 || dto.EindtijdId == 0)
                    {
                        uow.AddForDelete(entity);
                        continue;
                    }
                    entity.StarttijdId = dto.StarttijdId;
                    entity.EindtijdId = dto.EindtijdId;
                    entity.DatumBijgewerkt = DateTime.UtcNow;
                    entity.BijgewerktDoorGebruiker = identityName;
                    uow.AddForSave(entity);
                }
            }

            // All inserts, updates and deletes are committed together under ReadCommitted, so an
            // error leaves none of them stored.
            await uow.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

#pragma warning disable IDE1006
        /// <summary>
        /// Holds one input cell pair resolved to its order, date, Lijn and time ids before it is
        /// persisted.
        /// </summary>
        private class OrderlijnplanningDto
        {
            public OrderEntity Order;
            public DateTime Datum;
            public LijnEntity Lijn;
            public int StarttijdId;
            public int EindtijdId;
        }
#pragma warning restore IDE1006
    }
}
