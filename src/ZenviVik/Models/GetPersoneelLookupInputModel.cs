/*
 * Request body with one field bound from the JSON key afdeling.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetPersoneelLookupInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }
    }
}
