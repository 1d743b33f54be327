/*
 * Holds one person from the items list of the payload sketched below: CompasNr, both names and a
 * list of WteScheduleDto. With no attributes, Json.NET's case-insensitive name matching maps the
 * lowercase keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZenviVik.Models.WteDto
{
    // {"items":[{"compasNr":"2403","voornaam":"...","achternaam":"...","schedules":[{"datum":"2006-03-06","begintijdstip":"06:00:00","eindtijdstip":"02:00:00","wteCode":"N8","pauzeBegintijdstip":null,"pauzeEindtijdstip":null},...|
    internal class WtePersonDto
    {
        public int CompasNr { get; set; }

        public string Voornaam { get; set; }

        public string Achternaam { get; set; }

        public IList<WteScheduleDto> Schedules { get; set; }
    }
}
