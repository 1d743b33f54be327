/*
 * Request body binding JSON afdeling and datum through Json.NET attributes.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetOrdersBeschikbareUrenInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("datum")]
        public DateTime Datum { get; set; }
    }
}
