/*
 * Fetches the names of all Lijnstatus records flagged IsStilstand, sorted by name, and returns
 * each name as a one-element row, like a single-column table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.LinqSupportClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.Linq;
 
namespace ZenviVik.BusinessLogic
{
    internal static class StilstandUursoortenManager
    {
        /// <summary>
        /// Filtering, sorting and projection run in the query; the wrapping into rows happens in
        /// memory after ToArrayAsync.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get()
        {
            // Create metadata
            var metaData = new LinqMetaData();

            // Perform query
            return (await metaData.Lijnstatus
                .Where(x => x.IsStilstand)
                .OrderBy(x => x.Naam)
                .Select(x => x.Naam)
                .ToArrayAsync()
                .ConfigureAwait(false)).Select(x => new[] { x });
        }
    }
}
