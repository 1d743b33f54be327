/*
 * Synchronizes employee records from a typed view into the Personeel table. RunAsync loads
 * departments, view rows and existing employees into dictionaries. It then updates employees whose
 * view row differs in any compared field, and inserts view rows that have no employee yet. Both
 * sides are keyed on the integer CompasNr, which in the view is parsed from PersoneelsId. Errors
 * are caught and passed to LogException, which logs the full exception at most once per two-hour
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using SD.LLBLGen.Pro.ORMSupportClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.TypedViewClasses;
using JalvotraApiDb.CollectionClasses;
using ZenviVik.Extensions;

namespace ZenviVik.BusinessLogic.ViewOnderhoud
{
    public static class CoNrwActieveMedewerkersUpsert
    {
        /// <summary>
        /// Shared by every call of LogException; MinValue makes the first error always log with the
        /// full exception.
        /// </summary>
        private static DateTime _previousExceptionLogTime = DateTime.MinValue;

        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public static async Task RunAsync()
        {
            // Built outside the try block, so a failure while loading departments reaches the
            // caller instead of LogException.
            var afdelingsLookup = GetAfdelingsLookup(); // in NRW Afdelingnummer refers to CompasAfdelingNummer.

            try
            {
                MyLogger.Debug("Running import procedure CoNrwActieveMedewerkersUpsert.RunAsync.");

                var vmWatch = Stopwatch.StartNew();
                var typedView = GetCoNrwActieveMedewerkersResultTypedView();
                MyLogger.Debug($"{nameof(GetCoNrwActieveMedewerkersResultTypedView)} took {vmWatch.ElapsedMilliseconds / 1000m:0.0}s.");

                var personeel = GetPersoneelCollection();

                // Update existing employees in NRW if there's a difference with VIEWonderhoud.
                var toUpdate = personeel.Join(typedView, pe => pe.Key, row => row.Key,
                        (pe, row) => new {pe, row})
                    .GroupJoin(afdelingsLookup, a => a.row.Value.OrgPlaats.Trim(), afd => afd.Key,
                        (a, gj) => new {a, gj})
                    .SelectMany(a => a.gj.DefaultIfEmpty(), (a, gjAfd) => new {a, gjAfd})
                    .Where(a => a.a.a.pe.Value.Achternaam != a.a.a.row.Value.Achternaam.Trim() ||
                                a.a.a.pe.Value.Voornaam != a.a.a.row.Value.Voornaam.Trim() ||
                                a.a.a.pe.Value.AfdelingsId != a.gjAfd.Value?.AfdelingsId ||
                                a.a.a.pe.Value.CompasUrenWeek != Convert.ToDecimal(a.a.a.row.Value.Contracttijd) ||
                                a.a.a.pe.Value.Regeling != a.a.a.row.Value.Regeling.Trim() ||
                                a.a.a.pe.Value.CompasTotaalUren != Convert.ToDecimal(a.a.a.row.Value.TotaalUren) ||
                                a.a.a.pe.Value.CompasAfdelingNummer != Convert.ToInt32(a.a.a.row.Value.OrgPlaats)) // not necessary to compare on PersoneelsId, it's the join key.
                    .Select(a => new PersoneelUpdateDto {PersoneelEntity = a.a.a.pe.Value, Row = a.a.a.row.Value, Afdeling = a.gjAfd.Value})
                    .ToArray();

                // toUpdate pairs each employee with the view row of the same CompasNr and
                // left-joins the department whose lookup key equals the trimmed OrgPlaats. It
                // keeps pairs where any compared field differs. A pair with no matching department
                // has a null Afdeling, so the employee's AfdelingsId is compared against null.
                if (!toUpdate.Any())
                {
                    MyLogger.Debug("No differences between existing employees in VIEWonderhoud and NRW.");
                }

                // Updates run one at a time and each catches its own errors, so one failed save
                // does not stop the rest.
                foreach (var record in toUpdate)
                    await UpdatePersoneelEntityFromResultRowAsync(record.PersoneelEntity, record.Row, record.Afdeling).ConfigureAwait(false);

                // Add new employees to NRW.
                PersoneelEntity[] toAdd = typedView.Where(x => personeel.Keys.All(i => i != x.Key))
                    .Select(kvp => new PersoneelEntity
                    {
                        CompasNr = kvp.Key, // Matches with PersoneelId.
                        Achternaam = kvp.Value.Achternaam.Trim(),
                        Voornaam = kvp.Value.Voornaam.Trim(),
                        Afdeling = afdelingsLookup.TryGetValue(kvp.Value.OrgPlaats.Trim(), out var gjAfd) ? gjAfd : null,
                        CompasUrenWeek = Convert.ToDecimal(kvp.Value.Contracttijd),
                        Regeling = kvp.Value.Regeling.Trim(),
                        IsActief = true,
                        DatumAangemaakt = DateTime.UtcNow,
                        DatumBijgewerkt = DateTime.UtcNow,
                        BijgewerktDoorGebruiker = "ZenviVik",
                        CompasTotaalUren = Convert.ToDecimal(kvp.Value.TotaalUren),
                        CompasAfdelingNummer = Convert.ToInt32(kvp.Value.OrgPlaats), // CompasAfdelingNummer in NRW.
                    })
                    .ToArray();

                // toAdd holds view rows whose CompasNr matches no existing employee, built as
                // active records. Afdeling is null when the trimmed OrgPlaats is not a lookup key,
                // and CompasAfdelingNummer is its integer value, e.g. "0012" gives 12.
                MyLogger.Debug($"Add {toAdd.Length} new employees from VIEWonderhoud to NRW.");

                // All new employees are saved in one call, after every update has been awaited.
                await new PersoneelCollection(toAdd).SaveMultiAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogException(e, "RunAsync");
            }
        }

        private static IReadOnlyDictionary<string, AfdelingEntity> GetAfdelingsLookup()
        {
            // Note, opmerking: gescheiden door komma's in een enkel veld Afdelingsnummer.
            // Nemen de lookup achter bij de eerste voorkomen van Afdelingsnummer in het CompasAfdelingNummervak.
            var afdelingCollection = new AfdelingCollection();
            // Only departments with a non-null, non-empty AfdelingsnummerX take part.
            afdelingCollection.GetMulti(AfdelingFields.AfdelingsnummerX != DBNull.Value & AfdelingFields.AfdelingsnummerX != "");
            // Each comma-separated number becomes a four-character zero-padded key, so "7, 0012"
            // yields "0007" and "0012"; when several departments share a key, the first one loaded
            // wins.
            var afdelingsLookup = afdelingCollection
                .SelectMany(x => x.AfdelingsnummerX.Split(',').Select(s => s.Trim().Truncate(4).PadLeft(4, '0')), // Truncate al te lange afdelingsnummers.PadLeft tot 0001 formaat.
                    (afdelingEntity, afdelingsnummer) => new {afdelingEntity, afdelingsnummer})
                .GroupBy(x => x.afdelingsnummer)
                .ToDictionary(x => x.Key, x => x.First().afdelingEntity);
            return afdelingsLookup;
        }

        private static Dictionary<int, CoNrwActieveMedewerkersResultRow> GetCoNrwActieveMedewerkersResultTypedView()
        {
            var typedView = new CoNrwActieveMedewerkersResultTypedView();
            // A null filter fills the view with every row.
            typedView.Fill(null);

            // int.TryParse accepts surrounding whitespace, so " 42 " maps to 42; unparsable or
            // non-positive ids end up at 0 or below and are dropped, and for a repeated id only
            // the first row is kept.
            return typedView
                .Select(row => new {CompasNr = int.TryParse(row.PersoneelsId, out int i) ? i : 0, row})
                .Where(x => x.CompasNr > 0)
                .GroupBy(x => x.CompasNr)
                .ToDictionary(x => x.Key, x => x.First().row);
        }

        private static Dictionary<int, PersoneelEntity> GetPersoneelCollection()
        {
            // Note opmerking: Deze view is dubieus omdat voor dezelfde persoon meerdere records voorkomen als deze op meerdere afdelingen werkt.
            var personeelCollection = new PersoneelCollection();
            // Loads all employees; those without a CompasNr are skipped, and only the first
            // employee per CompasNr is kept for matching.
            personeelCollection.GetMulti(null);
            var personeel = personeelCollection
                .Where(x => x.CompasNr.HasValue)
                .GroupBy(x => x.CompasNr.Value)
                .ToDictionary(x => x.Key, x => x.First());
            return personeel;
        }

        private static void LogException(Exception exception, string from)
        {
            // Within two hours of the last full log, later errors log only the message; the first
            // error after that window logs the exception object again and restarts the window.
            if ((DateTime.UtcNow - _previousExceptionLogTime).TotalHours > 2) // Max maar 1 mail / 2 uur
            {
                MyLogger.Error(exception, "Error in ExNrwActieveOrdersUpsert." + from + " " + exception.Message);
                _previousExceptionLogTime = DateTime.UtcNow;
            }
            else
            {
                MyLogger.Error("Error in ExNrwActieveOrdersUpsert." + from + " " + exception.Message);
            }
        }
        
        private static async Task UpdatePersoneelEntityFromResultRowAsync(PersoneelEntity entity, CoNrwActieveMedewerkersResultRow row, AfdelingEntity afdeling)
        {
            if (entity == null)
                return;

            MyLogger.Debug($"Update {nameof(PersoneelEntity)} {entity.PersoneelsId} {entity.Achternaam} (Compas number {row.PersoneelsId})");
            try
            {
                // Note, bewust geen notatie met ...?.Trim() om te voorkomen dat SaveAsync triggert vanwege een gewijzigde null waarde;
                entity.Achternaam = row.Achternaam.Trim();
                entity.Voornaam = row.Voornaam.Trim();
                // With no department match the current Afdeling is kept, while
                // CompasAfdelingNummer below is still overwritten.
                if (afdeling != null)
                    entity.Afdeling = afdeling;
                // Parsing the trimmed id gives the same key the view dictionary used for this row.
                entity.CompasNr = int.Parse(row.PersoneelsId.Trim());
                entity.CompasUrenWeek = Convert.ToDecimal(row.Contracttijd);
                entity.Regeling = row.Regeling.Trim();
                entity.DatumBijgewerkt = DateTime.UtcNow;
                entity.BijgewerktDoorGebruiker = "ZenviVik";
                entity.CompasTotaalUren = Convert.ToDecimal(row.TotaalUren);
                entity.CompasAfdelingNummer = Convert.ToInt32(row.OrgPlaats);

                // Saving inside the try means a failure is logged with the employee's ids and the
                // run continues with the next record.
                await entity.SaveAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogException(e, $"{nameof(UpdatePersoneelEntityFromResultRowAsync)} {entity.PersoneelsId} {entity.Achternaam} (Compas number {row.PersoneelsId})");
            }
        }

        /// <summary>
        /// Holds one matched employee, its view row and the department found for it, which may be
        /// null.
        /// </summary>
        class PersoneelUpdateDto
        {
            public PersoneelEntity PersoneelEntity;
            public CoNrwActieveMedewerkersResultRow Row;
            public AfdelingEntity Afdeling;
        }
    }
}
