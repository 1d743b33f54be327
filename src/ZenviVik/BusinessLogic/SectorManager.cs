/*
 * Reads, creates, updates and deletes sector rows through LLBLGen and exchanges them with callers
 * as rows of objects or string arrays. The read methods return one inner sequence per sector.
 * Insert and Update take rows of strings and turn a business unit name into its id through a
 * shared name lookup. They queue their entities in one unit of work that is committed once at the
 * end. Rows with the wrong shape are logged and skipped, so one bad row does not stop the rest of
 * the batch.
 */
using NLog;
using Newtonsoft.Json;
using ZenviVik.Models;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace ZenviVik.BusinessLogic
{
    class SectorManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the names of active sectors only, sorted in memory after the query, each wrapped
        /// as a one-element row.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            var metaData = new JalvotraApiDb.Linq.LinqMetaData();
            var sectoren = await metaData.Sector.Where(x => x.IsActief).Select(x => x.Sectornaam).ToArrayAsync().ConfigureAwait(false);
            return sectoren.OrderBy(s => s).Select(s => new[] { s });
        }

        public static async Task<IEnumerable<IEnumerable<object>>> GetSectorenVoorBusinessunit(GetSectorenVoorBusinessunitInputModel model)
        {
            var metaData = new JalvotraApiDb.Linq.LinqMetaData();
            // A null, empty or "-" business unit means no filter, so every sector, active or not,
            // is returned. The prefetch loads each sector's business unit so its name can be read
            // below.
            var sectoren = (string.IsNullOrEmpty(model.Businessunit) || model.Businessunit == "-")
                ? await metaData.Sector.WithPath(pa => pa.Prefetch(x => x.Businessunit)).OrderBy(x => x.Sectornaam).ToArrayAsync().ConfigureAwait(false)
                : await metaData.Sector.WithPath(pa => pa.Prefetch(x => x.Businessunit)).Where(x => x.Businessunit.Businessunitnaam == model.Businessunit).OrderBy(x => x.Sectornaam).ToArrayAsync().ConfigureAwait(false);
            // Each row is [id, name, business unit name or null, 1 if active else 0].
            return sectoren.Select(x => new object[] { x.SectorId, x.Sectornaam, x.Businessunit?.Businessunitnaam, x.IsActief ? 1 : 0 });
        }

        /// <summary>
        /// Expects rows of [name, business unit name, active flag]. A row whose business unit name
        /// is not in the lookup is dropped without any log entry.
        /// </summary>
        public static async Task Insert(IList<string[]> table, string identityName)
        {
            var businessunits = await GetBusinessunitsLookup().ConfigureAwait(false);
            var uow = new UnitOfWork();
            foreach (var row in table)
            {
                if (row.Length != 3)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 3 elements.");
                    continue;
                }

                int? businessunitId = businessunits.TryGetValue(row[1], out var id) ? id : (int?)null;
                if (businessunitId.HasValue)
                {
                    uow.AddForSave(new JalvotraApiDb.EntityClasses.SectorEntity
                    {
                        Sectornaam = row[0],
                        BusinessunitId = businessunitId,
                        IsActief = row[2] != "0",
                        DatumBijgewerkt = DateTime.UtcNow,
                        BijgewerktDoorGebruiker = identityName,
                    });
                }
            }
            // Nothing is written before this point; every queued save runs in this one
            // read-committed transaction.
            await uow.CommitAsync(new JalvotraApiDb.HelperClasses.Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        public static async Task Update(IList<string[]> table, string identityName)
        {
            var businessunits = await GetBusinessunitsLookup().ConfigureAwait(false);
            var uow = new UnitOfWork();
            foreach (var row in table)
            {
                // Expects rows of [id, name, business unit name, active flag].
                if (row.Length != 4)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 4 elements.");
                    continue;
                }

                // A non-numeric id parses to 0, so it is rejected in the same way as an explicit
                // 0.
                var id = int.TryParse(row[0], out var i) ? i : 0;
                if (id == 0)
                {
                    MyLogger.Error($"Incorrect identifier for row: {JsonConvert.SerializeObject(row)}.");
                    continue;
                }

                // Constructing the entity with an id fetches that row; IsNew still being true
                // means no row with this id exists.
                var entity = new JalvotraApiDb.EntityClasses.SectorEntity(id);
                if (entity.IsNew)
                {
                    MyLogger.Error("'Sector' with ID " + id + " not found in database.");
                    continue;
                }

                entity.Sectornaam = row[1];
                int? businessunitId = businessunits.TryGetValue(row[2], out var sid) ? sid : (int?)null;
                // An unknown business unit name keeps the sector's current business unit instead
                // of clearing it, while the name and active flag are still overwritten.
                if (businessunitId.HasValue)
                {
                    entity.BusinessunitId = businessunitId;
                }
                // Any value other than "0" marks the sector active, including "1" and an empty
                // string.
                entity.IsActief = row[3] != "0";
                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = identityName;

                uow.AddForSave(entity);
            }
            await uow.CommitAsync(new JalvotraApiDb.HelperClasses.Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        public static Task Delete(IList<int[]> model)
        {
            // Flattens the inner id arrays, so [[3],[5,7]] becomes [3,5,7]. Comparing the field
            // with the array gives an IN predicate, so one call deletes them all.
            var ids = model.SelectMany(x => x).ToArray();
            return new JalvotraApiDb.CollectionClasses.SectorCollection().DeleteMultiAsync(JalvotraApiDb.HelperClasses.SectorFields.SectorId == ids);
        }

        private static async Task<Dictionary<string, int>> GetBusinessunitsLookup()
        {
            var metaData = new JalvotraApiDb.Linq.LinqMetaData();
            // Business unit names can repeat, so rows are grouped by name and the smallest id is
            // kept. For example, ids 4 and 9 under one name map to 4.
            var businessunits = (await metaData.Businessunit.ToArrayAsync().ConfigureAwait(false))
                .GroupBy(x => x.Businessunitnaam)
                .ToDictionary(x => x.Key, x => x.Min(y => y.BusinessunitId));
            return businessunits;
        }
    }
}
