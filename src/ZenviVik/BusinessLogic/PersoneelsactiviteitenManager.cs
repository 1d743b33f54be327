/*
 * Reads, inserts, updates and deletes Personeelsactiviteit rows through LLBLGen collections, LINQ
 * metadata queries and a unit of work. Get filters in memory the list GetAll fetches, in which
 * each row comes with its Hoofdactiviteit prefetched, while GetVoorHoofdactiviteit returns
 * grid-style rows of object arrays. Insert and Update take rows of strings and first build a
 * lookup from Hoofdactiviteit name to id. They log and skip malformed rows, then save what is left
 * in one batch. Delete flattens the id arrays it receives into one list and deletes those rows in
 * a single call.
 */
using NLog;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic
{
    internal static class PersoneelsactiviteitenManager
    {
        /// <summary>
        /// The nested id arrays are flattened, so [[1,2],[5]] gives {1,2,5}, and the field is
        /// compared against the whole array, so one call deletes every listed id.
        /// </summary>
        public static Task Delete(IList<int[]> model)
        {
            int[] ids = model.SelectMany(x => x).ToArray();

            PersoneelsactiviteitCollection col = new PersoneelsactiviteitCollection();

            return col.DeleteMultiAsync(PersoneelsactiviteitFields.PersoneelsactiviteitId == ids);
        }

        public static async Task<IEnumerable<IEnumerable<object>>> Get(string groep)
        {
            Func<PersoneelsactiviteitEntity, bool> predicate;

            // The "pauze" case keeps active rows whose Hoofdactiviteit is a pause, and
            // "beschikbaarheid" keeps active availability rows. Any other value, null included,
            // keeps all active rows.
            switch (groep)
            {
                case "pauze":
                    predicate = x => x.Hoofdactiviteit != null && x.Hoofdactiviteit.IsPauze && x.IsActief;
                    break;
                case "beschikbaarheid":
                    predicate = x => x.Hoofdactiviteit != null && x.Hoofdactiviteit.IsBeschikbaarheid && x.IsActief;
                    break;
                default:
                    predicate = x => x.IsActief;
                    break;
            }
            // Filtering runs in memory over the collection from GetAll, which can be served from
            // the resultset cache rather than a fresh query.
            PersoneelsactiviteitCollection col = await GetAll()
                .ConfigureAwait(false);

            // This re-sorts by HoofdactiviteitId and then Naam, replacing GetAll's order, and
            // wraps each name in a one-element array.
            return col
                .Where(predicate)
                .OrderBy(x => x.HoofdactiviteitId)
                .ThenBy(x => x.Naam)
                .Select(x => new string[] { x.Naam });
        }

        public static Task<PersoneelsactiviteitCollection> GetAll()
        {
            LinqMetaData metaData = new LinqMetaData();

            // Prefetching Hoofdactiviteit loads it with the rows, so the priority ordering and
            // Get's predicates work on loaded data; the result is cached for
            // Constants.CacheTimeSpan.
            return (from Personeelsactiviteit in metaData.Personeelsactiviteit.WithPath(pa => pa.Prefetch(x => x.Hoofdactiviteit))
                    orderby Personeelsactiviteit.Hoofdactiviteit.BoekingsPrioriteit descending, Personeelsactiviteit.Naam
                    select Personeelsactiviteit).CacheResultset(Constants.CacheTimeSpan).ExecuteAsync<PersoneelsactiviteitCollection>();
        }

        public static async Task<IEnumerable<IEnumerable<object>>> GetVoorHoofdactiviteit(GetActiviteitenVoorHoofdactiviteitInputModel model)
        {
            LinqMetaData metaData = new LinqMetaData();

            PersoneelsactiviteitEntity[] personeelsactiviteiten;

            // An empty, null or "-" Hoofdactiviteit means no filter, so every activity is
            // returned, sorted by name.
            if (string.IsNullOrEmpty(model.Hoofdactiviteit) || model.Hoofdactiviteit == "-")
            {
                personeelsactiviteiten = await (from Personeelsactiviteit in metaData.Personeelsactiviteit.WithPath(pa => pa.Prefetch(x => x.Hoofdactiviteit))
                                                orderby Personeelsactiviteit.Naam
                                                select Personeelsactiviteit).ToArrayAsync()
                .ConfigureAwait(false);
            }
            else
            {
                personeelsactiviteiten = await (from Personeelsactiviteit in metaData.Personeelsactiviteit.WithPath(pa => pa.Prefetch(x => x.Hoofdactiviteit))
                                                where Personeelsactiviteit.Hoofdactiviteit.Naam == model.Hoofdactiviteit
                                                orderby Personeelsactiviteit.Naam
                                                select Personeelsactiviteit).ToArrayAsync()
                .ConfigureAwait(false);
            }

            // Each row's column order is id, name, Hoofdactiviteit name (null when none), X, Y, Z,
            // WteCode, and IsActief as 1 or 0.
            return personeelsactiviteiten.Select(x => new object[] { x.PersoneelsactiviteitId, x.Naam, x.Hoofdactiviteit?.Naam, x.ActiviteitnummerX, x.ActiviteitnummerY, x.ActiviteitnummerZ, x.WteCode, x.IsActief ? 1 : 0 });
        }

        public static async Task Insert(IList<string[]> table, string identityName)
        {
            Dictionary<string, int> hoofdactiviteiten = await GetHoofdactiviteitenLookup()
                .ConfigureAwait(false);

            var col = new PersoneelsactiviteitCollection();

            foreach (var row in table)
            {
                // Expected layout is Naam, Hoofdactiviteit name, X, Y, Z, WteCode, active flag.
                if (row.Length != 7)
                {
                    MyLogger.Error($"Incorrect length of row: {Newtonsoft.Json.JsonConvert.SerializeObject(row)}. Expected exactly 7 elements.");
                    continue;
                }

                int? hoofdactiviteitId = hoofdactiviteiten.TryGetValue(row[1], out int id) ? (int?)id : null;

                // A row whose Hoofdactiviteit name is not in the lookup is dropped without any log
                // entry.
                if (hoofdactiviteitId != null)
                {
                    col.Add(new PersoneelsactiviteitEntity
                    {
                        Naam = row[0],
                        HoofdactiviteitId = hoofdactiviteitId,
                        ActiviteitnummerX = int.TryParse(row[2], out int x) ? (int?)x : null,
                        ActiviteitnummerY = int.TryParse(row[3], out int y) ? (int?)y : null,
                        ActiviteitnummerZ = int.TryParse(row[4], out int z) ? (int?)z : null,
                        WteCode = row[5],
                        IsActief = row[6] != "0",
                        DatumBijgewerkt = DateTime.UtcNow,
                        BijgewerktDoorGebruiker = identityName
                    });
                }
            }

            // All collected entities are saved in one call; if every row was skipped the
            // collection is empty.
            await col.SaveMultiAsync()
                .ConfigureAwait(false);
        }

        public static async Task Update(IList<string[]> table, string identityName)
        {
            Dictionary<string, int> hoofdactiviteiten = await GetHoofdactiviteitenLookup()
                .ConfigureAwait(false);

            var uow = new UnitOfWork();

            foreach (var row in table)
            {
                // The layout matches Insert's but is shifted by one, with the id first.
                if (row.Length != 8)
                {
                    MyLogger.Error($"Incorrect length of row: {Newtonsoft.Json.JsonConvert.SerializeObject(row)}. Expected exactly 8 elements.");
                    continue;
                }

                // An unparsable id becomes 0, which is then logged and skipped.
                int id = int.TryParse(row[0], out int i) ? i : 0;

                if (id == 0)
                {
                    MyLogger.Error($"Incorrect identifier for row: {Newtonsoft.Json.JsonConvert.SerializeObject(row)}.");
                    continue;
                }

                // Constructing with an id fetches the row, so IsNew still being true means no row
                // with that id exists.
                var entity = new PersoneelsactiviteitEntity(id);

                if (entity.IsNew)
                {
                    MyLogger.Error($"Record with ID {id} not found in database.");
                    continue;
                }

                entity.Naam = row[1];

                int? hoofdactiviteitId = hoofdactiviteiten.TryGetValue(row[2], out int hid) ? (int?)hid : null;

                // Unlike Insert, an unknown Hoofdactiviteit name keeps the stored one instead of
                // skipping the row.
                if (hoofdactiviteitId != null)
                {
                    entity.HoofdactiviteitId = hoofdactiviteitId;
                }

                // Empty cells clear the stored numbers to null.
                entity.ActiviteitnummerX = int.TryParse(row[3], out int x) ? (int?)x : null;
                entity.ActiviteitnummerY = int.TryParse(row[4], out int y) ? (int?)y : null;
                entity.ActiviteitnummerZ = int.TryParse(row[5], out int z) ? (int?)z : null;
                entity.WteCode = row[6];
                entity.IsActief = row[7] != "0";
                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = identityName;

                uow.AddForSave(entity);
            }

            // All queued saves run in one ReadCommitted transaction.
            await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true)
                .ConfigureAwait(false);
        }

        private static async Task<Dictionary<string, int>> GetHoofdactiviteitenLookup()
        {
            LinqMetaData metaData = new LinqMetaData();

            // Every Hoofdactiviteit row is loaded and grouped in memory. When names repeat, the
            // lowest id wins, so ids 4 and 9 both named "Pauze" map to 4. Lookups are
            // case-sensitive.
            return (await (from Hoofdactiviteit in metaData.Hoofdactiviteit
                           select Hoofdactiviteit).ToArrayAsync()
                .ConfigureAwait(false))
                .GroupBy(x => x.Naam)
                .ToDictionary(x => x.Key, x => x.Min(y => y.HoofdactiviteitId));
        }

        /// <summary>
        /// The logger is named after this class and records the skipped rows from Insert and
        /// Update.
        /// </summary>
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
    }
}
