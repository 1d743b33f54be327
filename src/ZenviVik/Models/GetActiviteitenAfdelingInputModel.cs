/*
 * Request body whose JSON keys activiteit, afdeling and datum bind to these properties through
 * Json.NET attributes.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    public class GetActiviteitenAfdelingInputModel
    {
        [JsonProperty("activiteit")]
        public string Activiteit { get; set; }

        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("datum")]
        public DateTime Datum { get; set; }
    }
}
