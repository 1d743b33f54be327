/*
 * Rebuilds the quarter-hour staff records of one department as a Hangfire background job, for a
 * 42-day window starting at a given date. Normalize only enqueues NormalizeJob. The job loads the
 * department's active staff with their rosters for the window and handles each person in turn. Per
 * day, quarters outside the rostered start and end are deleted or flagged as overtime, and missing
 * quarters inside the roster are bulk-inserted. Each person's changes commit in a transaction of
 * their own.
 */
using Hangfire;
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
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic
{
    static class PersoneelskwartierenManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public static string Normalize(int afdelingsId, DateTime startDate)
        {
            var model = new NormalizePersoneelskwartierenInputModel
            {
                AfdelingsId = afdelingsId,
                StartDate = startDate
            };
            MyLogger.Debug($"Enqueue {nameof(NormalizeJob)} {model}");
            // The work runs later on a Hangfire worker with the model as its argument, so this
            // method only returns the job id.
            return BackgroundJob.Enqueue(() => NormalizeJob(model, CancellationToken.None));
        }

        /// <summary>
        /// Uitvoeren van actiefPersoneeljob
        /// </summary>
        /// <param name="model"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static async Task NormalizeJob(NormalizePersoneelskwartierenInputModel model, CancellationToken token)
        {
            MyLogger.Debug($"Execute {nameof(NormalizeJob)} {model}");
            try
            {
                var metaData = new LinqMetaData();
                // The roster prefetch uses the same 42-day, end-exclusive window as the quarter
                // query. Staff match on either their own department or their working department.
                using (var collection = await metaData.ActiefPersoneel
                    .WithPath(p => p
                        .Prefetch(x => x.Personeelsroosters)
                        .FilterOn(x => x.Datum >= model.StartDate && x.Datum < model.StartDate.AddDays(42)))
                    .Where(x => x.AfdelingsId == model.AfdelingsId || x.WerkafdelingsId == model.AfdelingsId)
                    .ExecuteAsync<ActiefPersoneelCollection>(token).ConfigureAwait(false))
                {
                    foreach (var entity in collection)
                    {
                        // People are processed one at a time and each commits separately, so a
                        // failure partway leaves earlier people already committed.
                        await NormalizeKwartierenForPersoneelsEntity(entity, model.StartDate).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException oex)
            {
                // Only cancellation is caught here; any other exception still makes the job fail.
                MyLogger.Info($"Operation {nameof(NormalizeJob)} has been cancelled. {oex.InnerException?.Message}");
            }
        }

        private static async Task NormalizeKwartierenForPersoneelsEntity(ActiefPersoneelEntity entity, DateTime startDate)
        {
            var uow = new UnitOfWork();
            var bulkInsert = new SqlBulkCopier<EditablePersoneelskwartierEntity>();
            using (var kwartieren = await new LinqMetaData().EditablePersoneelskwartier
                .WithPath(pk => pk
                    .Prefetch(x => x.Personeelsactiviteit)
                    .SubPath(pa => pa
                        .Prefetch(x => x.Hoofdactiviteit)))
                .Where(x => x.PersoneelsId == entity.PersoneelsId && x.Datum >= startDate && x.Datum < startDate.AddDays(42)).ExecuteAsync<EditablePersoneelskwartierCollection>().ConfigureAwait(false))
            {
                // Day offsets 0 to 41 cover the same window as both queries.
                for (int i = 0; i < 42; i++)
                {
                    DateTime d = startDate.AddDays(i);
                    // Dates match by exact equality, so roster dates must carry the same time part
                    // as startDate.
                    PersoneelsroosterEntity rooster = entity.Personeelsroosters.FirstOrDefault(x => x.Datum == d);
                    // A day counts as rostered only when both its start and end quarter are set;
                    // otherwise the else branch treats it as a day without a roster.
                    if (rooster?.StarttijdId.HasValue == true && rooster.EindtijdId.HasValue)
                    {
                        // Eerst verwijderen?
                        var opTeRuimen = kwartieren.Where(x => x.Datum == d && x.Personeelsactiviteit?.Hoofdactiviteit?.IsProductief != true && (x.KwartierId < rooster.StarttijdId || x.KwartierId > rooster.EindtijdId));
                        uow.AddCollectionForDelete(new EditablePersoneelskwartierCollection(opTeRuimen));
                        foreach (var kwartier in kwartieren.Where(x => x.Datum == d))
                        {
                            // Overtime means a productive quarter outside the rostered range. Only
                            // flags that change are queued for saving.
                            bool isOverwerk = kwartier.Personeelsactiviteit?.Hoofdactiviteit?.IsProductief == true && (kwartier.KwartierId < rooster.StarttijdId || kwartier.KwartierId > rooster.EindtijdId);
                            if (kwartier.IsOverwerk != isOverwerk)
                            {
                                kwartier.IsOverwerk = isOverwerk;
                                uow.AddForSave(kwartier);
                            }
                        }
                        var kwartierIds = kwartieren.Where(x => x.Datum == d).Select(x => x.KwartierId.GetValueOrDefault());
                        // For example, start 33 and end 36 give 33..36; with existing quarters 33
                        // and 35, quarters 34 and 36 are inserted. A quarter with a null id counts
                        // as 0.
                        var manquerende = Enumerable.Range(rooster.StarttijdId.Value, rooster.EindtijdId.Value - rooster.StarttijdId.Value + 1).Except(kwartierIds);
                        bulkInsert.AddRange(manquerende.Select(kwartierId => new EditablePersoneelskwartierEntity()
                        {
                            PersoneelsId = entity.PersoneelsId,
                            Datum = d,
                            KwartierId = kwartierId
                        }));
                    }
                    else
                    {
                        // Eerst verwijderen?
                        uow.AddCollectionForDelete(new EditablePersoneelskwartierCollection(kwartieren.Where(x => x.Datum == d && x.Personeelsactiviteit?.Hoofdactiviteit?.IsProductief != true)));
                        // Without a complete roster the whole day lies outside it, so
                        // non-productive quarters were deleted above and each productive one
                        // becomes overtime.
                        foreach (var kwartier in kwartieren.Where(x => x.Datum == d && x.Personeelsactiviteit != null && x.Personeelsactiviteit.Hoofdactiviteit.IsProductief))
                        {
                            if (kwartier.IsOverwerk) continue;
                            kwartier.IsOverwerk = true;
                            uow.AddForSave(kwartier);
                        }
                    }
                }
            }
            // The unit of work and the bulk insert share this transaction, so a person's deletes,
            // updates and inserts commit together.
            using (var transaction = new Transaction(IsolationLevel.ReadCommitted, "uow"))
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var totalAmountAffected = await uow.CommitAsync(transaction).ConfigureAwait(false);
                await bulkInsert.SaveAsync(transaction).ConfigureAwait(false);
                transaction.Commit();
                MyLogger.Info($"{nameof(NormalizeJob)} personeelsId: {entity.PersoneelsId} startDate: {startDate:yyyy-MM-dd} " +
                    $"totalAmountAffected: {totalAmountAffected}, bulkInsert: {bulkInsert.Count}. ({stopwatch.ElapsedMilliseconds / 1000m:0.0}s)");
            }
        }
    }
}
