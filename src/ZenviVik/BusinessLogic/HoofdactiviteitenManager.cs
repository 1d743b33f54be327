/*
 * Returns the names of all main activities, sorted by name in the database query, each wrapped as
 * a one-column row in the same table shape the other managers return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace ZenviVik.BusinessLogic
{
    internal static class HoofdactiviteitenManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            var metaData = new LinqMetaData();
            var rows =
                await metaData.Hoofdactiviteit
                    .OrderBy(x => x.Naam)
                    .Select(x => x.Naam)
                    .ToArrayAsync()
                    .ConfigureAwait(false);
            return rows.Select(x => new[] { x });
        }
    }
}
