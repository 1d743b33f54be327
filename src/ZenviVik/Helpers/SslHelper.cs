/*
 * Prepares HTTPS on Program.Port for Mono's HTTP listener: unless a certificate file for the port
 * already exists under .mono/httplistener in the application-data folder, it makes a self-signed
 * certificate and key with makecert in a temporary folder and registers them with httpcfg.
 * DeleteSslBinding removes that registration. Each tool runs to completion, and its exit code and
 * output are only logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Security.Authenticode;
using NLog;

namespace ZenviVik.Helpers
{
    internal static class SslHelper
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        private static string CertificateFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", $"{Program.Port}.cer");

        public static void ConfigureSsl()
        {
            if (File.Exists(CertificateFile))
            {
                MyLogger.Info($"SSL certificate already bound to port {Program.Port}.");
                return;
            }

            // The first configured host name, or localhost, becomes the certificate's common name.
            var hostName = Program.AllHostNames?.FirstOrDefault() ?? "localhost";
            var directory = Path.Combine(Path.GetTempPath(), $"zenvivik-ssl-{Program.Port}");
            Directory.CreateDirectory(directory);
            var cer = Path.Combine(directory, "ssl.cer");
            var pvk = Path.Combine(directory, "ssl.pvk");
            // Files are deleted before each attempt and a new key is made until MonoTlsCanUseKey
            // accepts it.
            do
            {
                File.Delete(cer);
                File.Delete(pvk);
                Run("makecert", $"-r -n CN={hostName} -sv \"{pvk}\" \"{cer}\"");
            } while (!MonoTlsCanUseKey(pvk));
            Run("httpcfg", $"-add -port {Program.Port} -cert \"{cer}\" -pvk \"{pvk}\"");
        }

        private static bool MonoTlsCanUseKey(string pvk)
        {
            var key = PrivateKey.CreateFromFile(pvk).RSA.ExportParameters(true);
            // A key passes when, in every one of its six private parts, the first byte is nonzero
            // or the second byte has its high bit set.
            return new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.All(part => part[0] != 0 || part[1] >= 0x80);
        }

        public static void DeleteSslBinding()
        {
            Run("httpcfg", $"-del -port {Program.Port}");
        }

        private static void Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                MyLogger.Info($"{fileName} {arguments}: exit code {process.ExitCode} {output.Trim()}");
            }
        }
    }
}
