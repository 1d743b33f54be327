// Stand-in for Nancy (not served here): modules, routes, dynamic route parameters, requests, responses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Nancy
{
    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        public NancyContext Context { get; internal set; }

        public Request Request => Context?.Request;

        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public void Get(string path, Func<dynamic, object> action) => Add("GET", path, Sync(action));

        public void Get(string path, Func<dynamic, Task> action) => Add("GET", path, Async(action));

        public void Get<T>(string path, Func<dynamic, Task<T>> action) => Add("GET", path, Async(action));

        public void Post(string path, Func<dynamic, object> action) => Add("POST", path, Sync(action));

        public void Post(string path, Func<dynamic, Task> action) => Add("POST", path, Async(action));

        public void Post<T>(string path, Func<dynamic, Task<T>> action) => Add("POST", path, Async(action));

        private void Add(string method, string path, Func<DynamicDictionary, Task<object>> handler) =>
            Routes.Add(new Route(method, path, handler));

        private static Func<DynamicDictionary, Task<object>> Sync(Func<dynamic, object> action) =>
            p => Task.FromResult(action(p));

        private static Func<DynamicDictionary, Task<object>> Async(Func<dynamic, Task> action) =>
            async p =>
            {
                await action(p).ConfigureAwait(false);
                return null;
            };

        private static Func<DynamicDictionary, Task<object>> Async<T>(Func<dynamic, Task<T>> action) =>
            async p => await action(p).ConfigureAwait(false);
    }

    internal sealed class Route
    {
        public readonly string Method;
        public readonly Func<DynamicDictionary, Task<object>> Handler;
        private readonly string[] _segments;

        public Route(string method, string path, Func<DynamicDictionary, Task<object>> handler)
        {
            Method = method;
            Handler = handler;
            _segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Literals => _segments.Count(s => !s.StartsWith("{"));

        public DynamicDictionary Match(string method, string[] parts)
        {
            // A HEAD request matches no GET route here, unlike Nancy, which serves HEAD from GET
            // routes without a body.
            if (method != Method || parts.Length != _segments.Length) return null;
            var rv = new DynamicDictionary();
            for (var i = 0; i < parts.Length; i++)
            {
                var segment = _segments[i];
                if (!segment.StartsWith("{"))
                {
                    if (!string.Equals(segment, parts[i], StringComparison.OrdinalIgnoreCase)) return null;
                    continue;
                }

                var name = segment.Trim('{', '}').Split(new[] { ':' }, 2);
                var constraint = name.Length > 1 ? name[1] : "";
                object value = parts[i];
                // Only int and datetime constraints are checked; any other constraint name matches
                // every segment and keeps it as a string, unlike Nancy, which also checks
                // constraints such as bool, decimal and guid.
                if (constraint == "int")
                {
                    if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)) return null;
                    value = n;
                }
                else if (constraint.StartsWith("datetime"))
                {
                    var format = constraint.Length > 10 ? constraint.Substring(9, constraint.Length - 10) : null;
                    DateTime d;
                    if (!(format == null
                            ? DateTime.TryParse(parts[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                            : DateTime.TryParseExact(parts[i], format, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)))
                        return null;
                    value = d;
                }

                rv[name[0]] = new DynamicDictionaryValue(value);
            }

            return rv;
        }
    }

    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, DynamicDictionaryValue> _values =
            new Dictionary<string, DynamicDictionaryValue>(StringComparer.OrdinalIgnoreCase);

        public DynamicDictionaryValue this[string name]
        {
            get => _values.TryGetValue(name, out var v) ? v : new DynamicDictionaryValue(null);
            set => _values[name] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value) => Value = value;

        public object Value { get; }

        public bool HasValue => Value != null;

        /// <summary>
        /// Only int, DateTime and string conversions exist here, unlike Nancy, which also converts
        /// to types such as bool, long, decimal and Guid.
        /// </summary>
        public static implicit operator int(DynamicDictionaryValue v) => Convert.ToInt32(v.Value, CultureInfo.InvariantCulture);

        public static implicit operator DateTime(DynamicDictionaryValue v) => Convert.ToDateTime(v.Value, CultureInfo.InvariantCulture);

        public static implicit operator string(DynamicDictionaryValue v) => v.ToString();

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class NancyContext
    {
        public Request Request { get; internal set; }

        public ClaimsPrincipal CurrentUser { get; set; }
    }

    public class Request
    {
        public Request(string method, Uri url, NameValueCollection headers, Stream body)
        {
            Method = method;
            Uri = url;
            Headers = new RequestHeaders(headers);
            Body = body;
        }

        public string Method { get; }

        public string Url => Uri.AbsoluteUri;

        public RequestHeaders Headers { get; }

        public Stream Body { get; }

        internal Uri Uri { get; }
    }

    public class RequestHeaders
    {
        private readonly NameValueCollection _headers;

        internal RequestHeaders(NameValueCollection headers) => _headers = headers ?? new NameValueCollection();

        public IEnumerable<string> this[string name] => _headers.GetValues(name) ?? new string[0];
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string ContentType { get; set; }

        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public Action<Stream> Contents { get; set; } = s => { };

        public Response AsAttachment(string fileName)
        {
            Headers["Content-Disposition"] = $"attachment; filename=\"{fileName}\"";
            return this;
        }
    }

    public class NotFoundResponse : Response
    {
        public NotFoundResponse() => StatusCode = HttpStatusCode.NotFound;
    }

    public class ResponseFormatter
    {
        public Response AsText(string contents, string contentType = "text/plain") => new Response
        {
            ContentType = contentType + "; charset=utf-8",
            Contents = s =>
            {
                var bytes = Encoding.UTF8.GetBytes(contents ?? "");
                s.Write(bytes, 0, bytes.Length);
            }
        };
    }
}

namespace Nancy.Responses
{
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = s =>
            {
                using (var stream = source()) stream.CopyTo(s);
            };
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    public static class Negotiator
    {
        /// <summary>
        /// The Accept header is ignored and every model that is not a Response becomes JSON, unlike
        /// Nancy, which negotiates the format from the request.
        /// </summary>
        public static Response ToResponse(object model, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (model is Response response) return response;
            if (model == null) return new Response();
            return new Response
            {
                ContentType = "application/json; charset=utf-8",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s, new UTF8Encoding(false), 4096, true)) serializer.Serialize(writer, model);
                }
            };
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        public static string AsString(this Stream stream)
        {
            stream.Position = 0;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                var rv = reader.ReadToEnd();
                stream.Position = 0;
                return rv;
            }
        }
    }

    public static class CollectionExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var x in source)
                if (seen.Add(keySelector(x))) yield return x;
        }
    }
}
