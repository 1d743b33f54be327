/*
 * Request body with one field bound from the JSON key businessunit.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetSectorenVoorBusinessunitInputModel
    {
        [JsonProperty("businessunit")]
        public string Businessunit { get; set; }
    }
}
