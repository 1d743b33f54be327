/*
 * Request body binding JSON afdeling and sortKey as plain strings.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetOrderregistratieInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("sortKey")]
        public string SortKey { get; set; }
    }
}
