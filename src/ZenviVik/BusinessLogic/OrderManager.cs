/*
 * Reads and writes order rows for a tabular front end through an LLBLGen data layer. Get loads the
 * orders linked to one department, directly or through work-department links, sorts them and
 * flattens each into an object array. Post takes ten-cell string rows keyed by order number and
 * updates the matching stored orders. It also reconciles each order's links against a
 * comma-separated cost-carrier list, and commits every change together at the end.
 */
using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using JalvotraApiDb.HelperClasses;
using ZenviVik.Helpers;
using ZenviVik.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

using LinqMetaData = JalvotraApiDb.Linq.LinqMetaData;
using QueryableExtensionMethods = SD.LLBLGen.Pro.LinqSupportClasses.QueryableExtensionMethods;

namespace ZenviVik.BusinessLogic
{
    class OrderManager
    {

        private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Get orders from the database.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetOrdersInputModel model)
        {
            AfdSubParam afd = new AfdSubParam(model.Afdeling);

            LinqMetaData metaData = new LinqMetaData();

            // Prefetching links and their departments lets the row builder read cost carriers
            // without extra queries. Active orders sort first, then by status text. When Sortering
            // is "datum", the newest end and start dates come next; otherwise those keys are a
            // constant null and change nothing before the sort by order number.
            OrderEntity[] orders = await metaData.Order
                .WithPath(
                o => o.Prefetch(x => x.OrderWerkafdelingen)
                        .SubPath(ow => ow.Prefetch(x => x.Afdeling))
                )
                .Where(x => x.AfdelingsId == afd.AfdelingsId || x.OrderWerkafdelingen.Any(y => y.AfdelingsId == afd.AfdelingsId))
                .OrderBy(x => x.Status == "Actief" ? 0: 1)
                .ThenBy(x => x.Status)
                .ThenByDescending(x => model.Sortering == "datum" ? x.EindDatum : null)
                .ThenByDescending(x => model.Sortering == "datum" ? x.StartDatum : null)
                .ThenBy(x => x.Ordernummer)
                .ToArrayAsync().ConfigureAwait(false);

            // The seventh cell joins the distinct linked cost carriers in sorted order, so links
            // to 300 and 100 give "100, 300", and the tenth cell is always null.
            return orders.Select(x => new object[]
            {
                x.Klant, x.Ordernummer, x.OmschrijvingExact, x.Opmerkingen, x.Actie, x.Kostenplaats, string.Join(", ", x.OrderWerkafdelingen.Select(y=>y.Afdeling?.Kostenplaats).Distinct().OrderBy(y => y)), x.AantalArtikelen, x.UrenPerArtikel , null, x.StartDatum, x.EindDatum, x.Status
            });
        }

