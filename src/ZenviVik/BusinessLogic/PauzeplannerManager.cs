/*
 * Serves the break planner by passing reads to the department activities manager and saves to the
 * individual activities manager.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenviVik.Models;

namespace ZenviVik.BusinessLogic
{
    static class PauzeplannerManager
    {
        public static Task<IEnumerable<IEnumerable<object>>> Get(GetPauzeplannerInputModel model) => ActiviteitenAfdelingManager.Get(model);

        public static Task Post(IList<string[]> table, string identityName) => ActiviteitenIndividueelManager.Post(table, identityName);
    }

}
