/*
 * Request body binding JSON afdeling and sortering as plain strings.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetOrdersInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("sortering")]
        public string Sortering { get; set; }
    }
}
