/*
 * Reads and writes the status of a department's orders. Get loads active orders that belong to the
 * department directly or through a work-department link. It sorts them by end date, start date and
 * order number when the sort key is "datum", and by order number otherwise. Each order becomes a
 * row of values in fixed positions. Post takes rows of status and order id and saves only orders
 * that exist and whose status changed, all in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.LinqSupportClasses;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using OrmSupportClasses = SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    static class OrderregistratieManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetOrderregistratieInputModel model)
        {
            var metaData = new LinqMetaData();
            var afd = new AfdSubParam(model.Afdeling);

            OrderCollection col;
            if (model.SortKey == "datum")
                col = await metaData.Order
                        .Where(IsActieveOrderVanAfdeling(afd.AfdelingsId))
                        .OrderBy(x => x.EindDatum)
                        .ThenBy(x => x.StartDatum)
                        .ThenBy(x => x.Ordernummer)
                    .ExecuteAsync<OrderCollection>().ConfigureAwait(false);
            else
                col = await metaData.Order
                        .Where(IsActieveOrderVanAfdeling(afd.AfdelingsId))
                        .OrderBy(x => x.Ordernummer)
                    .ExecuteAsync<OrderCollection>().ConfigureAwait(false);

            // The row layout is positional: status is always at index 0 and the order id at the
            // last index, with null placeholders at indexes 1 and 11, so any reordering shifts
            // what callers read.
            return col.Select(x => new object[] {
                x.Status,  // Moet eerst
                null, // Checkbox
                x.Klant,
                x.Ordernummer,
                x.OmschrijvingExact,
                x.Opmerkingen,
                x.Actie,
                x.Kostenplaats,
                x.BenodigdeTijd,
                x.StartDatum,
                x.EindDatum,
                null,  // M/V
                x.OrderId,  // Moet laatste
                });
        }

        public static async Task Post(IList<string[]> table, string identityName)
        {
            var uow = new OrmSupportClasses.UnitOfWork();
            foreach (var row in table)
            {
                // Only rows of exactly two cells, status then order id, are handled; others are
                // skipped without error.
                if (row.Length != 2)
                    continue;

                // An id that does not parse becomes 0, which leads to an order that is not found.
                int orderId = int.TryParse(row[1], out int i) ? i : 0;
                var order = new OrderEntity(orderId);
                // Orders that were not found, or whose status already matches, are skipped, so no
                // unneeded saves are queued.
                if (order.IsNew || order.Status == row[0])
                    continue;

                order.Status = row[0];
                // The update time is stored in UTC, together with the name of the user who made
                // the change.
                order.DatumBijgewerkt = DateTime.UtcNow;
                order.BijgewerktDoorGebruiker = identityName;
                uow.AddForSave(order);
            }
            // All queued saves commit together under ReadCommitted, so a failure part way through
            // leaves none of the rows written.
            await uow.CommitAsync(new JalvotraApiDb.HelperClasses.Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        /// <summary>
        /// Query (met expression) om de orders af gewerkt voor bepaald werkafdeling af gewerkt te krijgen
        /// </summary>
        /// <param name="afdelingsId">Is AfdelingId van de planningafdeling</param>
        internal static Expression<Func<OrderEntity, bool>> IsActieveOrderVanAfdeling(int afdelingsId) => x =>
            (x.Status == "Actief") &&
            (x.AfdelingsId == afdelingsId || x.OrderWerkafdelingen.Any(y => y.AfdelingsId == afdelingsId));
    }
}
