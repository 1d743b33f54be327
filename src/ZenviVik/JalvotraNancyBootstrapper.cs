using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Nancy;
using Nancy.Authentication.Basic;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.Extensions;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik
{
	public class JalvotraNancyBootstrapper : DefaultNancyBootstrapper
	{
        private static readonly NLog.Logger MyLogger = NLog.LogManager.GetCurrentClassLogger();

        public override void Configure(Nancy.Configuration.INancyEnvironment environment) {
            environment.Diagnostics(true, "<diagnostics-password>");
			base.Configure(environment);
		}

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
            pipelines.EnableBasicAuthentication(new BasicAuthenticationConfiguration(
                new JalvotraValidator(), "ZenviVik"));
            // This is registered after basic authentication, so CurrentUser is already resolved
            // when it runs.
            pipelines.BeforeRequest += LogRequest;
            // Returning null leaves the error response to Nancy's default handling.
            pipelines.OnError += (ctx, ex) => { MyLogger.Error(ex, ex.Message);  return null; };
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container) {
            base.ConfigureApplicationContainer(container);
            container.Register<JsonSerializer>();
        }

        internal class JalvotraValidator : IUserValidator
        {
            public ClaimsPrincipal Validate(string username, string password)
            {
                return new ClaimsPrincipal(new GenericIdentity(username));
            }
        }

        private static Response LogRequest(NancyContext ctx)
        {
            Request req = ctx.Request;
            if (req == null ) { return null; }
            string user = ctx.CurrentUser?.Identity?.Name ?? "";
            string afdeling = GetAfdelingFromHeader(req);
            string body = ctx.Request.Body.AsString() ?? "";

            MyLogger.Info($"{req.GetType().FullName}: {req.Method} {req.Url} User: \"{user}\" Afdeling: \"{afdeling}\"");
            MyLogger.Trace(body);
            // Only the afdelingen endpoint is kept out of the database log: "/afdelingen",
            // "/afdelingen?x" and "/afdelingen/3" are skipped, while "/afdelingenlijst" is still
            // stored.
            if (!Regex.IsMatch(req.Url, @"/afdelingen[?/]|/afdelingen$"))
            {
                var entity = new RequestLogEntity
                {
                    RequestLogId = Guid.NewGuid(),
                    TimeStamp = DateTime.UtcNow,
                    Method = req.Method,
                    Url = req.Url,
                    UserName = user,
                    Afdeling = afdeling,
                    Payload = body
                };
                entity.Save();
            }
            // Returning null lets the request go on to its route.
            return null;
        }
        private static string GetAfdelingFromHeader(Request request)
        {
            string afdeling;
            try
            {
                // Each header value is Base64 of Windows-1252 bytes, and several values are joined
                // with a space. A missing header gives "", and one malformed value makes the whole
                // result "".
                afdeling = string.Join(" ",
                    request.Headers["JALVOTRA-Afdeling"]
                        .Select(s => Encoding.GetEncoding(codepage: 1252)
                                      .GetString(System.Convert.FromBase64String(s)))
                        );
            }
            catch (Exception e)
            {
                MyLogger.Error(e, "GetAfdelingFromHeader " + e.Message);
                afdeling = "";
            }
            return afdeling;
        }
    }
}
