/*
 * Reads, adds, changes and deletes department rows through LLBLGen entities, and passes them to
 * and from callers as arrays of strings or objects. Get returns a sorted one-column list of active
 * department names plus "department :: subdepartment" labels taken from staff records, while
 * GetAfdelingenVoorSector returns full rows, optionally filtered by sector name. Insert and Update
 * first turn sector names into IDs through GetSectorenLookup, log and skip rows of the wrong
 * length, and stamp each saved entity with the current UTC time and the caller's name. Insert
 * saves one collection, and Update commits all its rows in one ReadCommitted transaction.
 */
using Newtonsoft.Json;
using NLog;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic
{
    internal class AfdelingManager
    {
        /// <summary>
        /// Logger object.
        /// </summary>
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes records by given IDs.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static Task Delete(IList<int[]> model)
        {
            //Unwrap and parse input data.
            var ids = model.SelectMany(x => x).ToArray();

            // The inner arrays are flattened into one ID list, so [[1,2],[3]] deletes 1, 2 and 3
            // in a single statement; comparing the field to an array makes LLBLGen build a range
            // (IN) predicate.
            return new AfdelingCollection().DeleteMultiAsync(AfdelingFields.AfdelingsId == ids);
        }

        /// <summary>
        /// Returns list of all departments.
        /// </summary>
        /// <returns>List of all departments.</returns>
        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            //Get distinct list of departments.
            var metaData = new LinqMetaData();
            // Only active departments are listed here, and GetAfdelingenVoorSector applies no such
            // filter.
            var afdelingen = await (from x in metaData.Afdeling
                                    where x.IsActief
                                    select x.Afdelingsnaam).ToArrayAsync().ConfigureAwait(false);
            // A label is made only when the staff member has a department, a non-empty
            // subdepartment and an active parent department, giving for example "Finance ::
            // Payroll".
            var subafdelingen = await (from x in metaData.Personeel
                                       where x.AfdelingsId != null && x.Subafdeling != null && x.Subafdeling != "" && x.Afdeling.IsActief
                                       select x.Afdeling.Afdelingsnaam + " :: " + x.Subafdeling).ToArrayAsync().ConfigureAwait(false);

            // Union removes duplicates, because many staff share the same subdepartment. Each
            // string is wrapped in a one-element array so that it forms a one-column row.
            return afdelingen.Union(subafdelingen).OrderBy(s => s).Select(s => new[] { s });
        }

        /// <summary>
        /// Returns list of all departments for the selected sector.
        /// </summary>
        /// <param name="model"></param>
        /// <returns>List of all departments.</returns>
        public static async Task<IEnumerable<IEnumerable<object>>> GetAfdelingenVoorSector(GetAfdelingenVoorSectorInputModel model)
        {
            //Get distinct list of departments.
            var metaData = new LinqMetaData();
            //Get sectors.
            var sectoren = metaData.Sector.ToDictionary(x => x.SectorId, x => x.Sectornaam);

            //Get departments.
            AfdelingEntity[] afdelingen;
            // A null or empty sector, or "-", means no filter, so all departments are returned,
            // inactive ones included.
            if (string.IsNullOrEmpty(model.Sector) || model.Sector == "-")
            {
                afdelingen = await (from x in metaData.Afdeling
                                    orderby x.Afdelingsnaam
                                    select x).ToArrayAsync().ConfigureAwait(false);
            }
            else
            {
                // An unknown sector name gives an empty result rather than every department.
                var sector = metaData.Sector.FirstOrDefault(x => x.Sectornaam == model.Sector);
                afdelingen = sector == null
                    ? new AfdelingEntity[0]
                    : await (from x in metaData.Afdeling
                             where x.SectorId == sector.SectorId
                             orderby x.Afdelingsnaam
                             select x).ToArrayAsync().ConfigureAwait(false);
            }

            // The columns are ID, name, cost centre, sector name, X, Y and active as 1 or 0. A
            // null SectorId is looked up as 0, which gives null unless a sector with ID 0 exists.
            return afdelingen.Select(x => new object[] { x.AfdelingsId, x.Afdelingsnaam, x.Kostenplaats, sectoren.TryGetValue(x.SectorId ?? 0, out var sector) ? sector : null,
                x.AfdelingsnummerX, x.AfdelingsnummerY, x.IsActief ? 1 : 0 });
        }

        /// <summary>
        /// Saves new records to the database.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="identityName"></param>
        /// <returns></returns>
        public static async Task Insert(IList<string[]> table, string identityName)
        {
            var sectoren = await GetSectorenLookup().ConfigureAwait(false);

            var col = new AfdelingCollection();
            foreach (var row in table)
            {
                // The expected row is name, cost centre, sector name, X, Y and active flag.
                if (row.Length != 6)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 6 elements.");
                    continue;
                }
                int? sectorId = sectoren.TryGetValue(row[2], out var id) ? (int?)id : null;
                // A row whose sector name is not found is skipped without logging, unlike a row of
                // the wrong length.
                if (sectorId == null)
                {
                    continue;
                }

                // Any value other than "0" in the last column counts as active, including "" and
                // "false".
                col.Add(new AfdelingEntity
                {
                    Afdelingsnaam = row[0],
                    Kostenplaats = row[1],
                    SectorId = sectorId,
                    AfdelingsnummerX = row[3],
                    AfdelingsnummerY = row[4],
                    IsActief = row[5] != "0",
                    DatumBijgewerkt = DateTime.UtcNow,
                    BijgewerktDoorGebruiker = identityName,
                });
            }
            // All valid rows are saved together after the loop.
            await col.SaveMultiAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Updates existing records in the database.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="identityName"></param>
        /// <returns></returns>
        public static async Task Update(IList<string[]> table, string identityName)
        {
            var sectoren = await GetSectorenLookup().ConfigureAwait(false);

            var uow = new UnitOfWork();
            foreach (var row in table)
            {
                // The row layout is the same as in Insert, with the ID put in front.
                if (row.Length != 7)
                {
                    MyLogger.Error($"Incorrect length of row: {JsonConvert.SerializeObject(row)}. Expected exactly 7 elements.");
                    continue;
                }
                // A non-numeric ID and "0" both become 0, so both are rejected.
                var id = int.TryParse(row[0], out var i) ? i : 0;
                if (id == 0)
                {
                    MyLogger.Error($"Incorrect identifier for row: {JsonConvert.SerializeObject(row)}.");
                    continue;
                }

                // Building the entity with an ID fetches it, and IsNew stays true when no row with
                // that ID exists.
                var entity = new AfdelingEntity(id);
                if (entity.IsNew)
                {
                    MyLogger.Error($"Record with ID {id} not found in database.");
                    continue;
                }

                entity.Afdelingsnaam = row[1];
                entity.Kostenplaats = row[2];
                int? sectorId = sectoren.TryGetValue(row[3], out var sid) ? (int?)sid : null;
                // An unknown sector name keeps the stored sector, while Insert drops such a row.
                if (sectorId != null)
                {
                    entity.SectorId = sectorId;
                }

                entity.AfdelingsnummerX = row[4];
                entity.AfdelingsnummerY = row[5];
                entity.IsActief = row[6] != "0";

                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = identityName;
                uow.AddForSave(entity);
            }

            // All queued entities are saved in one transaction, and the true argument lets the
            // unit of work commit it.
            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a dictionary of sectors.
        /// </summary>
        /// <returns>Dictionary of sectors.</returns>
        private static async Task<Dictionary<string, int>> GetSectorenLookup()
        {
            //Get sectoren to lookup IDs.
            var metaData = new LinqMetaData();
            // Sectors with the same name are grouped and the lowest ID is kept, so "North" with
            // IDs 4 and 9 maps to 4 and ToDictionary never sees a duplicate key.
            var sectoren = (await metaData.Sector.ToArrayAsync().ConfigureAwait(false)).GroupBy(x => x.Sectornaam).ToDictionary(x => x.Key, x => x.Min(y => y.SectorId));

            return sectoren;
        }
    }
}
