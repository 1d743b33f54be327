/*
 * Entry point that sets invariant culture, checks the database schema against an expected number,
 * registers an LLBLGen resultset cache and configures NLog. It then gathers host names and the
 * port, and builds a Topshelf host that runs NrwTopshelfService behind a Nancy HTTPS endpoint. The
 * schema result is logged, and SSL configured, either in the install hook or directly when running
 * as a console host.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using DnsClient;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using ZenviVik.Helpers;
using ZenviVik.Models;
using ZenviVik.Models.WteDto;
using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.Nancy;
using Topshelf.Runtime;
using UACHelper;

namespace ZenviVik
{
    internal class Program
    {
        public const string ServiceDescription = "API Webservice for \"Naar Rooster Werken\"";
        public const string ServiceName = "ZenviVik";
        /// <summary>
        /// Passed to the schema checker; the check runs first, but its outcome is logged only later
        /// through LogResult, once logging is configured.
        /// </summary>
        private const int SchemaVersionNumber = 20200202;
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        private static DynamicQueryEngineLogger _queryEngineLogger;

        /// <summary>
        /// Filled once in Main before the host is built: configured Host entries first, then
        /// DNS-derived names.
        /// </summary>
        public static ICollection<string> AllHostNames { get; private set; }

        public static int Port { get; private set; }

        internal static void Main()
        {
            // Only the main thread is switched, so parsing and formatting there do not depend on
            // the machine locale.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture =
                CultureInfo.InvariantCulture;

            // Check database version
            var schemaVersionChecker = new SchemaVersionChecker().Expect(SchemaVersionNumber).Check();

            RegisterLlblgenMemoryCache();

            // Replaces LogManager.Configuration, so the schema check logged at LogResult and
            // everything below goes to the file target.
            ConfigureLogging();

            MyLogger.Info(Decorate($"Start {ServiceName} - version {Assembly.GetExecutingAssembly().GetName().Version}"));
            MyLogger.Info(Decorate("Running as user: " + GetUserInfo()));
            // Union keeps Host entries first and drops exact duplicates; Host "a.b, c" with DNS
            // names [x.a.b, c] gives [a.b, c, x.a.b]. ToArray makes the DNS lookups run once here.
            AllHostNames = GetHostSetting().Union(GetAllHostNames()).ToArray();
            Port = GetPortSetting();

            var host = HostFactory.New(
                (HostConfigurator x) =>
                {
                    // Topshelf writes its own messages through the same NLog configuration set up
                    // above.
                    x.UseNLog(new LogFactory(LogManager.Configuration));

                    x.BeforeInstall(
                        settings =>
                        {
                            // Install hooks run only during service install, so the schema result
                            // and SSL setup happen there before the service first starts.
                            schemaVersionChecker.LogResult();
                            SslHelper.ConfigureSsl();
                        });
                    x.BeforeUninstall(SslHelper.DeleteSslBinding);

                    x.Service<NrwTopshelfService>(
                        s =>
                        {
                            s.ConstructUsing(settings => new NrwTopshelfService());
                            // Start wires Hangfire storage, the job server, clears enqueued jobs
                            // and registers recurring jobs; Stop disposes the server.
                            s.WhenStarted(service => service.Start());
                            s.WhenStopped(service => service.Stop());

                            s.WithNancyEndpoint(x, c =>
                            {
                                // With RewriteLocalhost off, Nancy binds the literal host names
                                // below instead of rewriting localhost to a wildcard.
                                c.ConfigureNancy(y => y.RewriteLocalhost = false);
                                MyLogger.Info($"Adding host {new UriBuilder("https", "localhost", Port)}");
                                c.AddHost("https", "localhost", Port);
                                // The break means only the first name is added besides localhost;
                                // [a.b, c] yields hosts localhost and a.b, and an empty list
                                // yields localhost alone.
                                foreach (var hostName in AllHostNames)
                                {
                                    MyLogger.Info($"Adding host {new UriBuilder("https", hostName, Port)}");
                                    c.AddHost("https", hostName, Port);
                                    break;
                                }

                                // These reservations and firewall rules are created during
                                // install, using ServiceName as the firewall rule name.
                                c.CreateUrlReservationsOnInstall();
                                c.OpenFirewallPortsOnInstall(ServiceName);

                                c.UseBootstrapper(new JalvotraNancyBootstrapper());
                            });
                        });

                    x.StartAutomatically();

                    x.SetServiceName(ServiceName);
                    x.SetDisplayName(ServiceName);
                    x.SetDescription(ServiceDescription);

                    x.RunAsPrompt();
                });

            // A console run fires no install hooks, so the schema result and SSL setup are done
            // here instead.
            if (host.GetType() == typeof(Topshelf.Hosts.ConsoleRunHost))
            {
                schemaVersionChecker.LogResult();
                SslHelper.ConfigureSsl();
            }

            // Blocks until the console run or the service ends.
            host.Run();
        }

        private static void ConfigureLogging()
        {
            // Writes to log/ZenviVik.log under the base directory and rolls it into numbered
            // archives each day.
            var logfile = new FileTarget
            {
                Name = "file",
                Layout = "${longdate} ${level:uppercase=true:padding=-5} [${threadid}] ${message} ${exception:format=tostring}",
                OptimizeBufferReuse = true,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveFileName = "${basedir}/log/ZenviVik.{#}.log",
                FileName = "${basedir}/log/ZenviVik.log",
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
            };

            // Wraps the file target so writes are queued and do not block the logging thread.
            var asyncWrapper = new AsyncTargetWrapper
            {
                Name = "async",
                WrappedTarget = logfile,
            };

            var loggingConfig = new LoggingConfiguration();
            loggingConfig.AddTarget(asyncWrapper);

            // Hangfire Trace and Debug events go to a NullTarget and final stops the later
            // catch-all rule, so only Info and above from Hangfire reach the file.
            loggingConfig.AddRuleForOneLevel(LogLevel.Trace, new NullTarget(), "Hangfire.*", final: true);
            loggingConfig.AddRuleForOneLevel(LogLevel.Debug, new NullTarget(), "Hangfire.*", final: true);
            loggingConfig.AddRuleForAllLevels(asyncWrapper, "*");

            LogManager.Configuration = loggingConfig;

            _queryEngineLogger = new DynamicQueryEngineLogger();
        }

        private static string Decorate(
            string s)
        {
            // The left run gets any odd extra: length 31 gives 25 '=' left and 24 right; strings
            // over 76 chars still get 2 on each side.
            var padding = Math.Max(2, (80 - s.Length) / 2);
            var padding2 = Math.Max(2, 80 - s.Length - padding);
            return new string('=', padding2) + " " +
                   s + " " +
                   new string('=', padding);
        }

        private static IEnumerable<string> GetAllHostNames()
        {
            var client = new LookupClient();
            try
            {
                // Keeps IPv4 only, reverse-resolves each address, drops blanks and duplicates, and
                // puts names with the most dots first; ["srv", "srv.corp.local"] becomes
                // ["srv.corp.local", "srv"]. ToArray sits inside the try so lookup failures are
                // caught.
                return Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(ip => client.GetHostName(ip))
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct()
                    .OrderByDescending(s => s.Count(c => c == '.'))
                    .ToArray();
            }
            catch (Exception exception)
            {
                MyLogger.Error(exception, exception.Message);
                // Any failure logs and falls back to no DNS names, leaving only the Host setting
                // and localhost.
                return Enumerable.Empty<string>();
            }
        }

        private static IEnumerable<string> GetHostSetting()
        {
            // A missing setting becomes "", which splits into one empty entry that the filter
            // removes; "a, ,b" gives [a, b].
            return (System.Configuration.ConfigurationManager.AppSettings.Get("Host") ?? "")
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x));
        }

        private static int GetPortSetting()
        {
            var str = System.Configuration.ConfigurationManager.AppSettings.Get("TcpPort");
            // A missing or non-numeric TcpPort fails TryParse and falls through to port 8080.
            if (int.TryParse(str, out var rv))
            {
                return rv;
            }

            MyLogger.Warn("Must specify <appSettings><add key=\"TcpPort\"... with a numeric value. Fall back to port 8080.");
            return 8080;
        }

        private static string GetUserInfo()
        {
            // Produces, for example, "'<owner>' (system, elevated)" or "'<owner>' (not elevated)".
            var userInfo = UACHelper.UACHelper.Owner.IsSystem ? "system, " : "";
            userInfo += UACHelper.UACHelper.IsElevated ? "elevated" : "not elevated";
            return $"'{UACHelper.UACHelper.Owner.Name}' ({userInfo})";
        }

        private static void RegisterLlblgenMemoryCache()
        {
            // Registers an LLBLGen ResultsetCache with CacheController; this runs before any query
            // in the service.
            SD.LLBLGen.Pro.ORMSupportClasses.CacheController.RegisterCache(String.Empty,
                new SD.LLBLGen.Pro.ORMSupportClasses.ResultsetCache());
        }
    }
}
