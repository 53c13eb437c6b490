// Stand-in for the Nancy 1.x web framework, which no package registry here serves: only the members
// that API.cs, LANTAVIARequest.cs and Program call. NancyHost (Hosting/Self/NancyHost.cs) serves the
// modules over HTTP; answers are written as JSON with Newtonsoft.Json.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        NotFound = 404,
        InternalServerError = 500
    }

    public class Request
    {
        public string Method { get; set; }
        /// <summary>
        /// A System.Uri in this stub, whereas Nancy's Request.Url is its own Nancy.Url type.
        /// </summary>
        public Uri Url { get; set; }
        public dynamic Query { get; set; }
        public Stream Body { get; set; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// A string in this stub, whereas Nancy's Response.Contents is an Action&lt;Stream&gt; that
        /// writes the body.
        /// </summary>
        public string Contents { get; set; }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
    }

    // Values by name, as query["name"] or parameters.name; null when absent.
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> valores;

        public DynamicDictionary(Dictionary<string, string> valores)
        {
            this.valores = new Dictionary<string, string>(valores, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing name gives null in this stub, unlike Nancy, whose DynamicDictionary gives a
        /// DynamicDictionaryValue whose HasValue is false.
        /// </summary>
        public string this[string nombre]
        {
            get
            {
                string valor;
                return valores.TryGetValue(nombre, out valor) ? valor : null;
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    public class ResponseFormatter
    {
        public Response AsJson(object model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new Response()
            {
                StatusCode = statusCode,
                ContentType = "application/json; charset=utf-8",
                Contents = JsonConvert.SerializeObject(model)
            };
        }
    }

    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        protected NancyModule(string modulePath)
        {
            Get = new RouteBuilder("GET", "/" + modulePath, Routes);
            Post = new RouteBuilder("POST", "/" + modulePath, Routes);
        }

        /// <summary>
        /// Only GET and POST routes exist in this stub, and Before is one delegate rather than
        /// Nancy's BeforePipeline.
        /// </summary>
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public Func<NancyContext, Response> Before { get; set; }
        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public class RouteBuilder
        {
            private readonly string method;
            private readonly string modulePath;
            private readonly List<Route> routes;

            public RouteBuilder(string method, string modulePath, List<Route> routes)
            {
                this.method = method;
                this.modulePath = modulePath;
                this.routes = routes;
            }

            public Func<dynamic, dynamic> this[string path]
            {
                set { routes.Add(new Route(method, modulePath + path, value)); }
            }
        }
    }

    // A route such as /EPELSA/articulo/{id} or /EPELSA/get-pending-tickets/{tipo_ticket?}.
    public class Route
    {
        private readonly string method;
        private readonly string[] segments;
        public readonly Func<dynamic, dynamic> Action;

        public Route(string method, string path, Func<dynamic, dynamic> action)
        {
            this.method = method;
            segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Action = action;
        }

        // The captured values when the request's method and path segments match, else null.
        public Dictionary<string, string> Match(string requestMethod, string[] requestSegments)
        {
            Dictionary<string, string> captures = new Dictionary<string, string>();
            if (requestMethod != method || requestSegments.Length > segments.Length)
            {
                return null;
            }
            for (int i = 0; i < segments.Length; i++)
            {
                bool capture = segments[i].StartsWith("{");
                if (i >= requestSegments.Length)
                {
                    if (!segments[i].EndsWith("?}"))
                    {
                        return null;
                    }
                }
                else if (capture)
                {
                    captures[segments[i].Trim('{', '?', '}')] = requestSegments[i];
                }
                else if (!segments[i].Equals(requestSegments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return captures;
        }
    }
}
