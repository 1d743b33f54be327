/*
 * Request body with one field bound from the JSON key hoofdactiviteit.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetActiviteitenVoorHoofdactiviteitInputModel
    {
        [JsonProperty("hoofdactiviteit")]
        public string Hoofdactiviteit { get; set; }
    }
}
