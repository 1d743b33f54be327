/*
 * Input whose JSON property "afdeling" fills Afdeling.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class GetLangeDuurOrderPlanningInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }
    }
}
