/*
 * Request body binding JSON datum and personeelsId to a date and an integer id.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    public class GetActiviteitenIndividueelInputModel
    {
        [JsonProperty("datum")]
        public DateTime Datum { get; set; }

        [JsonProperty("personeelsId")]
        public int PersoneelsId { get; set; }
    }
}