        /// <summary>
        /// Create and update orders.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="identityName"></param>
        /// <returns></returns>
        public static async Task Post(IList<string[]> table, string identityName)
        {
            // filter out empty rows
            string[][] rows = table.Where(x => x.Length == 10).ToArray();
            // An empty table is only logged; the queries and commit still run.
            if (!rows.Any())
                MyLogger.Warn("OrderManager.Post: empty table.");

            // order numbers
            var ordernummers = rows.Select(x => x[0]).ToArray();

            // load existing orders
            OrderEntity[] orders;
            LinqMetaData metaData = new LinqMetaData();
            {
                orders = await metaData.Order
                    .WithPath(
                        o => o.Prefetch(x => x.OrderWerkafdelingen)
                            .SubPath(ow => ow.Prefetch(x => x.Afdeling))
                    )
                    .Where(x => ordernummers.Contains(x.Ordernummer))
                    .ToArrayAsync().ConfigureAwait(false);
            }

            // load all costcarriers
            Dictionary<string, int[]> costcarrierIdsByDepartmentCostcarrier;
            {
                var costcarriers = await metaData.Afdeling
                    .Where(x => x.Kostenplaats != null)
                    .Select(x => new { x.AfdelingsId, x.Kostenplaats })
                    .ToArrayAsync().ConfigureAwait(false);

                // Several departments can share a cost carrier, so each carrier maps to all their
                // ids.
                costcarrierIdsByDepartmentCostcarrier = costcarriers
                    .GroupBy(x => x.Kostenplaats)
                    .ToDictionary(x => x.Key, x => x.Select(y => y.AfdelingsId).ToArray());
            }

            //// merge into existing orders
            var joined = orders.Join(rows, o => o.Ordernummer.Trim(), r => r[0], (o, r) => new EntityRowJoin { Entity = o, Row = r });

            // merge into orders
            UnitOfWork unitOfWork = new UnitOfWork();
            // The join trims stored order numbers before matching, and rows with no matching
            // stored order are dropped, so only existing orders change.
            foreach (EntityRowJoin x in joined)
            {
                OrderEntity entity = x.Entity;
                string[] r = x.Row;

                entity.Opmerkingen = r[1];
                entity.Actie = r[2];
                // Cells 4 to 6 become zero when they don't parse under the current culture, and
                // date cells 7 and 8 become null.
                entity.AantalArtikelen = decimal.TryParse(r[4], out decimal aantalArtikelen) ? aantalArtikelen : default(decimal);
                entity.UrenPerArtikel = decimal.TryParse(r[5], out decimal urenPerArtikel) ? urenPerArtikel : default(decimal);
                entity.BenodigdeTijd = decimal.TryParse(r[6], out decimal benodigdeTijd) ? benodigdeTijd : default(decimal);
                entity.StartDatum = DateTime.TryParse(r[7], out DateTime startDatum) ? startDatum : (DateTime?)null;
                entity.EindDatum= DateTime.TryParse(r[8], out DateTime eindDatum) ? eindDatum : (DateTime?)null;
                // Any casing of "actief" is stored as "Actief", the literal Get sorts first.
                entity.Status = string.Equals(r[9], "Actief", StringComparison.OrdinalIgnoreCase) ? "Actief" : r[9];

                // Only orders with changed fields are saved, stamped with UTC time and the editing
                // user.
                if (entity.IsDirty)
                {
                    entity.Ordernummer = entity.Ordernummer.Trim();
                    entity.DatumBijgewerkt = DateTime.UtcNow;
                    entity.BijgewerktDoorGebruiker = identityName;

                    unitOfWork.AddForSave(entity);
                }

                // artikelgroups
                string[] kostenplaatsen = r[3].Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                // unchecked departments to delete
                var overblijfselen = entity.OrderWerkafdelingen.Where(y => !kostenplaatsen.Contains(y.Afdeling.Kostenplaats) || y.Afdeling.Kostenplaats == entity.Kostenplaats.ToString()).ToArray();
                // A link goes when its carrier is missing from cell 3 or equals the order's own
                // carrier. With cell 3 "100, 200", own carrier 100 and links to 100 and 300, both
                // links are removed.
                if (overblijfselen.Any())
                    unitOfWork.AddCollectionForDelete(new OrderWerkafdelingCollection(overblijfselen));

                // departments to add
                var existingCostcarriers = entity.OrderWerkafdelingen.Select(y => y.Afdeling.Kostenplaats).Concat(new[] { entity.Kostenplaats.ToString() });
                // In that example existing carriers are 100, 300 and own 100, so only 200 is
                // added.
                var toAdd = kostenplaatsen.Except(existingCostcarriers);

                // Carriers with no department are skipped; every department of a remaining carrier
                // gets a new link.
                foreach (int afdelingsId in costcarrierIdsByDepartmentCostcarrier.Join(toAdd, y => y.Key, y => y, (y, z) => y.Value).SelectMany(y => y))
                    unitOfWork.AddForSave(new OrderWerkafdelingEntity {OrderId = entity.OrderId, AfdelingsId = afdelingsId });
            }

            // All saves and deletes are written together in one ReadCommitted transaction.
            await unitOfWork.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        /// <summary>
        /// Pairs a loaded order with its table row for the merge loop.
        /// </summary>
        private class EntityRowJoin
        {
            public OrderEntity Entity;
            public string[] Row;
        }
    }
}
