/*
 * Reads staff records filtered by a department parameter and returns them either as object rows
 * for a table or as single-string lookup entries, and writes edited table rows back. Get and
 * GetLookup both parse the department input through AfdSubParam and match staff whose home or work
 * department has its id. Get reuses FilterExpression for the query and ToRow for the row shape.
 * Post builds a department-name-to-id map, loads each listed staff member, copies changed columns
 * and saves all dirty entities in one ReadCommitted transaction.
 */
namespace ZenviVik.BusinessLogic
{
    using JalvotraApiDb.EntityClasses;
    using JalvotraApiDb.Linq;

    using ZenviVik.Helpers;
    using ZenviVik.Models;

    using SD.LLBLGen.Pro.LinqSupportClasses;
    using SD.LLBLGen.Pro.ORMSupportClasses;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    internal class PersoneelManager
    {
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetPersoneelInputModel model)
        {
            AfdSubParam afd = new AfdSubParam(model.Afdeling);
            LinqMetaData metaData = new LinqMetaData();
            // Prefetching Afdeling and Werkafdeling lets ToRow read both department names without
            // extra queries; active staff sort before inactive ones.
            var personeel = await
            (from x in metaData.Personeel
                 .WithPath(p => p.Prefetch(x => x.Afdeling))
                 .WithPath(p => p.Prefetch(x => x.Werkafdeling))
                 .Where(FilterExpression(afd.AfdelingsId, afd.Subafdeling, model.AlleenActief))
             orderby x.IsActief descending, x.Achternaam, x.PersoneelsId
             select x).ExecuteAsync().ConfigureAwait(false);
            return personeel.Select(ToRow);
        }

        public static async Task<IEnumerable<IEnumerable<object>>> GetLookup(GetPersoneelLookupInputModel model)
        {
            AfdSubParam afd = new AfdSubParam(model.Afdeling);
            LinqMetaData metaData = new LinqMetaData();
            var personeel = await
            (from x in metaData.Personeel
             where (x.AfdelingsId == afd.AfdelingsId || x.WerkafdelingsId == afd.AfdelingsId)
                 && (afd.Subafdeling == "" || x.Subafdeling == afd.Subafdeling)
                 && x.IsActief
             orderby x.Achternaam, x.PersoneelsId
             select x).ExecuteAsync().ConfigureAwait(false);
            // RemoveBracket turns any " [" inside a name into a space, so the trailing "[id]" is
            // the only bracketed part of each entry.
            return personeel.Select(x => new[] { $"{RemoveBracket(x.Achternaam)}, {RemoveBracket(x.Voornaam)} [{x.PersoneelsId}]" });
        }

        /// <summary>
        /// Rows with exactly six columns are used: work department name, Subafdeling, Kenteken,
        /// Chauffeur, active flag and staff id; other rows are ignored.
        /// </summary>
        public static async Task Post(IEnumerable<string[]> table, string identityName)
        {
            //afdeling name sets
            var afdLookup = await (from x in new LinqMetaData().Afdeling
                                   group x by x.Afdelingsnaam into x
                                   select new { x.Key, id = x.Min(y => y.AfdelingsId) })
                                   .ToArrayAsync().ConfigureAwait(false);

            //dictionary<afdelingsnaam, afdelingsId>
            Dictionary<string, int> afdelingsNaamLookup =
                afdLookup.ToDictionary(x => x.Key, x => x.id);

            // A single unit of work gathers every changed entity, so the commit below saves them
            // together.
            var uow = new UnitOfWork();
            foreach (var x in table.Where(x => x.Length == 6))
            {
                //get PersoneelsID
                int id = int.TryParse(x[5], out int result) ? result : 0;
                // An unparsable or zero id skips the row.
                if (id == 0) { continue; }
                var item = new PersoneelEntity(id);
                //skip when personeelsId not found
                if (!item.IsNew)
                {
                    // An unknown department name yields null and clears the work department; a
                    // name shared by several departments resolves to the lowest id.
                    int? subafdelingsId = afdelingsNaamLookup.TryGetValue(x[0], out int found)
                        ? (int?)found : null;
                    if (item.WerkafdelingsId != subafdelingsId)
                    {
                        item.WerkafdelingsId = subafdelingsId;
                    }
                    // Assigning only when the value differs keeps IsDirty false for unchanged
                    // rows, so they are skipped without touching the audit fields.
                    if (item.Subafdeling != x[1]) { item.Subafdeling = x[1]; }
                    if (item.Kenteken != x[2]) { item.Kenteken = x[2]; }
                    if (item.Chauffeur != x[3]) { item.Chauffeur = x[3]; }
                    // Any value other than "0", including an empty string, counts as active.
                    bool isActief = x[4] != "0";
                    if (item.IsActief != isActief) { item.IsActief = isActief; }
                    if (!item.IsDirty) { continue; }
                    item.DatumBijgewerkt = DateTime.UtcNow;
                    item.BijgewerktDoorGebruiker = identityName;
                    uow.AddForSave(item);
                }
            }
            await uow.CommitAsync(new JalvotraApiDb.HelperClasses.Transaction(
                System.Data.IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty subafdeling matches every subdepartment, and alleenActief false keeps inactive
        /// staff too; for example, (5, "", false) returns everyone in home or work department 5.
        /// </summary>
        internal static System.Linq.Expressions.Expression<Func<PersoneelEntity, bool>> FilterExpression(int afdelingsId, string subafdeling, bool alleenActief) => x =>
            (x.AfdelingsId == afdelingsId || x.WerkafdelingsId == afdelingsId)
            && (subafdeling == "" || x.Subafdeling == subafdeling)
            && (!alleenActief || x.IsActief);
        /// <summary>
        /// Column order is fixed, and positions 2 and 11 are always null; IsActief becomes 1 or 0,
        /// matching the "0" check in Post.
        /// </summary>
        internal static IEnumerable<object> ToRow(PersoneelEntity entity) =>
             new object[] { entity.Achternaam,
                     entity.Voornaam,
                     null,
                     entity.Afdeling?.Afdelingsnaam,
                     entity.Werkafdeling?.Afdelingsnaam,
                     entity.Subafdeling,
                     entity.CompasNr,
                     entity.CompasUrenWeek,
                     entity.Kenteken,
                     entity.Chauffeur,
                     entity.IsActief ? 1 : 0,
                     null,
                     entity.PersoneelsId};
        /// <summary>
        /// A null string returns null.
        /// </summary>
        internal static string RemoveBracket(string s) => s?.Replace(" [", " ");
    }
}
