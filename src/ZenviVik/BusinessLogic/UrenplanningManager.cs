/*
 * Builds and saves a quarter-hour line planning for the staff of one department on one date. Get
 * returns one row per active staff member with names, roster times, hour totals, 96 quarter cells
 * and the ids needed to send the row back; GetLijnen returns the 25 line positions with their
 * order numbers and planned hours. Post takes such rows, turns each cell back into a LijnId with
 * the same code Get used (own-department line position, or LijnId times 100 for another
 * department's line), and then updates, deletes and inserts the person's quarter records. Get
 * first makes sure that a productive activity and a "Leegloop" activity exist.
 */
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Helpers;
using ZenviVik.Models;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic {
    /// <summary>
    /// All members are static and each call creates its own LinqMetaData, so no state is shared
    /// between calls.
    /// </summary>
    static class UrenplanningManager {
        /// <summary>
        /// One quarter to be inserted as overtime: the quarter number (1 to 96) and the line it
        /// goes to, or null.
        /// </summary>
        private class KwartierIdLijnId {
            public int KwartierId;
            public int? LijnId;
        }

        /// <summary>
        /// One of the 25 line positions in the GetLijnen result; a position with no line in the
        /// department keeps LijnNaam null.
        /// </summary>
        private class LijnDto {
            public double? BenodigdeUren { get; set; }
            public string LijnNaam { get; set; }
            public int LijnNummer { get; set; }
            /// <summary>
            /// Unnamed positions are shown as "Lijn " plus their number, for example "Lijn 7".
            /// </summary>
            public string NonEmptyLijnNaam { get => string.IsNullOrEmpty(LijnNaam) ? string.Format("Lijn {0}", LijnNummer) : LijnNaam; }
            public string OrderNummers { get; set; }
            /// <summary>
            /// Unnamed positions get 99 'Z' characters plus a two-digit number, such as the Zs
            /// followed by "07", so they sort after named lines and among themselves by number.
            /// </summary>
            public string SortKey { get => string.IsNullOrEmpty(LijnNaam) ? string.Format("{0}{1:00}", new string('Z', 99), LijnNummer) : LijnNaam; }
        }

        /// <summary>
        /// Pairs a posted row with the staff entity whose PersoneelsId is in the row's first cell.
        /// </summary>
        private class PersoneelsRow {
            public ActiefPersoneelEntity Personeel { get; set; }
            public string[] Row { get; set; }
        }

        private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every given quarter becomes a new overtime record with no activity, and all of them are
        /// saved in a single read-committed transaction.
        /// </summary>
        private static Task AddOverwerkAsync(IEnumerable<KwartierIdLijnId> overwerkToAdd, int personeelsId, DateTime dt) {
            UnitOfWork unitOfWork = new UnitOfWork();
            foreach (KwartierIdLijnId overwerk in overwerkToAdd) {
                MyLogger.Trace(string.Format("Add overwerk {{PersoneelsId={0}, Datum={1:yyyy-MM-dd}, KwartierId={2}, LijnId={3}}}", personeelsId, dt, overwerk.KwartierId, overwerk.LijnId));
                unitOfWork.AddForSave(new PersoneelskwartierEntity() {
                    PersoneelsId = personeelsId,
                    Datum = dt,
                    KwartierId = overwerk.KwartierId,
                    PersoneelsactiviteitId = null,
                    LijnId = overwerk.LijnId,
                    IsOverwerk = true
                });
            }
            // The returned task is the commit itself, so the caller's await covers the save.
            return unitOfWork.CommitAsync(new Transaction(System.Data.IsolationLevel.ReadCommitted, "uow"), true);
        }

        /// <summary>
        /// Returns 105 values per staff member: last name, first name, roster start, roster end,
        /// net hours, idle hours, net minus idle, 96 quarter cells, PersoneelsId and AfdelingsId.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> Get(GetUrenplanningInputModel model) {
            AfdSubParam afd = new AfdSubParam(model.Afdeling);

            LinqMetaData metaData = new LinqMetaData();
            // Both activities must exist before the rows are built; each of these calls throws if
            // it cannot create its activity.
            await EnsureActiviteitProductief(metaData).ConfigureAwait(false);
            await EnsureActiviteitLeegloop(metaData).ConfigureAwait(false);

            // Staff count when either their own or their working department matches, and an empty
            // Subafdeling accepts every subdepartment; rosters and quarters are loaded only for
            // the requested date.
            var actiefPersoneel = await (from ap in metaData.ActiefPersoneel.WithPath(p => p
                    .Prefetch<PersoneelsroosterEntity>(x => x.Personeelsroosters)
                        .FilterOn(x => x.Datum == model.Datum)
                        .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierStart))
                        .SubPath(pr => pr.Prefetch<KwartierEntity>(x => x.KwartierEind))
                    .Prefetch<PersoneelskwartierEntity>(x => x.Personeelskwartieren)
                        .FilterOn(x => x.Datum == model.Datum)
                        .OrderBy(x => x.KwartierId)
                        .SubPath(pk => pk.Prefetch<KwartierEntity>(x => x.Kwartier))
                        .SubPath(pk => pk.Prefetch<LijnEntity>(x => x.Lijn))
                    )
                where (ap.AfdelingsId == afd.AfdelingsId || ap.WerkafdelingsId == afd.AfdelingsId) && (afd.Subafdeling == "" || ap.Subafdeling == afd.Subafdeling)
                orderby ap.Achternaam, ap.CompasNr
                select ap
            ).ToArrayAsync().ConfigureAwait(false);

            // The rows are built lazily and each row is an iterator, so the values are computed
            // when the caller enumerates them.
            return actiefPersoneel.Select(personeelsLid => {
                IEnumerable<object> Enumerate() {
                    yield return personeelsLid.Achternaam;
                    yield return personeelsLid.Voornaam;
                    // Only the first roster of the day is used, and a missing roster or quarter
                    // gives null.
                    yield return personeelsLid.Personeelsroosters.FirstOrDefault()?.KwartierStart?.Begintijdstip;
                    yield return personeelsLid.Personeelsroosters.FirstOrDefault()?.KwartierEind?.Eindtijdstip;

                    // Bereken het aantal uren te werken (op basis van de pers. kwartieren onafhankelijk van de voorkeurstijden en roostertijden!)
                    decimal nettoUren = (decimal)personeelsLid.Personeelskwartieren
                        .Where(x => x.IsOverwerk == false && (x.Personeelsactiviteit == null || x.Personeelsactiviteit.Hoofdactiviteit.IsRoostertijd == true))
                        .Count() / 4;
                    // The count is converted to decimal before the division, so 10 quarters give
                    // 2.5 hours rather than 2.
                    yield return nettoUren;

                    // Bereken de geleegloopte uren (op basis van de pers. kwartieren onafhankelijk van de voorkeurstijden en roostertijden)
                    decimal ledigeUren = (decimal)personeelsLid.Personeelskwartieren
                        .Where(x => x.Personeelsactiviteit != null && x.Personeelsactiviteit.Hoofdactiviteit.IsRoostertijd == true && x.Personeelsactiviteit.Hoofdactiviteit.IsProductief == false)
                        .Count() / 4;
                    yield return ledigeUren;

                    // Bereken de overbelaste uren
                    yield return nettoUren >= ledigeUren ? nettoUren - ledigeUren : (decimal?)null;

                    // Lijnen: 96 x LijnNummer/Naam
                    // voeg de lijnen toe (stap voor 1 kwartier)
                    for (int n = 1; n <= 96; n++) {
                        // Cell n holds the person's record for quarter n, if there is one.
                        var kwartier = personeelsLid.Personeelskwartieren.FirstOrDefault(x => x.KwartierId == n);
                        // A quarter with an activity counts as unavailable, just like a quarter
                        // with no record.
                        if (kwartier == null || kwartier.Personeelsactiviteit != null) {
                            yield return -1; // afwezig of ingeroosterd
                        } else if (kwartier.Lijn == null) {
                            yield return 0; // geheel vrij
                        } else {
                            // A line of the requested department is shown by its position; a line
                            // of another department is shown as LijnId times 100, so LijnId 7
                            // gives 700. Post decodes both forms.
                            yield return kwartier.Lijn.AfdelingsId == afd.AfdelingsId ? kwartier.Lijn.LijnPositie : kwartier.LijnId * 100; // uit lijn of overwerk
                        }
                    }
                    // Ook personeelsId in het resultaat opnemen (verborgen in de tabel)
                    yield return personeelsLid.PersoneelsId;
                    // These two trailing values let Post find the person and the department again.
                    yield return afd.AfdelingsId;
                }
                return Enumerate();
            });
        }

        /// <summary>
        /// Always returns 25 rows, one per position 1 to 25, whether or not a line of the
        /// department sits at that position.
        /// </summary>
        public static async Task<IEnumerable<IEnumerable<object>>> GetLijnen(GetUrenplanningInputModel model) {
            AfdSubParam afd = new AfdSubParam(model.Afdeling);

            LinqMetaData metaData = new LinqMetaData();

            var lijnen = await metaData.Lijn
                .WithPath(p => p
                    .Prefetch<OrderlijnplanningEntity>(l => l.Orderlijnplanningen)
                        .FilterOn(x => x.Datum == model.Datum)
                        .SubPath(olp => olp
                            .Prefetch<KwartierEntity>(x => x.KwartierStart)
                            .Prefetch<KwartierEntity>(x => x.KwartierEind)
                            .Prefetch<OrderEntity>(x => x.Order))
                )
                .Where(x => x.AfdelingsId == afd.AfdelingsId)
                .ToArrayAsync().ConfigureAwait(false);

            List<LijnDto> result = new List<LijnDto>();
            // Only the first line found at a position is used.
            for (int index = 1; index <= 25; index++) {
                var lijn = lijnen.FirstOrDefault(x => x.LijnPositie == index);
                string lijnnaam = lijn?.Lijnnaam;
                // The order numbers of that day's plannings are joined with ", "; an empty
                // position gives an empty string.
                string orderNummers = string.Join(", ", lijn?.Orderlijnplanningen.Select(x => x.Order?.Ordernummer) ?? new string[0]);
                double? benodigdeUren;
                if (lijn == null || !lijn.Orderlijnplanningen.Any()) {
                    benodigdeUren = null; 
                } else {
                    // Min and Max compare the time texts as strings before parsing them, and a
                    // text that does not parse marks the value as missing.
                    TimeSpan start = TimeSpan.TryParse(lijn.Orderlijnplanningen.Min(x => x.KwartierStart?.Begintijdstip), out var ts1) ? ts1 : TimeSpan.MinValue;
                    TimeSpan eind = TimeSpan.TryParse(lijn.Orderlijnplanningen.Max(x => x.KwartierEind?.Eindtijdstip), out var ts2) ? ts2 : TimeSpan.MinValue;
                    // If either end is missing the hours are null; otherwise "07:30" to "16:00"
                    // gives 8.5.
                    if (start == TimeSpan.MinValue || eind == TimeSpan.MinValue) {
                        benodigdeUren = null;
                    } else {
                        benodigdeUren = (eind - start).TotalHours;
                    }
                }
                result.Add(new LijnDto { 
                    LijnNummer = index,
                    LijnNaam = lijnnaam,
                    OrderNummers = orderNummers,
                    BenodigdeUren = benodigdeUren
                });
            }

            // Named lines come first in name order, followed by the unnamed positions in number
            // order.
            return result.OrderBy(x => x.SortKey).Select(x => new object[] {x.LijnNummer, x.NonEmptyLijnNaam, x.OrderNummers, x.BenodigdeUren});
        }

        /// <summary>
        /// Each usable row has 99 cells: PersoneelsId, AfdelingsId, date, then 96 quarter cells in
        /// Get's code. Rows of any other length are ignored.
        /// </summary>
        public static async Task Post(IList<string[]> table) {
            LinqMetaData metaData = new LinqMetaData();

            var checkedTable = table.Where(x => x.Length == 99).ToArray();
            if (checkedTable.Length == 0) {
                MyLogger.Warn("checkedTable contains no records.");
                return;
            }
            int[] personeelsIds = checkedTable.Select(x => int.Parse(x[0])).Distinct().ToArray();
            // The department and the date are read from the first row only and apply to every row.
            int afdelingsId = int.Parse(checkedTable[0][1]);
            DateTime datum = DateTime.Parse(checkedTable[0][2]);

            MyLogger.Trace(string.Format("{0}.{1} personeelsIds = [ {2} ], afdelingsId = {3}, datum = {4:yyyy-MM-dd}", nameof(UrenplanningManager), nameof(Post), string.Join(", ", personeelsIds), afdelingsId, datum));

            // Lines are ensured for the department before all lines are read, so the decode table
            // covers its positions.
            await LijnenManager.EnsureLijnen(afdelingsId).ConfigureAwait(false);
            LijnEntity[] lijnenArray = await metaData.Lijn.ToArrayAsync().ConfigureAwait(false);
            // Maps each cell code to a LijnId, the inverse of Get's encoding. ToDictionary throws
            // if two lines end up with the same key, and a line without a position gets key 0.
            Dictionary<int, int> lijnen = lijnenArray.ToDictionary(x => x.AfdelingsId == afdelingsId ? x.LijnPositie.GetValueOrDefault() : x.LijnId * 100, x => x.LijnId);

            int? activiteitProductief = (await metaData.Personeelsactiviteit
                .FirstOrDefaultAsync(x => x.Hoofdactiviteit.IsProductief)
                .ConfigureAwait(false))?.PersoneelsactiviteitId;

            // Only the quarters for the posted date are loaded, together with their activity and
            // main activity.
            var personeel = await metaData.ActiefPersoneel
                .WithPath(p => p
                    .Prefetch<EditablePersoneelskwartierEntity>(x => x.EditablePersoneelskwartieren)
                        .FilterOn(x => x.Datum == datum)
                        .SubPath(pk => pk.Prefetch<PersoneelsactiviteitEntity>(x => x.Personeelsactiviteit).SubPath(pa => pa.Prefetch<HoofdactiviteitEntity>(x => x.Hoofdactiviteit)))
                )
                .Where(x => personeelsIds.Contains(x.PersoneelsId))
                .ExecuteAsync<ActiefPersoneelCollection>().ConfigureAwait(false);

            // Rows whose PersoneelsId is not among the active staff drop out of the join.
            IEnumerable<PersoneelsRow> join = checkedTable.Join(personeel, r => int.Parse(r[0]), p => p.PersoneelsId, (r, p) => new PersoneelsRow { Personeel = p, Row = r});

            // For each person, lijnIds maps quarter number 1 to 96 to a LijnId, or to null when
            // the cell does not parse or does not match a known code, as with -1 and 0.
            foreach (PersoneelsRow personeelsRow in join) {
                // build lijnnummers
                Dictionary<int, int?> lijnIds = personeelsRow.Row.Skip(3).Select((s, index) => new { key = lijnen.TryGetValue(int.TryParse(s, out int n) ? n : 0 , out var val) ? new int?(val) : null, value = index + 1}).ToDictionary(x => x.value, x => x.key);
                MyLogger.Trace($"PersoneelsId = {personeelsRow.Personeel.PersoneelsId} => {lijnIds.Count(x => x.Value != null)} kwartieren");
                // build update collection
                var toUpdate = personeelsRow.Personeel.EditablePersoneelskwartieren
                    .Join(lijnIds, pk => pk.KwartierId, li => li.Key, (pk , li) => new {pk, li})
                    .Where(a => a.pk.IsOverwerk == false && (a.pk.Personeelsactiviteit == null) && a.pk.LijnId != a.li.Value)
                    .Select(a => new { pk = a.pk, liValue = a.li.Value })
                    .Union(personeelsRow.Personeel.EditablePersoneelskwartieren
                        .Join(lijnIds, pk => pk.KwartierId, li => li.Key, (pk, li) => new { pk, li })
                        .Where(a => a.pk.IsOverwerk == true && a.pk.LijnId != a.li.Value && a.li.Value != null)
                        .Select(a => new { pk = a.pk, liValue = a.li.Value }));
                // Regular quarters without an activity take the cell's line, which may be null;
                // overtime quarters are only moved to another non-null line. Grouping by the new
                // LijnId runs one bulk update per target line, and that update also clears the
                // activity.
                foreach (var grp in toUpdate.GroupBy(x => x.liValue)) {
                    var ids = grp.Select(x => x.pk.PersoneelskwartierId).ToArray();
                    MyLogger.Trace("Update EditablePersoneelskwartierId [ " + string.Join(", ", ids) + $" ] to LijnId = {(grp.Key == null ? "null" : grp.Key.ToString())}");
                    var entityWithNewValues = new EditablePersoneelskwartierEntity() { PersoneelsactiviteitId = null, LijnId = grp.Key };
                    await new EditablePersoneelskwartierCollection().UpdateMultiAsync(entityWithNewValues, EditablePersoneelskwartierFields.PersoneelskwartierId == ids).ConfigureAwait(false);
                }
                // build delete collection (pk1 aanwezig AND IsOverwerk AND lijnId == null)
                int[] overwerkToDelete = personeelsRow.Personeel.EditablePersoneelskwartieren
                    .Join(lijnIds, pk => pk.KwartierId, li => li.Key, (pk, li) => new { pk, li })
                    .Where(a => a.pk.IsOverwerk == true && a.li.Value == null)
                    .Select(a => a.pk.PersoneelskwartierId)
                    .ToArray();
                // build insert collection (pk1 afwezig => create)
                KwartierIdLijnId[] overwerkToAdd = lijnIds
                    .GroupJoin(personeelsRow.Personeel.EditablePersoneelskwartieren, li => li.Key, pk1 => pk1.KwartierId, (li, gj) => new { li = li, gj = gj})
                    .SelectMany(a => a.gj.DefaultIfEmpty(), (a, pk1) => new {a, pk1})
                    .Where(a => a.pk1 == null && a.a.li.Value != null)
                    .Select(a => new KwartierIdLijnId { KwartierId = a.a.li.Key, LijnId = a.a.li.Value}).ToArray();

                // Overtime quarters whose cell has no line are removed.
                if (overwerkToDelete.Any()) {
                    MyLogger.Trace("Delete overwerk [ " + string.Join(", ", overwerkToDelete) + " ]");
                    await new EditablePersoneelskwartierCollection().DeleteMultiAsync(EditablePersoneelskwartierFields.PersoneelskwartierId == overwerkToDelete).ConfigureAwait(false);
                }

                // Quarters that have no record yet but do have a line in their cell are inserted
                // as overtime.
                if (overwerkToAdd.Any()) {
                    await AddOverwerkAsync(overwerkToAdd, personeelsRow.Personeel.PersoneelsId, datum).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Creates a productive activity if none exists, named after the productive main activity
        /// with the lowest id, and throws when there is no productive main activity.
        /// </summary>
        private static async Task EnsureActiviteitProductief(LinqMetaData metaData) {
            var activiteitProductief = await metaData.Personeelsactiviteit.FirstOrDefaultAsync(x => x.Hoofdactiviteit.IsProductief).ConfigureAwait(false);
            if (activiteitProductief != null) return;

            var hoofdactiviteit = await metaData.Hoofdactiviteit.OrderBy(x => x.HoofdactiviteitId).FirstOrDefaultAsync(x => x.IsProductief).ConfigureAwait(false);
            if (hoofdactiviteit == null) {
                throw new ApplicationException("There must be exactly one Hoofdactiviteit marked as IsProductief!");
            }
            var activiteit = new PersoneelsactiviteitEntity {
                Naam = hoofdactiviteit.Naam,
                HoofdactiviteitId = hoofdactiviteit.HoofdactiviteitId
            };
            await activiteit.SaveAsync().ConfigureAwait(false);
        }

        private static async Task EnsureActiviteitLeegloop(LinqMetaData metaData) {
            var activiteitLeegloop = await metaData.Personeelsactiviteit.FirstOrDefaultAsync(x => x.Naam == "Leegloop").ConfigureAwait(false);
            if (activiteitLeegloop != null) return;

            // A main activity named "Beschikbaar" sorts first (key 0) and the others follow by id,
            // so a row is found whenever any main activity exists.
            var hoofdactiviteit = await metaData.Hoofdactiviteit.OrderBy(x => x.Naam == "Beschikbaar" ? 0 : x.HoofdactiviteitId).FirstOrDefaultAsync().ConfigureAwait(false);
            if (hoofdactiviteit == null) {
                throw new ApplicationException("There must be exactly one Hoofdactiviteit with the name \"Beschikbaar\"!");
            }
            var activiteit = new PersoneelsactiviteitEntity {
                Naam = "Leegloop",
                HoofdactiviteitId = hoofdactiviteit.HoofdactiviteitId
            };
            await activiteit.SaveAsync().ConfigureAwait(false);
        }
    }
}
