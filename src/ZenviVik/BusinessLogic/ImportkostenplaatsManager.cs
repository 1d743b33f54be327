/*
 * Keeps a table of import cost-center records, each linking a cost-center string to a department
 * id, and pushes those links onto active orders. Delete removes records by id, and Get returns one
 * row per distinct cost center. Insert and Update turn string rows into entities, log and skip
 * rows that don't fit, and save the rest in one unit of work. Both then call RemoveDuplicates
 * before AssignNewAfdelingenToOrders, so orders are re-linked against a table with one record per
 * cost center.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using NLog;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using static Nancy.Extensions.CollectionExtensions;

namespace ZenviVik.BusinessLogic
{
    internal class ImportkostenplaatsManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flattens the nested id arrays into one list, e.g. [[1,2],[3]] becomes 1,2,3, and deletes
        /// every matching row in a single DeleteMultiAsync call.
        /// </summary>
        public static Task Delete(IList<int[]> model)
        {
            var ids = model
                .SelectMany(x => x)
                .ToArray();
            var coll = new ImportkostenplaatsCollection();
            return coll.DeleteMultiAsync(ImportkostenplaatsFields.ImportkostenplaatsId == ids);
        }

        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            var metaData = new LinqMetaData();
            var importkostenplaatsen = await
                    metaData
                        .Importkostenplaats
                        .WithPath(p => p.Prefetch(x => x.Afdeling))
                        .OrderBy(x => x.Afdeling.Afdelingsnaam)
                        .ThenBy(x => x.Kostenplaats)
                        .ToArrayAsync()
                        .ConfigureAwait(false);
            // Grouping by Kostenplaats keeps the first record of each group. Because the array is
            // already sorted by department name, that is the duplicate whose department name sorts
            // first. The groups are then sorted again, and each record is projected to an object
            // array of id, cost center and department name.
            var query = importkostenplaatsen
                .GroupBy(x => x.Kostenplaats)
                .Select(x => x.First())
                .OrderBy(x => x.Afdeling.Afdelingsnaam)
                .ThenBy(x => x.Kostenplaats)
                .Select(x =>
                    new object[]
                    {
                        x.ImportkostenplaatsId,
                        x.Kostenplaats,
                        x.Afdeling.Afdelingsnaam
                    });
            return query;
        }

        /// <summary>
        /// Each row must hold exactly two values: the cost center and the department text.
        /// </summary>
        public static async Task Insert(IList<string[]> table, string identityName)
        {
            var uow = new UnitOfWork();

            foreach (var row in table)
            {
                if (row.Length != 2)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 2 elements.");
                    continue;
                }

                int afdelingsId;
                try
                {
                    // If the department text throws while it is read, the row is logged and
                    // skipped. If it yields a department id of 0, the row is skipped without a log
                    // entry.
                    var afdSubParam = new AfdSubParam(row[1]);
                    afdelingsId = afdSubParam.AfdelingsId;
                }
                catch (Exception e)
                {
                    MyLogger.Error(e, $"Incorrect afdeling for row: {JsonConvert.SerializeObject(row)}.");
                    continue;
                }

                if (afdelingsId == 0)
                    continue;

                var entity = new ImportkostenplaatsEntity
                {
                    Kostenplaats = row[0],
                    AfdelingsId = afdelingsId,
                    DatumBijgewerkt = DateTime.UtcNow,
                    BijgewerktDoorGebruiker = identityName
                };

                uow.AddForSave(entity);
            }

            // All rows collected in the loop are committed together in one ReadCommitted
            // transaction.
            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
            await RemoveDuplicates().ConfigureAwait(false);
            await AssignNewAfdelingenToOrders().ConfigureAwait(false);
        }

        // table => ID, Kostenplaats, Afdeling
        public static async Task Update(IList<string[]> table, string identityName)
        {
            // Each row must hold the record id, cost center and department text, in that order.
            var uow = new UnitOfWork();

            foreach (var row in table)
            {
                if (row.Length != 3)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 3 elements.");
                    continue;
                }

                // A non-numeric id or the text "0" both give 0, and the row is rejected.
                var id = int.TryParse(row[0], out var i)
                    ? i
                    : 0;
                if (id == 0)
                {
                    MyLogger.Error($"Incorrect identifier for row: {JsonConvert.SerializeObject(row)}.");
                    continue;
                }

                // Constructing the entity with an id fetches it, so IsNew being true means no
                // record with that id exists.
                var entity = new ImportkostenplaatsEntity(id);
                if (entity.IsNew)
                {
                    MyLogger.Error($"'Importkostenplaats' with ID {id} not found in database.");
                    continue;
                }

                // The cost center is assigned before the department is checked, but a row whose
                // department text throws is skipped and never saved.
                entity.Kostenplaats = row[1];
                
                int afdelingsId;
                try
                {
                    var afdSubParam = new AfdSubParam(row[2]);
                    afdelingsId = afdSubParam.AfdelingsId;
                }
                catch (Exception e)
                {
                    MyLogger.Error(e, $"Incorrect afdeling for row: {JsonConvert.SerializeObject(row)}.");
                    continue;
                }
                // A department id of 0 keeps the existing department, while the cost center and
                // the audit fields are still updated.
                if (afdelingsId != 0)
                {
                    entity.AfdelingsId = afdelingsId;
                }
                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = identityName;

                uow.AddForSave(entity);
            }

            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
            await RemoveDuplicates().ConfigureAwait(false);
            await AssignNewAfdelingenToOrders().ConfigureAwait(false);
        }

        private static async Task AssignNewAfdelingenToOrders()
        {
            // Only orders in one of these statuses, and with a cost center, are re-linked.
            var activeStatuses = new[] { "A", "Actief", "Wacht op materiaal" };

            var metaData = new LinqMetaData();

            var orders = await metaData
                .Order
                .Where(x => activeStatuses.Contains(x.Status) && x.Kostenplaats != null)
                .ExecuteAsync<OrderCollection>()
                .ConfigureAwait(false);

            // Import cost centers are parsed to int? so they can be joined to the order's cost
            // center, and non-numeric text becomes null. DistinctBy keeps one entry per parsed
            // value.
            var importKostenplaatsen = (await metaData
                    .Importkostenplaats
                    .ExecuteAsync<ImportkostenplaatsCollection>()
                    .ConfigureAwait(false))
                .Select(x =>
                    new
                    {
                        Kostenplaats = int.TryParse(x.Kostenplaats, out var i) ? (int?)i : null,
                        x.AfdelingsId
                    })
                .DistinctBy(x => x.Kostenplaats)
                .ToArray();

            // Pairs each order with the department of its matching cost center and keeps only
            // pairs whose department differs. For example, an order with cost center 4100 and
            // department 7, matched to an import record "4100" with department 9, is set to 9.
            // Unchanged orders are never saved.
            var joins = orders
                .Join(
                    importKostenplaatsen,
                    x => x.Kostenplaats,
                    x => x.Kostenplaats,
                    (order, ikp) => new
                    {
                        order,
                        ikp.AfdelingsId
                    })
                .Where(x => x.order.AfdelingsId != x.AfdelingsId);

            var uow = new UnitOfWork();
            foreach (var join in joins)
            {
                join.order.AfdelingsId = join.AfdelingsId;
                uow.AddForSave(join.order);
            }

            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        private static async Task RemoveDuplicates()
        {
            var metaData = new LinqMetaData();
            var current = await metaData
                .Importkostenplaats
                .ExecuteAsync<ImportkostenplaatsCollection>()
                .ConfigureAwait(false);
            // Groups by the exact cost-center string and marks every record after the first in
            // each group for deletion. For example, three records "4100" lead to two deletions.
            // The fetch has no ordering, so which record survives follows the order the database
            // returns.
            var duplicates = current
                .GroupBy(x => x.Kostenplaats)
                .SelectMany(x =>
                    x
                        .Skip(1)
                        .Select(y => y.ImportkostenplaatsId))
                .ToArray();
            // When there are no duplicates, no delete is issued.
            if (!duplicates.Any())
                return;

            var toRemove = new ImportkostenplaatsCollection();
            await toRemove.DeleteMultiAsync(ImportkostenplaatsFields.ImportkostenplaatsId == duplicates).ConfigureAwait(false);
        }
    }
}
