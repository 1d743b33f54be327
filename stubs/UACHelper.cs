// Stand-in for UACHelper (not served here): the process owner and whether it runs elevated (root under Mono).
using System;
using System.Security.Principal;

namespace UACHelper
{
    public static class UACHelper
    {
        public static WindowsIdentity Owner => WindowsIdentity.GetCurrent();

        public static bool IsElevated => Type.GetType("Mono.Runtime") != null
            ? IsRoot()
            : new WindowsPrincipal(Owner).IsInRole(WindowsBuiltInRole.Administrator);

        private static bool IsRoot() => Mono.Unix.Native.Syscall.geteuid() == 0;
    }
}
