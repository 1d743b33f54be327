/*
 * Unprotect decodes Base64, decrypts the bytes with DPAPI at machine scope and reads them as
 * UTF-8; Truncate keeps the first maxLength characters and returns null unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVik.Extensions
{
    internal static class StringExtensions
    {
        public static string Unprotect(this string protectedText)
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }

        public static string Truncate(this string s, int maxLength)
        {
            return s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength);
        }
    }
}
