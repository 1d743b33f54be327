// Stand-in for Nancy (not served here): bootstrapper, request engine, pipelines, TinyIoC, environment, Basic auth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using NLog;

namespace Nancy
{
    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        private readonly TinyIoCContainer _container = new TinyIoCContainer();
        private readonly Pipelines _pipelines = new Pipelines();
        private readonly NancyEnvironment _environment = new NancyEnvironment();
        private List<(Type Module, int Index, Route Route)> _routes;
        private JsonSerializer _serializer;

        public void Initialise()
        {
            if (_routes != null) return;
            ConfigureApplicationContainer(_container);
            Configure(_environment);
            ApplicationStartup(_container, _pipelines);
            _serializer = _container.Resolve<JsonSerializer>();
            _routes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract)
                .SelectMany(t => ((NancyModule)Activator.CreateInstance(t)).Routes.Select((r, i) => (t, i, r)))
                .ToList();
            MyLogger.Debug($"{_routes.Count} routes in {_routes.Select(x => x.Module).Distinct().Count()} modules");
        }

        public async Task<Response> HandleRequest(Request request)
        {
            var context = new NancyContext { Request = request };
            try
            {
                var rv = _pipelines.Before(context);
                if (rv != null) return rv;
                var parts = request.Uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                var match = _routes.Select(x => (x.Module, x.Index, x.Route.Literals, Args: x.Route.Match(request.Method, parts)))
                    .Where(x => x.Args != null).OrderByDescending(x => x.Literals).FirstOrDefault();
                // A path that matches only under another method also gets 404 here, unlike Nancy,
                // which answers 405 Method Not Allowed.
                if (match.Args == null) return new NotFoundResponse();
                // Modules are built through their parameterless constructor here, unlike Nancy,
                // which resolves them from the container with constructor injection.
                var module = (NancyModule)Activator.CreateInstance(match.Module);
                module.Context = context;
                var result = await module.Routes[match.Index].Handler(match.Args).ConfigureAwait(false);
                return Negotiator.ToResponse(result, _serializer);
            }
            catch (Exception e)
            {
                return _pipelines.Error(context, e) ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
        }

        public virtual void Configure(INancyEnvironment environment)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface INancyBootstrapper
    {
        void Initialise();

        Task<Response> HandleRequest(Request request);
    }

    public interface IPipelines
    {
        event Func<NancyContext, Response> BeforeRequest;

        event Func<NancyContext, Exception, object> OnError;
    }

    internal sealed class Pipelines : IPipelines
    {
        public event Func<NancyContext, Response> BeforeRequest;

        public event Func<NancyContext, Exception, object> OnError;

        public Response Before(NancyContext context) => BeforeRequest?.GetInvocationList()
            .Cast<Func<NancyContext, Response>>().Select(h => h(context)).FirstOrDefault(r => r != null);

        public Response Error(NancyContext context, Exception e) => OnError?.GetInvocationList()
            .Cast<Func<NancyContext, Exception, object>>().Select(h => h(context, e)).FirstOrDefault(r => r != null) as Response;
    }
}

namespace Nancy.TinyIoc
{
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, Lazy<object>> _singletons = new Dictionary<Type, Lazy<object>>();

        public void Register<T>() where T : class =>
            _singletons[typeof(T)] = new Lazy<object>(() => Activator.CreateInstance(typeof(T)));

        /// <summary>
        /// An unregistered type is built only through a parameterless constructor here, unlike
        /// TinyIoC, which fills constructor parameters from the container.
        /// </summary>
        public T Resolve<T>() where T : class =>
            (T)(_singletons.TryGetValue(typeof(T), out var rv) ? rv.Value : Activator.CreateInstance(typeof(T)));
    }
}

namespace Nancy.Configuration
{
    public interface INancyEnvironment
    {
        void AddValue<T>(T value);

        T GetValue<T>();
    }

    internal sealed class NancyEnvironment : Dictionary<Type, object>, INancyEnvironment
    {
        public void AddValue<T>(T value) => this[typeof(T)] = value;

        public T GetValue<T>() => TryGetValue(typeof(T), out var rv) ? (T)rv : default;
    }
}

namespace Nancy.Diagnostics
{
    public sealed class DiagnosticsConfiguration
    {
        public bool Enabled { get; set; }

        public string Password { get; set; }
    }

    public static class DiagnosticsConfigurationExtensions
    {
        /// <summary>
        /// This stub only stores the settings and serves no diagnostics dashboard, unlike Nancy,
        /// which serves one guarded by this password.
        /// </summary>
        public static void Diagnostics(this INancyEnvironment environment, bool enabled, string password) =>
            environment.AddValue(new DiagnosticsConfiguration { Enabled = enabled, Password = password });
    }
}

namespace Nancy.Authentication.Basic
{
    public interface IUserValidator
    {
        ClaimsPrincipal Validate(string username, string password);
    }

    public class BasicAuthenticationConfiguration
    {
        public BasicAuthenticationConfiguration(IUserValidator userValidator, string realm)
        {
            UserValidator = userValidator;
            Realm = realm;
        }

        public IUserValidator UserValidator { get; }

        public string Realm { get; }
    }

    public static class BasicAuthenticationExtensions
    {
        /// <summary>
        /// Only a BeforeRequest hook is added, so missing or rejected credentials get no
        /// WWW-Authenticate challenge, unlike Nancy, which adds one to 401 responses.
        /// </summary>
        public static void EnableBasicAuthentication(this IPipelines pipelines, BasicAuthenticationConfiguration configuration) =>
            pipelines.BeforeRequest += context =>
            {
                var header = context.Request.Headers["Authorization"].FirstOrDefault() ?? "";
                if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
                    if (pair.Length == 2) context.CurrentUser = configuration.UserValidator.Validate(pair[0], pair[1]);
                }
                catch (FormatException)
                {
                }

                return null;
            };
    }
}
