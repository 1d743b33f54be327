/*
 * Request body binding JSON afdeling and datum for a single-day query.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    public class GetDagBlokkeringInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("datum")]
        public DateTime Datum { get; set; }
    }
}
