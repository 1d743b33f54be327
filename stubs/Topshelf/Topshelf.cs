// Stand-in for Topshelf and Topshelf.NLog (not served here): host configuration, console run host, install hooks.
using System;
using System.Linq;
using System.Threading;
using NLog;
using Topshelf.HostConfigurators;
using Topshelf.Hosts;
using Topshelf.Runtime;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        NotRunningOnWindows = 11,
    }

    public interface Host
    {
        TopshelfExitCode Run();
    }

    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            // Only install and uninstall are recognised; any other argument, help included, gets a
            // usage error, unlike Topshelf, which also accepts commands such as start, stop and
            // help.
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case null:
                    return new ConsoleRunHost(configurator);
                case "install":
                case "uninstall":
                    return new InstallHost(configurator, args[0].ToLowerInvariant() == "install");
                default:
                    return new HelpHost(configurator, args);
            }
        }
    }

    public class HostConfigurator
    {
        internal Logger Log = LogManager.GetLogger("Topshelf");
        internal readonly HostSettings Settings = new HostSettings();
        internal Action<HostSettings> Install = s => { };
        internal Action Uninstall = () => { };
        internal ServiceConfigurator Runner;

        public void BeforeInstall(Action<HostSettings> callback) => Install += callback;

        public void BeforeUninstall(Action callback) => Uninstall += callback;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service;
        }

        public void StartAutomatically() => Settings.StartAutomatically = true;

        public void SetServiceName(string name) => Settings.ServiceName = name;

        public void SetDisplayName(string name) => Settings.DisplayName = name;

        public void SetDescription(string description) => Settings.Description = description;

        /// <summary>
        /// This stub only records the flag and never asks for an account, unlike Topshelf, which
        /// prompts for credentials when installing the service.
        /// </summary>
        public void RunAsPrompt() => Settings.RunAsPrompt = true;
    }

    public static class NLogConfiguratorExtensions
    {
        public static void UseNLog(this HostConfigurator configurator, LogFactory factory) =>
            configurator.Log = factory.GetLogger("Topshelf");
    }
}

namespace Topshelf.Runtime
{
    public sealed class HostSettings
    {
        public string ServiceName { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public bool StartAutomatically { get; internal set; }

        public bool RunAsPrompt { get; internal set; }
    }
}

namespace Topshelf.HostConfigurators
{
    public abstract class ServiceConfigurator
    {
        internal Action AfterStart = () => { };
        internal Action BeforeStop = () => { };

        internal abstract void Start(HostSettings settings);

        internal abstract void Stop();
    }

    public sealed class ServiceConfigurator<T> : ServiceConfigurator where T : class
    {
        private Func<HostSettings, T> _factory;
        private Action<T> _start = s => { };
        private Action<T> _stop = s => { };
        private T _service;

        public void ConstructUsing(Func<HostSettings, T> factory) => _factory = factory;

        public void WhenStarted(Action<T> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        internal override void Start(HostSettings settings)
        {
            _service = _factory(settings);
            _start(_service);
            AfterStart();
        }

        internal override void Stop()
        {
            BeforeStop();
            if (_service != null) _stop(_service);
            _service = null;
        }
    }
}

namespace Topshelf.Hosts
{
    public sealed class ConsoleRunHost : Host
    {
        private readonly HostConfigurator _configurator;

        internal ConsoleRunHost(HostConfigurator configurator) => _configurator = configurator;

        public TopshelfExitCode Run()
        {
            var log = _configurator.Log;
            var name = _configurator.Settings.ServiceName;
            using (var stop = new ManualResetEventSlim())
            {
                ConsoleCancelEventHandler cancel = (s, e) =>
                {
                    e.Cancel = true;
                    log.Info("Control+C detected, stopping the service.");
                    stop.Set();
                };
                Console.CancelKeyPress += cancel;
                var signals = Type.GetType("Mono.Runtime") != null ? UnixSignals.Watch(stop, log) : null;
                try
                {
                    log.Info($"Starting {name} in the console.");
                    _configurator.Runner.Start(_configurator.Settings);
                    log.Info($"The {name} service is now running, press Control+C to exit.");
                    stop.Wait();
                    _configurator.Runner.Stop();
                    log.Info($"The {name} service has stopped.");
                    return TopshelfExitCode.Ok;
                }
                catch (Exception e)
                {
                    log.Error(e, $"The {name} service failed: {e.Message}");
                    try
                    {
                        _configurator.Runner.Stop();
                    }
                    catch (Exception e2)
                    {
                        log.Error(e2, $"Stopping {name} failed: {e2.Message}");
                    }

                    return TopshelfExitCode.AbnormalExit;
                }
                finally
                {
                    Console.CancelKeyPress -= cancel;
                    signals?.Dispose();
                }
            }
        }
    }

    internal static class UnixSignals
    {
        public static IDisposable Watch(ManualResetEventSlim stop, Logger log)
        {
            var signals = new[]
            {
                new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT),
                new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM),
            };
            new Thread(() =>
            {
                while (!stop.IsSet)
                {
                    var i = Mono.Unix.UnixSignal.WaitAny(signals, 500);
                    if (i >= signals.Length) continue;
                    log.Info($"{signals[i].Signum} received, stopping the service.");
                    stop.Set();
                }
            }) { IsBackground = true }.Start();
            return new Disposer(() => Array.ForEach(signals, s => s.Dispose()));
        }

        private sealed class Disposer : IDisposable
        {
            private readonly Action _dispose;

            public Disposer(Action dispose) => _dispose = dispose;

            public void Dispose() => _dispose();
        }
    }

    public sealed class InstallHost : Host
    {
        private readonly HostConfigurator _configurator;
        private readonly bool _install;

        internal InstallHost(HostConfigurator configurator, bool install)
        {
            _configurator = configurator;
            _install = install;
        }

        public TopshelfExitCode Run()
        {
            var s = _configurator.Settings;
            // Only the hooks run and no service is registered or removed, unlike Topshelf, which
            // installs or uninstalls the Windows service.
            if (_install) _configurator.Install(s);
            else _configurator.Uninstall();
            var message = $"{(_install ? "Install" : "Uninstall")} hooks done; {(_install ? "registering" : "removing")} service {s.ServiceName} " +
                          $"(\"{s.DisplayName}\", {(s.StartAutomatically ? "automatic" : "manual")} start) is not available here: no Windows service manager.";
            _configurator.Log.Warn(message);
            Console.WriteLine(message);
            return TopshelfExitCode.NotRunningOnWindows;
        }
    }

    public sealed class HelpHost : Host
    {
        private readonly HostConfigurator _configurator;
        private readonly string[] _args;

        internal HelpHost(HostConfigurator configurator, string[] args)
        {
            _configurator = configurator;
            _args = args;
        }

        public TopshelfExitCode Run()
        {
            var message = $"Unknown command line '{string.Join(" ", _args)}'. Usage: {_configurator.Settings.ServiceName} [install|uninstall]";
            _configurator.Log.Error(message);
            Console.WriteLine(message);
            return TopshelfExitCode.AbnormalExit;
        }
    }
}
