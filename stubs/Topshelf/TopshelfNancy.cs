// Stand-in for Topshelf.Nancy (not served here): a Nancy self host started and stopped with the service.
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self;
using Topshelf.HostConfigurators;

namespace Topshelf.Nancy
{
    /// <summary>
    /// Gathers Nancy settings through a callback and starts a NancyHost after the service starts,
    /// disposing it before the service stops.
    /// </summary>
    public sealed class NancyServiceConfiguration
    {
        internal readonly HostConfiguration HostConfiguration = new HostConfiguration();
        internal readonly List<Uri> Uris = new List<Uri>();
        internal INancyBootstrapper Bootstrapper = new DefaultNancyBootstrapper();
        internal bool UrlReservations;
        internal string FirewallRuleName;

        public void ConfigureNancy(Action<HostConfiguration> configure) => configure(HostConfiguration);

        public void AddHost(string scheme, string domain, int port) => Uris.Add(new UriBuilder(scheme, domain, port).Uri);

        public void CreateUrlReservationsOnInstall() => UrlReservations = true;

        public void OpenFirewallPortsOnInstall(string firewallRuleName) => FirewallRuleName = firewallRuleName;

        public void UseBootstrapper(INancyBootstrapper bootstrapper) => Bootstrapper = bootstrapper;
    }

    public static class NancyServiceConfiguratorExtensions
    {
        public static ServiceConfigurator<T> WithNancyEndpoint<T>(
            this ServiceConfigurator<T> service, HostConfigurator host, Action<NancyServiceConfiguration> configure)
            where T : class
        {
            var c = new NancyServiceConfiguration();
            configure(c);
            NancyHost nancyHost = null;
            service.AfterStart += () =>
            {
                nancyHost = new NancyHost(c.Bootstrapper, c.HostConfiguration, c.Uris.ToArray());
                nancyHost.Start();
                host.Log.Info($"Nancy host listening on {string.Join(", ", c.Uris)}");
            };
            service.BeforeStop += () =>
            {
                nancyHost?.Dispose();
                nancyHost = null;
                host.Log.Info("Nancy host stopped");
            };
            // This stub only logs warnings on install, where Topshelf.Nancy creates URL
            // reservations and firewall rules.
            host.BeforeInstall(s =>
            {
                var ports = string.Join(", ", c.Uris.Select(u => u.Port).Distinct());
                if (c.UrlReservations) host.Log.Warn($"URL reservations for {string.Join(", ", c.Uris)}: not available here.");
                if (c.FirewallRuleName != null) host.Log.Warn($"Firewall rule {c.FirewallRuleName} for port {ports}: not available here.");
            });
            return service;
        }
    }
}
