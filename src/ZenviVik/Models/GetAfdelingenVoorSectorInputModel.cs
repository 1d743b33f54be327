/*
 * Request body with one field bound from the JSON key sector.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetAfdelingenVoorSectorInputModel
    {
        [JsonProperty("sector")]
        public string Sector { get; set; }
    }
}
