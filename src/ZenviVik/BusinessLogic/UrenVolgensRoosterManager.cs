/*
 * Computes scheduled hours per day for one staff member over the 42 days starting at the given
 * date. Get fetches quarter-hour records matching Filter, groups them by date and counts each as a
 * quarter hour. Rows then turns the per-date totals into one flat row, wrapped as the single row
 * of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NLog;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.ORMSupportClasses;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Data;

namespace ZenviVik.BusinessLogic
{
    class UrenVolgensRoosterManager
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetUrenVolgensRoosterInputModel model)
        {
            // A missing staff id or an early date returns one empty row instead of 42 zero days.
            if (model.PersoneelsId == 0 || model.Datum < Constants.MinDate)
            {
                return new[]
                {
                    new object[] {}
                };
            }

            LinqMetaData metaData = new LinqMetaData();

            var items = await (from x in metaData.Personeelskwartier.Where(Filter(model.PersoneelsId, model.Datum))
                           group x by x.Datum into g
                           select new
                           {
                               Datum = g.Key.GetValueOrDefault(),
                               Uren = g.Count() / 4M
                           }).ToArrayAsync().ConfigureAwait(false);

            var uren = items.ToDictionary(x => x.Datum, x => x.Uren);

            return new[]
            {
                Rows(model.Datum, uren),
            };
        }

        private static IEnumerable<object> Rows(DateTime startDatum, IReadOnlyDictionary<DateTime, decimal> uren)
        {
            foreach (var datum in Enumerable.Range(0, 42).Select(i => startDatum.AddDays(i)))
            {
                // Dates with no records report 0.
                yield return uren.TryGetValue(datum, out var u) ? u : 0M;
                // Each day emits its hours and then a null, so the row holds 84 entries.
                yield return null;
            }
        }

        private static Expression<Func<PersoneelskwartierEntity, bool>> Filter(int personeelsId, DateTime datum)
        {
            // The window runs from datum up to but not including datum plus 42 days, matching
            // Rows. Records with no activity or no main activity are counted, and all others only
            // when IsRoostertijd is set.
            return x => x.PersoneelsId == personeelsId
                        && x.Datum >= datum
                        && x.Datum < datum.AddDays(42)
                        && (x.Personeelsactiviteit == null || x.Personeelsactiviteit.Hoofdactiviteit == null || x.Personeelsactiviteit.Hoofdactiviteit.IsRoostertijd);
        }
    }
}
