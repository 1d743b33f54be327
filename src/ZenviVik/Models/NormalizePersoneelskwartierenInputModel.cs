/*
 * Carries an AfdelingsId and a StartDate. ToString serializes the instance with Json.NET, and
 * because there are no attributes the keys are the property names.
 */
using System;
using Newtonsoft.Json;

namespace ZenviVik.Models
{
    internal class NormalizePersoneelskwartierenInputModel
    {
        public int AfdelingsId { get; set; }

        public DateTime StartDate { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
