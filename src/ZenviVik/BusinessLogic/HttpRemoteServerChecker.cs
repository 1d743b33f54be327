/*
 * Checks whether the remote WTE HTTP server from the app settings is reachable and alerts by email
 * when it stays down. CheckAndScheduleRecheck reduces the configured URL to its scheme, host and
 * port, probes it, and on failure schedules RecheckAndSendEmail as a Hangfire background job ten
 * minutes later with that root URL. The recheck probes again and sends a plain-text alert over
 * SMTP only if the second probe also fails. A probe counts as alive only when the host answers a
 * ping and a HEAD request returns a success status.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Hangfire;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using NLog;
using ZenviVik.Extensions;

namespace ZenviVik.BusinessLogic
{
    public class HttpRemoteServerChecker
    {
        /// <summary>
        /// Id for registering the recurring check; it is the class name.
        /// </summary>
        public const string RecurringJobId = nameof(HttpRemoteServerChecker);
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public static async Task CheckAndScheduleRecheck()
        {
            // Sets TLS 1.2 process-wide before any HTTPS request; the recheck runs later as a
            // separate job and sets it again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var uri = new Uri(ConfigurationManager.AppSettings["WteServerUrl.Vng"]);
            var httpRemoteServerUriString = new UriBuilder(uri.Scheme, uri.Host, uri.Port).ToString();

            var isServerAlive =
                await IsServerAlive(new Uri(httpRemoteServerUriString))
                    .ConfigureAwait(false);

            if (!isServerAlive)
            {
                // Hangfire stores the call with its string argument, so the recheck runs after
                // this method has returned.
                BackgroundJob.Schedule(() => RecheckAndSendEmail(httpRemoteServerUriString),
                    TimeSpan.FromMinutes(10));
            }
        }


        public static async Task RecheckAndSendEmail(string uriString)
        {
            MyLogger.Info("RecheckAndSendEmail( " + uriString + " )");


            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var isServerAlive =
                await IsServerAlive(new Uri(uriString))
                    .ConfigureAwait(false);

            // A success on the second probe ends the job without any email.
            if (isServerAlive)
            {
                MyLogger.Info("HttpRemoteServerChecker Check succeeded this time. Temporary hiccup?");
                return;
            }
            
            MyLogger.Error("HttpRemoteServerChecker Check failed for the second time. Send email.");

            // The message is built before connecting but is sent only if connecting and, where
            // offered, authenticating succeed.
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("ZenviVik", "noreply@mailhost.example"));
            message.To.Add(new MailboxAddress("Example Helpdesk", "sam@mailhost.example"));
            message.Bcc.Add(new MailboxAddress("Sam @ Slack", "alerts@workspace.example"));
            message.Subject = "ZenviVik HTTP Check Failed for " + uriString;
            message.Body = new TextPart("plain")
            {
                Text = $@"At {DateTime.Now:F}, the {nameof(ZenviVik)} process tried to connect
to the WTE server {uriString}, but the connection failed.
Could you verify that the HTTP server is running?

If you think this message was sent in error, please contact
Sam Example at sam@support.example.
"
            };
            // Each caught connect or authentication failure is logged and ends the job without
            // sending; exception types not caught here propagate to the caller.
            using (var client = new SmtpClient())
            {
                try {
                    // Port 587 with STARTTLS: the connection starts plain and is upgraded to TLS
                    // before credentials are sent.
                    await client.ConnectAsync("smtp.mailhost.example", 587, SecureSocketOptions.StartTls).ConfigureAwait(false);
                }
                catch (SmtpCommandException ex)
                {
                    MyLogger.Error(ex, $"Error trying to connect: {ex.Message} StatusCode: {ex.StatusCode}");
                    return;
                }
                catch (SmtpProtocolException ex)
                {
                    MyLogger.Error(ex, $"Protocol error while trying to connect: {ex.Message}");
                    return;
                }

                // Authenticates only when the server advertises authentication; otherwise the
                // message is sent without logging in.
                if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                {
                    try {
                        await client.AuthenticateAsync("sam@mailhost.example", "<protected-smtp-password>".Unprotect()).ConfigureAwait(false);
                    }
                    catch (AuthenticationException ex)
                    {
                        MyLogger.Error(ex, "Invalid user name or password.");
                        return;
                    }
                    catch (SmtpCommandException ex)
                    {
                        MyLogger.Error(ex, $"Error trying to authenticate: {ex.Message} StatusCode: {ex.StatusCode}");
                        return;
                    }
                    catch (SmtpProtocolException ex)
                    {
                        MyLogger.Error(ex, $"Protocol error while trying to authenticate: {ex.Message}");
                        return;
                    }
                }

                // Send errors are logged but do not skip the disconnect below.
                try {
                    await client.SendAsync(message).ConfigureAwait(false);
                    MyLogger.Info("HttpRemoteServerChecker Message sent to " + string.Join(",", message.To));
                }
                catch (SmtpCommandException ex)
                {
                    MyLogger.Error($"Error sending message: {ex.Message} StatusCode: {ex.StatusCode} {ex.ErrorCode:G}");
                }
                catch (SmtpProtocolException ex)
                {
                    MyLogger.Error($"Protocol error while sending message: {ex.Message}");
                }

                // Passing true sends QUIT so the server closes the session in an orderly way.
                await client.DisconnectAsync(true).ConfigureAwait(false);
                return;
            }
        }

        /// <summary>
        /// Pings first; only a host that answers gets the HEAD request. Any exception, such as a
        /// DNS failure or refused connection, counts as not alive.
        /// </summary>
        private static async Task<bool> IsServerAlive(Uri uri)
        {
            try
            {
                if (!await IsServerRespondingToPing(uri).ConfigureAwait(false))
                    return false;

                using (var client = new HttpClient { BaseAddress = uri })
                using (var result = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, uri)).ConfigureAwait(false))
                {
                    // Success means a 2xx final status; any other status is logged with its code
                    // and reason and returns false.
                    if (result.IsSuccessStatusCode)
                    {
                        MyLogger.Trace($"Successfully executed HEAD request on {uri}");
                        return true;
                    }

                    MyLogger.Error($"{nameof(IsServerAlive)} {result.StatusCode} {result.ReasonPhrase}");
                    return false;
                }
            }
            catch (Exception e)
            {
                MyLogger.Error(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Waits up to 2000 ms for a reply; only IPStatus.Success counts, and a timeout, an
        /// unreachable status or a thrown exception all yield false after logging.
        /// </summary>
        private static async Task<bool> IsServerRespondingToPing(Uri uri)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(uri.Host, 2000).ConfigureAwait(false);
                    if (reply.Status != IPStatus.Success)
                    {
                        MyLogger.Error($"PingStatus {uri.Host}: {reply.Status}");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Error(e.Message);
                return false;
            }
            
            return true;
        }
    }
}
