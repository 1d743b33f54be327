/*
 * Reads, inserts, updates and deletes business unit rows through the LLBLGen data layer,
 * exchanging data as tables of rows. Reads return sequences of value arrays, and writes take one
 * string array per row. Insert and Update check each row's length, log and skip bad rows instead
 * of failing the batch, then save the remaining rows in one call. Both stamp every saved row with
 * the current UTC time and the given identity name. The class holds no state besides its logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    internal class BusinessunitManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flattens every id array into one list, so [[1,2],[3]] deletes ids 1, 2 and 3 in a single
        /// delete statement that matches the id field against all of them.
        /// </summary>
        public static Task Delete(IList<int[]> model)
        {
            var allIds = model.SelectMany(x => x).ToArray();
            var col = new BusinessunitCollection();
            return col.DeleteMultiAsync(BusinessunitFields.BusinessunitId == allIds);
        }

        /// <summary>
        /// Returns only active names, sorted after loading, each wrapped as a one-column row.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            var metaData = new LinqMetaData();
            var businessunits =
                await metaData.Businessunit
                    .Where(x => x.IsActief)
                    .Select(x => x.Businessunitnaam)
                    .ToArrayAsync()
                    .ConfigureAwait(false);

            return businessunits
                .OrderBy(s => s)
                .Select(s => new[] { s });
        }

        /// <summary>
        /// Each row is [name, active flag]; the flag is true for any value other than "0", so "1",
        /// "" and "ja" all mark the unit active.
        /// </summary>
        public static async Task Insert(IList<string[]> table, string identityName)
        {
            using (var col = new BusinessunitCollection())
            {
                foreach (var row in table)
                {
                    if (row.Length != 2)
                        MyLogger.Error("Incorrect length of row: " + JsonConvert.SerializeObject(row) +
                                       ". Expected exactly 2 elements.");
                    else
                        col.Add(new BusinessunitEntity
                        {
                            Businessunitnaam = row[0],
                            IsActief = row[1] != "0",
                            DatumBijgewerkt = DateTime.UtcNow,
                            BijgewerktDoorGebruiker = identityName
                        });
                }

                // Saves all collected entities in one call; rows rejected above are absent and
                // leave only their log entry.
                await col.SaveMultiAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns every unit, active or not, as [id, name, 1 or 0], ordered by name.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Select()
        {
            var metaData = new LinqMetaData();
            var businessunits =
                await metaData.Businessunit
                    .ToArrayAsync()
                    .ConfigureAwait(false);

            return businessunits
                .OrderBy(x => x.Businessunitnaam)
                .Select(x => new object[]
                {
                    x.BusinessunitId,
                    x.Businessunitnaam,
                    x.IsActief ? 1 : 0
                });
        }

        /// <summary>
        /// Each row is [id, name, active flag]; the flag follows the same "0" rule as Insert.
        /// </summary>
        public static async Task Update(IList<string[]> table, string identityName)
        {
            var uow = new UnitOfWork();
            foreach (var row in table)
            {
                if (row.Count() != 3)
                    MyLogger.Error("Incorrect length of row: " + JsonConvert.SerializeObject(row) +
                                   ". Expected exactly 3 elements.");
                else
                {
                    // An unparsable id maps to 0, which then takes the same rejection path as an
                    // explicit 0.
                    var id = int.TryParse(row.First(), out var i) ? i : 0;
                    if (id == 0)
                        MyLogger.Error("Incorrect identifier for row: " + JsonConvert.SerializeObject(row) + ".");
                    else
                    {
                        // Constructing the entity with an id fetches that row; IsNew stays true
                        // when no row has that id, so unknown ids are logged and skipped.
                        var entity = new BusinessunitEntity(id);
                        if (entity.IsNew)
                            MyLogger.Error($"Record with ID {id} not found in database.");
                        else
                        {
                            entity.Businessunitnaam = row.Skip(1).First();
                            entity.IsActief = row.Last() != "0";
                            entity.DatumBijgewerkt = DateTime.UtcNow;
                            entity.BijgewerktDoorGebruiker = identityName;
                            uow.AddForSave(entity);
                        }
                    }
                }
            }

            // All accepted rows are saved in one ReadCommitted transaction that commits at the
            // end, so either all of them are written or none.
            await uow.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true)
                .ConfigureAwait(false);
        }
    }
}
