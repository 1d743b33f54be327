/*
 * Reads and writes a six-week (42-day) staff roster grid for one department. Get loads active
 * staff matching the department filter, with their roster rows for the 42 days already fetched,
 * and turns each person into one flat row of values. Post takes rows of staff id, start date and
 * 84 time cells, compares each day with the stored roster, and deletes, updates or bulk-inserts
 * day records in one transaction per row. Every posted staff id and date is collected, and after
 * all rows are done those pairs drive a per-department, per-date normalization of quarter-hour
 * records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using JalvotraApiDb;
using JalvotraApiDb.Linq;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    internal class RoosterAfdelingManager
    {
        private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetRoosterAfdelingInputModel model)
        {
            // An empty department or a date before Constants.MinDate gives a single empty row, not
            // an empty sequence.
            if (string.IsNullOrEmpty(model.Afdeling) || model.Datum < Constants.MinDate)
                return new[] { new object[] { } };

            // AfdSubParam yields the department id and subdepartment that the filter below uses.
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            var personeel = await metaData.ActiefPersoneel
                .WithPath(GetPrefetchPath(model.Datum))
                .Where(GetAfdelingFilter(afd.AfdelingsId, afd.Subafdeling))
                .OrderBy(x => x.Achternaam).ThenBy(x=>x.PersoneelsId)
                .ExecuteAsync<ActiefPersoneelCollection>().ConfigureAwait(false);

            // Select is lazy, so GetRow runs only as the caller enumerates, over the collection
            // already loaded with its prefetched rosters.
            return personeel
                .Select(entity => GetRow(entity, model.Datum));
        }

        /// <summary>
        /// Yields 87 values: surname, first name, then a start and end time for each of 42 days,
        /// then the staff id. For example, values 2 and 3 are day 0 and values 84 and 85 are day
        /// 41.
        /// </summary>
        internal static IEnumerable<object> GetRow(ActiefPersoneelEntity entity, DateTime datum)
        {
            yield return entity.Achternaam;
            yield return entity.Voornaam;
            foreach (var d in Enumerable.Range(0, 42).Select(i => datum.AddDays(i)))
            {
                // The match uses exact DateTime equality, so a stored date with a time part counts
                // as no roster for that day.
                var rooster = entity.Personeelsroosters.FirstOrDefault(x => x.Datum == d);
                if (rooster == null)
                {
                    // Two nulls keep the later days in their columns when a day has no roster.
                    yield return null;
                    yield return null;
                    continue;
                }
                // A missing start or end quarter gives null for that cell alone.
                yield return rooster.KwartierStart?.Begintijdstip;
                yield return rooster.KwartierEind?.Eindtijdstip;
            }
            // The id comes last here, while Post expects it first, followed by the start date.
            yield return entity.PersoneelsId;
        }

        internal static Expression<Func<ActiefPersoneelEntity, bool>> GetAfdelingFilter(int afdelingsId, string subafdeling)
        {
            // A person matches on either home or work department; an empty subafdeling turns the
            // subdepartment check off.
            return x => (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId) && (subafdeling == "" || x.Subafdeling == subafdeling);
        }

        internal static Func<IPathEdgeRootParser<ActiefPersoneelEntity>, IPathEdgeRootParser<ActiefPersoneelEntity>> GetPrefetchPath(DateTime datum)
        {
            // The window [datum, datum + 42 days) matches the 42 days GetRow walks. The sub-paths
            // load the start and end quarters, so GetRow can read times from memory.
            return p => p
                .Prefetch<PersoneelsroosterEntity>(x => x.Personeelsroosters).FilterOn(x => x.Datum >= datum && x.Datum < datum.AddDays(42)).OrderBy(x => x.Datum)
                .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierStart))
                .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierEind));
        }

        public static async Task Post(IList<string[]> table, string identityName)
        {
            var metaData = new LinqMetaData();
            var personeelskwartierenNormalizeHandler = new PersoneelskwartierenNormalizeHandler();
            // 86 is 2 + 42 × 2. Rows of any other length, or with an empty id or date, are skipped
            // without notice.
            var checkedTable = table.Where(x => x.Length == 86 && x.Take(2).All(y => !string.IsNullOrEmpty(y)));
            foreach (var row in checkedTable)
            {
                // A bad id or date throws here and stops the loop, but rows before it have already
                // been committed.
                var personeelsId = int.Parse(row[0]);
                var datum = DateTime.Parse(row[1]);
                personeelskwartierenNormalizeHandler.Add(datum, personeelsId);
                // A fresh unit of work and bulk copier for each row let each row commit on its
                // own.
                var uow = new UnitOfWork();
                var bulkInsert = new SqlBulkCopier<EditablePersoneelsroosterEntity>();
                using (var rooster = await metaData.EditablePersoneelsrooster.Where(x => x.PersoneelsId == personeelsId && x.Datum >= datum && x.Datum < datum.AddDays(42))
                    .WithPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierStart))
                    .WithPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierEind))
                    .ExecuteAsync<EditablePersoneelsroosterCollection>().ConfigureAwait(false))
                {
                    // d starts one day early so the first increment lands on datum: i = 2 is
                    // datum, i = 4 is datum + 1, and i = 84 is datum + 41.
                    var d = datum.AddDays(-1);
                    for (var i = 2; i < row.Length; i += 2)
                    {
                        d = d.AddDays(1);
                        var roosterOpDatum = rooster.FirstOrDefault(x => x.Datum == d);
                        // Text that isn't a known quarter, including empty text, maps to 0.
                        var startTijdId = Kwartieren.BeginTijdstippen.TryGetValue(row[i], out var startId) ? startId : 0;
                        var eindTijdId = Kwartieren.EindTijdstippen.TryGetValue(row[i + 1], out var eindId) ? eindId : 0;
                        // If either time is missing, the day is cleared: a stored row is deleted,
                        // otherwise nothing happens.
                        if (startTijdId == 0 || eindTijdId == 0)
                        {
                            if (roosterOpDatum == null)
                                continue;
                            MyLogger.Trace($"Remove Personeelsrooster entity: {personeelsId} {d:yyyy-MM-dd} (PK {roosterOpDatum.PersoneelsroosterId})");
                            uow.AddForDelete(roosterOpDatum);
                            continue;
                        }

                        // New days go to the bulk copier. Stored days are saved only when a time
                        // differs, so unchanged days cause no write.
                        if (roosterOpDatum == null)
                        {
                            MyLogger.Trace($"Add new Personeelsrooster entity: {personeelsId} {d:yyyy-MM-dd} {startTijdId} {eindTijdId}");
                            bulkInsert.Add(new EditablePersoneelsroosterEntity { PersoneelsId = personeelsId, Datum = d, StarttijdId = startTijdId, EindtijdId = eindTijdId, DatumBijgewerkt = DateTime.UtcNow, BijgewerktDoorGebruiker = identityName });
                        }
                        else if (roosterOpDatum.StarttijdId != startTijdId || roosterOpDatum.EindtijdId != eindTijdId)
                        {
                            roosterOpDatum.StarttijdId = startTijdId;
                            roosterOpDatum.EindtijdId = eindTijdId;
                            roosterOpDatum.DatumBijgewerkt = DateTime.UtcNow;
                            roosterOpDatum.BijgewerktDoorGebruiker = identityName;
                            uow.AddForSave(roosterOpDatum);
                        }
                    }
                    // Unit-of-work changes commit before the bulk insert, inside the same
                    // transaction. Nothing is final until transaction.Commit.
                    using (var transaction = new Transaction(IsolationLevel.ReadCommitted, "uow"))
                    {
                        // Built before CommitAsync, so the delete count is taken before the
                        // commit. The insert and update counts are read later, in GetMessage.
                        var logStatement = new TransactionLogStatement(uow, bulkInsert);
                        await uow.CommitAsync(transaction).ConfigureAwait(false);
                        await bulkInsert.SaveAsync(transaction).ConfigureAwait(false);
                        MyLogger.Trace($"{nameof(RoosterAfdelingManager)}.{nameof(Post)} {personeelsId} StartDate: {datum:yyyy-MM-dd} {logStatement.GetMessage()}");
                        transaction.Commit();
                    }
                }
            }

            // Normalization runs once, after every row has been committed.
            await personeelskwartierenNormalizeHandler.Run().ConfigureAwait(false);
        }
        /// <summary>
        /// Builds a trace summary of one row's transaction from the unit-of-work queues and the
        /// bulk copier count.
        /// </summary>
        public class TransactionLogStatement
        {
            private readonly SqlBulkCopier<EditablePersoneelsroosterEntity> _bulkInsert;
            private readonly int _elementsToDelete;
            private readonly UnitOfWork _uow;

            public TransactionLogStatement(UnitOfWork uow, SqlBulkCopier<EditablePersoneelsroosterEntity> bulkInsert)
            {
                _uow = uow;
                _bulkInsert = bulkInsert;
                _elementsToDelete = uow.GetEntityElementsToDelete().Count;
            }

            public string GetMessage() => $"Transaction UOW Insert: {_uow.GetInsertQueue().Count}, Update: {_uow.GetUpdateQueue().Count}, Delete: {_elementsToDelete}. " +
                                          $"BulkInsert: {_bulkInsert.Count}";
        }

        /// <summary>
        ///     At every Planningmutation the personeelskwartieren must be recalculated for the planning afdelingen.
        ///     This class normalizes remaining personeelskwartieren.
        /// </summary>
        private class PersoneelskwartierenNormalizeHandler
        {
            /// <summary>
            /// Keyed by the posted start date. Ids are appended without checking for duplicates.
            /// </summary>
            private readonly Dictionary<DateTime, List<int>> _items = new Dictionary<DateTime, List<int>>();

            public void Add(DateTime datum, int personeelsId)
            {
                if (_items.ContainsKey(datum))
                    _items[datum].Add(personeelsId);
                else
                    _items.Add(datum, new List<int> { personeelsId });
            }

            public async Task Run()
            {
                using (var enumerator = _items.GetEnumerator())
                    while (enumerator.MoveNext())
                    {
                        var kvp = enumerator.Current;
                        // One query per date finds the distinct departments of the posted staff,
                        // reading Personeel rather than ActiefPersoneel.
                        var afdelingen = await new LinqMetaData().Personeel
                            .Where(x => kvp.Value.Contains(x.PersoneelsId)).Select(x => x.AfdelingsId).Distinct().ToArrayAsync().ConfigureAwait(false);
                        // A null department id becomes 0 and is dropped, as are all ids that
                        // aren't positive.
                        foreach (var afdelingsId in afdelingen.Select(x=>x.GetValueOrDefault()).Where(id => id > 0))
                            PersoneelskwartierenManager.Normalize(afdelingsId, kvp.Key);
                    }
            }
        }
    }
}
