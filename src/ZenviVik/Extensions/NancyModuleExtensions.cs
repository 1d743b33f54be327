/*
 * Deserializes the request body as JSON into T, with a null body string replaced by "".
 */
using System.Collections.Generic;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace ZenviVik.Extensions
{
    internal static class NancyModuleExtensions
    {
        public static T BindFromJsonBody<T>(this NancyModule module)
        {
            return JsonConvert.DeserializeObject<T>(module.Request.Body.AsString() ?? "");
        }

        /// <summary>
        /// Expects a JSON array of integer arrays.
        /// </summary>
        public static IList<int[]> BindIdsFromJsonBody(this NancyModule module)
        {
            return module.BindFromJsonBody<IList<int[]>>();
        }
    }
}
