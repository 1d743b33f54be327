/*
 * Request body binding JSON afdeling and the boolean alleenActief, which defaults to false when
 * absent.
 */
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    public class GetPersoneelInputModel
    {
        [JsonProperty("afdeling")]
        public string Afdeling { get; set; }

        [JsonProperty("alleenActief")]
        public bool AlleenActief { get; set; }
    }
}
