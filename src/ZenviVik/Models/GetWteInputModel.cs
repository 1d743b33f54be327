/*
 * Request body for a range; unlike some other range models, its JSON keys here are datumVan and
 * datumTot.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetWteInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("datumTot")]
        public DateTime DatumTot { get; set; }

        [JsonProperty("datumVan")]
        public DateTime DatumVan { get; set; }
    }
}
