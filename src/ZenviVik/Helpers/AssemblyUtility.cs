/*
 * Returns the folder of the running assembly by turning its CodeBase URI into an unescaped local
 * path and taking its directory.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZenviVik.Helpers
{
    internal class AssemblyUtility
    {
        public static string GetAssemblyDirectory()
        {
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var uriBuilder = new UriBuilder(codeBase);
            var path = Uri.UnescapeDataString(uriBuilder.Path);
            return Path.GetDirectoryName(path);
        }
    }
}
