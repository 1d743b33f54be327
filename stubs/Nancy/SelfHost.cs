// Stand-in for Nancy.Hosting.Self (not served here): NancyHost over HttpListener, each request on its own task.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using NLog;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Only RewriteLocalhost is modelled in this stub. The library's HostConfiguration has further
    /// settings, such as UrlReservations and AllowChunkedEncoding, which this stub does not have.
    /// </summary>
    public sealed class HostConfiguration
    {
        public bool RewriteLocalhost { get; set; } = true;
    }

    public sealed class NancyHost : IDisposable
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        private readonly INancyBootstrapper _bootstrapper;
        private readonly HttpListener _listener = new HttpListener();

        public NancyHost(INancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper;
            foreach (var uri in baseUris)
            {
                var prefix = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
                if (configuration.RewriteLocalhost && uri.Host == "localhost") prefix = prefix.Replace("://localhost", "://+");
                _listener.Prefixes.Add(prefix);
            }
        }

        public void Start()
        {
            _bootstrapper.Initialise();
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            if (_listener.IsListening) _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Handle(context));
                }
                catch (Exception e) when (_listener.IsListening)
                {
                    MyLogger.Error(e, e.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var rq = context.Request;
            var rs = context.Response;
            try
            {
                var body = new MemoryStream();
                await rq.InputStream.CopyToAsync(body).ConfigureAwait(false);
                body.Position = 0;
                var response = await _bootstrapper.HandleRequest(new Request(rq.HttpMethod, rq.Url, rq.Headers, body)).ConfigureAwait(false);
                var buffer = new MemoryStream();
                response.Contents(buffer);
                rs.StatusCode = (int)response.StatusCode;
                if (response.ContentType != null) rs.ContentType = response.ContentType;
                foreach (var header in response.Headers) rs.Headers[header.Key] = header.Value;
                // This stub always buffers the whole response and sends it with a Content-Length.
                // The library, with AllowChunkedEncoding on by default, can send chunked responses
                // instead.
                rs.ContentLength64 = buffer.Length;
                buffer.Position = 0;
                await buffer.CopyToAsync(rs.OutputStream).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                MyLogger.Error(e, $"{rq.HttpMethod} {rq.Url}: {e.Message}");
                rs.StatusCode = 500;
            }
            finally
            {
                rs.Close();
            }
        }
    }
}
