/*
 * Computes a department's available staff hours for each of the 42 days starting at the requested
 * date. It fetches the department's staff quarter-hour records in that window with one query. For
 * each day it then counts the records on that date and divides by 4, so 12 quarters give 3 hours.
 * A day without records yields 0. The result is a single row of 42 decimals.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.LinqSupportClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;

namespace ZenviVik.BusinessLogic
{
    static class OrdersBeschikbareUrenManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetOrdersBeschikbareUrenInputModel model)
        {
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            var personeelskwartieren = await metaData.Personeelskwartier
                .Where(x =>
                    x.Personeel.AfdelingsId == afd.AfdelingsId &&
                    x.Datum >= model.Datum && x.Datum < model.Datum.AddDays(42) &&
                    (x.Personeelsactiviteit == null || !x.Personeelsactiviteit.Hoofdactiviteit.IsPauze || !x.Personeelsactiviteit.Hoofdactiviteit.IsBeschikbaarheid)
                    )
                .ToArrayAsync().ConfigureAwait(false);

            return new List<object[]> {
                Enumerable.Range(0, 42)
                    .Select(i => model.Datum.AddDays(i))
                    .Select(d => personeelskwartieren.Count(x => x.Datum == d) / 4m)
                    .Cast<object>()
                    .ToArray()
            };
        }
    }
}
