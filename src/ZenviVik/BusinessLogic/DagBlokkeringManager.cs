/*
 * Reports whether a department has a blocked day on a given date, as a single-row table holding
 * true or false. A missing department or a date before the minimum yields a table with one empty
 * row instead of running a query.
 */
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic
{
    internal static class DagBlokkeringManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetDagBlokkeringInputModel model)
        {
            if (String.IsNullOrEmpty(model.Afdeling) || model.Datum < Constants.MinDate)
            {
                return new object[][] { new object[] { } };
            }

            // The department string is parsed here; only its AfdelingsId is used in the query.
            var afd = new AfdSubParam(model.Afdeling);
            var metaData = new LinqMetaData();
            var geblokkeerdeDatums =
                await metaData.GeblokkeerdeDatumAfdeling
                    .Where(x => x.AfdelingsId == afd.AfdelingsId && x.Datum == model.Datum)
                    .Select(x => x.Datum)
                    .ToArrayAsync()
                    .ConfigureAwait(false);

            // The query already filters on that date, so any returned row means blocked: [[true]],
            // otherwise [[false]].
            return new object[][] { geblokkeerdeDatums.Contains(model.Datum) ? new object[] { true } : new object[] { false } };
        }

    }
}
