/*
 * Request body for a date range: JSON vanDatum maps to DatumVan and totDatum to DatumTot, with
 * afdeling beside them.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    public class GetBoekingslijstInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("totDatum")]
        public DateTime DatumTot { get; set; }

        [JsonProperty("vanDatum")]
        public DateTime DatumVan { get; set; }
    }
}
