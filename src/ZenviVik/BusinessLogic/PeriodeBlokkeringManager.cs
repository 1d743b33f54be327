/*
 * Stores and reads blocked dates for a department and its staff. Reading returns a 42-day window
 * of department blocks as a flat run of booleans. Blocking first bulk-inserts the department dates
 * in the range, then derives one row per employee per blocked department date by joining staff
 * with the department rows, so the employee step depends on the department rows already being
 * written. Unblocking deletes department rows in the range, then the employee rows for staff
 * currently in that department. Both insert steps skip rows that are already stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.BusinessLogic
{
    public static class PeriodeBlokkeringManager
    {
        /// <summary>
        /// A single shared instance matches employee block rows by PersoneelsId and Datum, so the
        /// insert step can drop pairs that already exist.
        /// </summary>
        private static IEqualityComparer<GeblokkeerdeDatumPersoneelEntity> PersoneelsIdDatumComparer { get; } =
            new PersoneelsIdDatumEqualityComparer();

        /// <summary>
        /// The result always holds exactly one inner sequence: empty on invalid input, otherwise
        /// the per-day booleans from GetBlokkades.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetPeriodeBlokkeringInputModel model)
        {
            if (string.IsNullOrEmpty(model.Afdeling) || model.Datum < Constants.MinDate)
            {
                // The early return keeps the same one-inner-sequence shape as a normal result, so
                // callers never see an empty outer array.
                return new[] {new object[0]};
            }

            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();

            // The half-open window from Datum up to but not including Datum + 42 days covers the
            // same 42 days that GetBlokkades walks.
            var geblokkeerdeDatums = await metaData.GeblokkeerdeDatumAfdeling
                .Where(x => x.AfdelingsId == afd.AfdelingsId && x.Datum >= model.Datum &&
                            x.Datum < model.Datum.AddDays(42))
                .Select(x => x.Datum)
                .ToArrayAsync()
                .ConfigureAwait(false);

            return new[]
            {
                GetBlokkades(geblokkeerdeDatums, model.Datum)
            };
        }

        public static async Task Post(PostPeriodeBlokkerenInputModel model, string identityName)
        {
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();

            await InsertGeblokkeerdeDatumAfdeling(metaData, afd.AfdelingsId, model.DatumVan, model.DatumTot,
                    identityName)
                .ConfigureAwait(false);

            // This must run after the department insert, because it builds employee rows by
            // joining on the department rows in the range, including the ones just inserted.
            await InsertGeblokkeerdeDatumPersoneel(metaData, afd.AfdelingsId, model.DatumVan, model.DatumTot,
                    identityName)
                .ConfigureAwait(false);
        }

        public static async Task Post(PostPeriodeDeblokkerenInputModel model)
        {
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();

            await DeleteGeblokkeerdeDatumAfdeling(afd.AfdelingsId, model.DatumVan, model.DatumTot)
                .ConfigureAwait(false);

            await DeleteGeblokkeerdeDatumPersoneel(metaData, afd.AfdelingsId, model.DatumVan, model.DatumTot)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Both bounds are inclusive, so a single-day unblock passes the same date as datumVan and
        /// datumTot.
        /// </summary>
        private static Task DeleteGeblokkeerdeDatumAfdeling(int afdelingsId, DateTime datumVan,
            DateTime datumTot) =>
            new GeblokkeerdeDatumAfdelingCollection().DeleteMultiAsync(
                GeblokkeerdeDatumAfdelingFields.AfdelingsId == afdelingsId &
                GeblokkeerdeDatumAfdelingFields.Datum >= datumVan &
                GeblokkeerdeDatumAfdelingFields.Datum <= datumTot);

        private static async Task DeleteGeblokkeerdeDatumPersoneel(LinqMetaData metaData, int afdelingsId,
            DateTime datumVan, DateTime datumTot)
        {
            var personeelsIds = await metaData.Personeel
                .Where(x => x.AfdelingsId == afdelingsId)
                .Select(x => x.PersoneelsId)
                .ToArrayAsync()
                .ConfigureAwait(false);

            // Comparing the field with the id array matches rows for any employee now in the
            // department, so rows for staff who have since moved elsewhere are left in place.
            await new GeblokkeerdeDatumPersoneelCollection().DeleteMultiAsync(
                GeblokkeerdeDatumPersoneelFields.PersoneelsId == personeelsIds &
                GeblokkeerdeDatumPersoneelFields.Datum >= datumVan &
                GeblokkeerdeDatumPersoneelFields.Datum <= datumTot).ConfigureAwait(false);
        }

        private static async Task InsertGeblokkeerdeDatumAfdeling(LinqMetaData metaData, int afdelingsId,
            DateTime datumVan, DateTime datumTot, string identityName)
        {
            // These are the department dates already stored in the range; they are removed below
            // so no duplicate rows are inserted.
            var huidig = await metaData.GeblokkeerdeDatumAfdeling
                .Where(x => x.AfdelingsId == afdelingsId &&
                            x.Datum >= datumVan &&
                            x.Datum <= datumTot)
                .Select(x => x.Datum)
                .ToArrayAsync()
                .ConfigureAwait(false);

            var bulkInsert = new SqlBulkCopier<GeblokkeerdeDatumAfdelingEntity>();

            // For example, datumVan Jan 1 and datumTot Jan 3 give (2 days) + 1 = 3 dates. If
            // datumTot is before datumVan, the count is negative and Enumerable.Range throws
            // ArgumentOutOfRangeException. Except compares DateTime values exactly, so a
            // time-of-day part stops a date from matching a stored row.
            bulkInsert.AddRange(Enumerable.Range(0, (datumTot - datumVan).Days + 1).Select(x => datumVan.AddDays(x))
                .Except(huidig)
                .Select(x => new GeblokkeerdeDatumAfdelingEntity
                {
                    AfdelingsId = afdelingsId,
                    Datum = x,
                    DatumBijgewerkt = DateTime.UtcNow,
                    BijgewerktDoorGebruiker = identityName
                }));

            // Commit is reached only when SaveAsync did not throw; the finally block disposes the
            // transaction either way.
            var transaction = new Transaction(IsolationLevel.ReadCommitted, "uow");

            try
            {
                await bulkInsert.SaveAsync(transaction).ConfigureAwait(false);
                transaction.Commit();
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        private static async Task InsertGeblokkeerdeDatumPersoneel(LinqMetaData metaData, int afdelingsId,
            DateTime datumVan, DateTime datumTot, string identityName)
        {
            // This loads the employee block rows in the range for every department, not only this
            // one; the comparer below still matches them correctly by employee and date.
            var huidig = await metaData.GeblokkeerdeDatumPersoneel
                .Where(x => x.Datum >= datumVan &&
                            x.Datum <= datumTot)
                .ToArrayAsync()
                .ConfigureAwait(false);

            // The join yields one candidate for each employee in the department and each
            // department block date in the range. For example, 3 employees and 2 blocked dates
            // give 6 candidates.
            var nieuw = (await metaData.Personeel.Join
                    (
                        metaData.GeblokkeerdeDatumAfdeling,
                        p => p.AfdelingsId,
                        gda => gda.AfdelingsId,
                        (p, gda) => new
                        {
                            p,
                            gda
                        }
                    )
                    .Where(
                        x => x.p.AfdelingsId == afdelingsId &&
                             x.gda.Datum >= datumVan &&
                             x.gda.Datum <= datumTot
                    ).Select(x => new GeblokkeerdeDatumPersoneelEntity
                    {
                        PersoneelsId = x.p.PersoneelsId,
                        Datum = x.gda.Datum,
                        DatumBijgewerkt = DateTime.UtcNow,
                        BijgewerktDoorGebruiker = identityName
                    })
                    .ToArrayAsync()
                    .ConfigureAwait(false))
                .ToArray();

            var bulkInsert = new SqlBulkCopier<GeblokkeerdeDatumPersoneelEntity>();

            // Except drops candidates already stored and also removes duplicates among the
            // candidates themselves.
            bulkInsert.AddRange(nieuw.Except(huidig, PersoneelsIdDatumComparer));

            var transaction = new Transaction(IsolationLevel.ReadCommitted, "uow");

            try
            {
                await bulkInsert.SaveAsync(transaction).ConfigureAwait(false);
                transaction.Commit();
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Rows are equal when they have the same runtime type, PersoneelsId and Datum; other
        /// fields such as DatumBijgewerkt are ignored.
        /// </summary>
        private sealed class PersoneelsIdDatumEqualityComparer : EqualityComparer<GeblokkeerdeDatumPersoneelEntity>
        {
            public override bool Equals(GeblokkeerdeDatumPersoneelEntity x, GeblokkeerdeDatumPersoneelEntity y) =>
                ReferenceEquals(x, y) || !ReferenceEquals(x, null) && !ReferenceEquals(y, null) &&
                x.GetType() == y.GetType() && x.PersoneelsId == y.PersoneelsId && x.Datum.Equals(y.Datum);

            /// <summary>
            /// Multiplication binds tighter than ^, so PersoneelsId 5 becomes 1985, which is then
            /// XORed with the date's hash.
            /// </summary>
            public override int GetHashCode(GeblokkeerdeDatumPersoneelEntity obj) =>
                obj == null ? 0 : obj.PersoneelsId * 397 ^ obj.Datum.GetHashCode();
        }

        /// <summary>
        /// The method yields two booleans per day for 42 days, 84 values in all, by checking for an
        /// exact DateTime match in blokkades.
        /// </summary>
        internal static IEnumerable<object> GetBlokkades(ICollection<DateTime> blokkades, DateTime startDate)
        {
            foreach (var datum in Enumerable.Range(0, 42).Select(i => startDate.AddDays(i)))
            {
                // Each day's flag is emitted twice in a row, so positions 2i and 2i+1 both
                // describe day i.
                yield return blokkades.Contains(datum);
                yield return blokkades.Contains(datum);
            }
        }
    }
}
