/*
 * Request body binding JSON afdeling, datum and a free-text overzicht string.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetWeekoverzichtBeschikbaarheidInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("datum")]
        public DateTime Datum { get; set; }

        [JsonProperty("overzicht")]
        public string Overzicht { get; set; }
    }
}
