/*
 * Keeps a department's lines (Lijn records) as 25 numbered slots with unique, non-empty names, and
 * exposes them as table rows for reading and editing. Get repairs the stored data first with
 * EnsureLijnen and then CheckLijnNamen, re-reads it, and maps the records onto positions 1 to 25
 * through Rows. Post saves edited rows and then re-runs the name check for each department it saw.
 * Each step builds its own LinqMetaData query, so later steps see what earlier commits wrote, and
 * the call order decides what the caller gets back.
 */
using NLog;
using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    internal class LijnenManager
    {
        static private readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns one empty row when the department parameter is empty or resolves to id 0.
        /// Otherwise it returns that department's repaired lines, ordered by position.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetLijnenInputModel model)
        {
            if (string.IsNullOrEmpty(model.Afdeling))
            {
                return new[] { new object[] { } };
            }

            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            if (afd.AfdelingsId == 0)
            {
                return new[] { new object[] { } };
            }

            // EnsureLijnen must run before CheckLijnNamen so that newly created slots get names
            // too. For example, a slot created at position 7 with no name becomes "Lijn 7".
            await EnsureLijnen(afd.AfdelingsId).ConfigureAwait(false);
            await CheckLijnNamen(afd.AfdelingsId).ConfigureAwait(false);
            LijnEntity[] lijnEntities = await metaData.Lijn.Where(x => x.AfdelingsId == afd.AfdelingsId).OrderBy(x => x.LijnPositie).ToArrayAsync().ConfigureAwait(false);

            return Rows(lijnEntities);
        }

        /// <summary>
        /// Always yields exactly 25 rows, one per position from 1 to 25, each shaped as [position,
        /// name, null, id]. A position with no record gives a null name and id. Records outside 1
        /// to 25 are ignored, and if two records share a position the first one in the list wins.
        /// </summary>
        internal static IEnumerable<IEnumerable<object>> Rows(IList<LijnEntity> lijnen)
        {
            for (int positie = 1; positie <= 25; positie++)
            {
                LijnEntity lijn = lijnen.FirstOrDefault(x => x.LijnPositie == positie);
                yield return new object[] { positie, lijn?.Lijnnaam, null, lijn?.LijnId };
            }
        }


        /// <summary>
        /// Only rows with exactly four cells are used: position, name, id, department. An id of 0,
        /// or one that does not parse, creates a new record, while any other id targets that
        /// record. All saves commit in one transaction before the name check runs.
        /// </summary>
        public static async Task Post(IList<string[]> table, string identityName)
        {
            UnitOfWork uow = new UnitOfWork();
            List<int> afdelingen = new List<int>();
            var dataTable = table.Where(x => x.Length == 4).ToArray();
            foreach (string[] row in dataTable)
            {
                int lijnPositie = int.TryParse(row[0], out int x) ? x : 0;
                string lijnNaam = row[1];
                int lijnId = int.TryParse(row[2], out int i) ? i : 0;
                AfdSubParam afd = new AfdSubParam(row[3]);
                // The department is collected before the range check, so skipped rows still take
                // part in the name check afterwards.
                afdelingen.Add(afd.AfdelingsId);

                if (lijnPositie < 1 || lijnPositie > 25 || afd.AfdelingsId == 0)
                {
                    continue;
                }

                var lijn = lijnId == 0 ? new LijnEntity() : new LijnEntity(lijnId);
                lijn.LijnPositie = lijnPositie;
                lijn.Lijnnaam = lijnNaam;
                lijn.AfdelingsId = afd.AfdelingsId;
                lijn.DatumBijgewerkt = System.DateTime.UtcNow;
                lijn.BijgewerktDoorGebruiker = identityName;

                uow.AddForSave(lijn);
            }

            await uow.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
            await CheckLijnNamen(afdelingen.Distinct().ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Records without a position are deleted first. RemoveDuplicateLijnen then merges records
        /// that share a position. A fresh read after that finds any remaining duplicates and the
        /// missing positions. For example, if positions 1 to 20 exist, records for 21 to 25 are
        /// created without names. A failing commit is logged and not rethrown, so Get carries on.
        /// </summary>
        internal static async Task EnsureLijnen(int afdelingsId)
        {
            var deletedLijnen = await new LijnCollection().DeleteMultiAsync(LijnFields.AfdelingsId == afdelingsId & LijnFields.LijnPositie == System.DBNull.Value).ConfigureAwait(false);

            await RemoveDuplicateLijnen(afdelingsId).ConfigureAwait(false);

            var metaData = new LinqMetaData();
            LijnEntity[] lijnen = await metaData.Lijn.Where(x => x.AfdelingsId == afdelingsId).ToArrayAsync().ConfigureAwait(false);
            // Within each position group the record with the lowest LijnId is kept and the others
            // are queued for deletion. Unlike RemoveDuplicateLijnen, this does not repoint their
            // references.
            LijnEntity[] duplicatePosities = lijnen.GroupBy(x => x.LijnPositie).SelectMany(x => x.OrderBy(y => y.LijnId).Skip(1)).ToArray();
            var existingPosities = lijnen.Where(x => x.LijnPositie.HasValue).OrderBy(x => x.LijnPositie).Select(x => x.LijnPositie.Value);
            LijnEntity[] lijnEntitiesToCreate = Enumerable.Range(1, 25).Except(existingPosities).Select(i => new LijnEntity
            {
                LijnPositie = i,
                AfdelingsId = afdelingsId,
                DatumBijgewerkt = System.DateTime.UtcNow
            }).ToArray();

            if(duplicatePosities.Length == 0 && lijnEntitiesToCreate.Length == 0)
            {
                return;
            }

            UnitOfWork uow = new UnitOfWork();
            if (duplicatePosities.Length > 0)
            {
                MyLogger.Debug($"{nameof(EnsureLijnen)}: delete {duplicatePosities.Length} records with duplicate LijnPositie for afdeling {afdelingsId}");
                uow.AddCollectionForDelete(new LijnCollection(duplicatePosities));
            }
            if (lijnEntitiesToCreate.Length > 0)
            {
                MyLogger.Debug($"{nameof(EnsureLijnen)}: create {lijnEntitiesToCreate.Length} new records for afdeling {afdelingsId}");
                uow.AddCollectionForSave(new LijnCollection(lijnEntitiesToCreate));
            }

            try
            {
                await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                MyLogger.Error(exception, $"{nameof(EnsureLijnen)}: {exception.Message}");
            }
        }

        /// <summary>
        /// For each department, walks its lines in position order. An empty name becomes "Lijn
        /// {position}", and a name already seen gets " (Lijn {position})" appended. For example,
        /// two lines named "A" at positions 2 and 5 leave the second as "A (Lijn 5)". Renamed names
        /// are not added to the seen list. All changes across all departments commit in one
        /// transaction.
        /// </summary>
        private static async Task CheckLijnNamen(params int[] afdelingen)
        {
            var metaData = new LinqMetaData();
            UnitOfWork uow = new UnitOfWork();
            foreach (int afdelingsId in afdelingen)
            {
                LijnEntity[] lijnen = await metaData.Lijn.Where(x => x.AfdelingsId == afdelingsId).OrderBy(x => x.LijnPositie).ToArrayAsync().ConfigureAwait(false);
                List<string> gebruikteLijnNamen = new List<string> { };
                foreach (LijnEntity lijn in lijnen)
                {
                    if (string.IsNullOrEmpty(lijn.Lijnnaam))
                    {
                        lijn.Lijnnaam = $"Lijn {lijn.LijnPositie}";
                        uow.AddForSave(lijn);
                    }
                    else if (gebruikteLijnNamen.Contains(lijn.Lijnnaam))
                    {
                        lijn.Lijnnaam += $" (Lijn {lijn.LijnPositie})";
                        uow.AddForSave(lijn);
                    }
                    else
                    {
                        gebruikteLijnNamen.Add(lijn.Lijnnaam);
                    }
                }
            }

            await uow.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        /// <summary>
        /// For each position held by more than one record, keeps the most recently updated record,
        /// with ties going to the highest LijnId. It moves Personeelskwartier and Orderlijnplanning
        /// references from the other records to the kept one, then deletes those records. The three
        /// statements run one after another without a shared transaction.
        /// </summary>
        private static async Task RemoveDuplicateLijnen(int afdelingsId)
        {
            var metaData = new LinqMetaData();
            var lijnen = await (from x in metaData.Lijn where x.AfdelingsId == afdelingsId && x.LijnPositie != null orderby x.LijnPositie select x).ToArrayAsync().ConfigureAwait(false);
            var duplicatesGroups = lijnen.GroupBy(x => x.LijnPositie).Select(x => x.OrderByDescending(y => y.DatumBijgewerkt).ThenByDescending(y => y.LijnId).ToArray()).Where(x => x.Length > 1).ToArray();

            foreach (var duplicates in duplicatesGroups)
            {
                int[] lijnIdsToDelete = duplicates.Skip(1).Select(x => x.LijnId).ToArray();
                var lijnToKeep = duplicates[0];
                MyLogger.Warn($"Duplicate records in Lijnen table: LijnPositie {lijnToKeep.LijnPositie} AfdelingsId {lijnToKeep.AfdelingsId}.");
                MyLogger.Warn($"Keep LijnId {lijnToKeep.LijnId}. Delete {string.Join(", ", lijnIdsToDelete)}.");
                
                await new PersoneelskwartierCollection().UpdateMultiAsync(new PersoneelskwartierEntity { LijnId = lijnToKeep.LijnId }, PersoneelskwartierFields.LijnId == lijnIdsToDelete).ConfigureAwait(false);
                await new OrderlijnplanningCollection().UpdateMultiAsync(new OrderlijnplanningEntity { LijnId = lijnToKeep.LijnId }, OrderlijnplanningFields.LijnId == lijnIdsToDelete).ConfigureAwait(false);
                await new LijnCollection().DeleteMultiAsync(LijnFields.LijnId == lijnIdsToDelete).ConfigureAwait(false);
            }
        }
    }

}
