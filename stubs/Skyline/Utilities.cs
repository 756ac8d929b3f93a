// Stand-in for the maker's utility library: glob patterns, JSON reading, error codes, and the HTTP
// router and responses of its web services, written from the tag historian's callers.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class RegexUtility
    {
        /// <summary>
        /// The anchored regular expression of a glob: '*' is any run of characters, '?' one
        /// character, everything else itself.
        /// </summary>
        public static string GetGlobRegex(string glob)
        {
            return "^" + Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }

    public static class StringExtensions
    {
        public static T DeserializeObject<T>(this string json)
        {
            return Http.HttpUtility.DeserializeObject<T>(json);
        }
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode MalformedJsonRequestBody = ErrorCode.Register(
            "WebServices", nameof(MalformedJsonRequestBody), "The request body is not valid JSON for this request.");
    }

    public static class TagErrorCodes
    {
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register(
            "Tag", nameof(InvalidConfiguration), "Invalid tag service configuration.");
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public enum HttpMethod
    {
        Get,
        Post,
        Patch,
        Delete,
    }

    public enum ResponseFormat
    {
        Json,
        Csv,
    }

    public class Operation
    {
        public bool Available { get; set; }

        public int Version { get; set; }
    }

    /// <summary>
    /// The operations of one version of an API.
    /// </summary>
    public abstract class OperationMap
    {
        public abstract Dictionary<string, Operation> Operations { get; set; }
    }

    /// <summary>
    /// What the root of an API answers: the service's version and the operations of each API
    /// version.
    /// </summary>
    public class RootEndpointResponse
    {
        public string Version { get; set; }

        public Dictionary<string, object> VersionDictionary { get; set; }
    }

    public class UriTemplateMatch
    {
        public Dictionary<string, string> BoundVariables { get; } = new Dictionary<string, string>();
    }

    public class RouteMatch
    {
        public UriTemplateMatch UriTemplateMatch { get; } = new UriTemplateMatch();

        /// <summary>
        /// The API version the path names with "v{version}", or 0.
        /// </summary>
        public int Version { get; set; }
    }

    /// <summary>
    /// Matches requests against route templates: literal segments, "{name}" segments bound
    /// URL-decoded, and "v{version}" segments that give the API version.
    /// </summary>
    public class HttpRouter
    {
        private readonly ITraceLogger _traceLogger;
        private readonly int _version;
        private readonly List<Tuple<HttpMethod, string[], Func<HttpRequest, RouteMatch, HttpResponse>>> _routes = new List<Tuple<HttpMethod, string[], Func<HttpRequest, RouteMatch, HttpResponse>>>();

        public HttpRouter(ITraceLogger traceLogger, int version)
        {
            _traceLogger = traceLogger;
            _version = version;
        }

        public void AddRoute(HttpMethod method, string template, Func<HttpRequest, RouteMatch, HttpResponse> handler)
        {
            _routes.Add(Tuple.Create(method, template.Split('/'), handler));
        }

        /// <summary>
        /// Runs the handler of the first route matching the request's method and path; 404 where
        /// none does.
        /// </summary>
        public HttpResponse ExecuteRoute(HttpRequest request)
        {
            var segments = (request.Path ?? "").Split('?')[0].Trim('/').Split('/');
            foreach (var route in _routes)
            {
                if (!string.Equals(route.Item1.ToString(), request.Method, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var match = Match(route.Item2, segments);
                if (match != null)
                {
                    return route.Item3(request, match);
                }
            }
            _traceLogger.Error("No route for {0} {1} (API version {2}).", request.Method, request.Path, _version);
            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
        }

        private static RouteMatch Match(string[] template, string[] segments)
        {
            if (template.Length != segments.Length)
            {
                return null;
            }
            var match = new RouteMatch();
            for (var i = 0; i < template.Length; ++i)
            {
                var part = template[i];
                var segment = Uri.UnescapeDataString(segments[i]);
                if (part == "v{version}")
                {
                    if (!Regex.IsMatch(segment, @"^v\d+$"))
                    {
                        return null;
                    }
                    match.Version = int.Parse(segment.Substring(1));
                }
                else if (part.StartsWith("{") && part.EndsWith("}"))
                {
                    match.UriTemplateMatch.BoundVariables[part.Trim('{', '}')] = segment;
                }
                else if (part != segment)
                {
                    return null;
                }
            }
            return match;
        }
    }

    public static class HttpUtility
    {
        /// <summary>
        /// Reads JSON; malformed JSON throws a <see cref="JsonException"/>.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, JsonUtility.Settings);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request)
        {
            return CreateHttpResponse(request, HttpStatusCode.OK);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, HttpStatusCode statusCode)
        {
            return new HttpResponse(request) { StatusCode = (int)statusCode };
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, object body)
        {
            return CreateHttpResponse(request, body, HttpStatusCode.OK);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error, HttpStatusCode statusCode)
        {
            return CreateHttpResponse(request, new { Error = error }, statusCode);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, object body, HttpStatusCode statusCode)
        {
            var response = CreateHttpResponse(request, statusCode);
            response.HttpContentType = "application/json";
            response.Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonUtility.Settings));
            return response;
        }

        /// <summary>
        /// The privileges the gateway found for the caller.
        /// </summary>
        public static ICollection<string> GetRequestPrivileges(HttpRequest request)
        {
            return request.Privileges ?? new List<string>();
        }
    }
}
