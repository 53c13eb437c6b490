// Stand-in for Nancy.Hosting.Self, the self host of the Nancy 1.x web framework: serves the NancyModule
// classes of the loaded assemblies through .NET's HttpListener, one request at a time, with a new module
// for each request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly List<Type> modules;

        public NancyHost(params Uri[] baseUris)
        {
            foreach (Uri uri in baseUris)
            {
                listener.Prefixes.Add(uri.ToString());
            }
            basePath = baseUris[0].AbsolutePath;
            string nancy = typeof(NancyModule).Assembly.FullName;
            modules = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.FullName == nancy || a.GetReferencedAssemblies().Any(r => r.FullName == nancy))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract)
                .ToList();
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // This stub serves requests one after another on a single thread, whereas
                        // Nancy's self host handles them asynchronously and can run several at
                        // once.
                        Serve(listener.GetContext());
                    }
                    catch (Exception)
                    {
                        // the listener stopped, or the client went away
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext http)
        {
            Response response;
            try
            {
                response = Answer(http.Request);
            }
            catch (Exception ex)
            {
                // Any exception becomes a 500 whose body is the bare message as plain text, unlike
                // Nancy, which answers with its own HTML error page.
                response = TextResponse(HttpStatusCode.InternalServerError, "text/plain", ex.Message);
            }
            byte[] contents = Encoding.UTF8.GetBytes(response.Contents);
            http.Response.StatusCode = (int)response.StatusCode;
            http.Response.ContentType = response.ContentType;
            http.Response.OutputStream.Write(contents, 0, contents.Length);
            http.Response.Close();
        }

        private Response Answer(HttpListenerRequest request)
        {
            string[] segments = request.Url.AbsolutePath.Substring(basePath.Length)
                .Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            // The first matching route in module discovery order wins here, whereas Nancy scores
            // every candidate route and takes the best.
            foreach (Type type in modules)
            {
                NancyModule module = (NancyModule)Activator.CreateInstance(type);
                foreach (Route route in module.Routes)
                {
                    Dictionary<string, string> captures = route.Match(request.HttpMethod, segments);
                    if (captures == null)
                    {
                        continue;
                    }
                    NancyContext context = new NancyContext();
                    context.Request = new Request()
                    {
                        Method = request.HttpMethod,
                        Url = request.Url,
                        Query = new DynamicDictionary(request.QueryString.AllKeys.ToDictionary(key => key, key => request.QueryString[key])),
                        Body = request.InputStream
                    };
                    Response before = module.Before == null ? null : module.Before(context);
                    if (before != null)
                    {
                        return before;
                    }
                    object result = route.Action(new DynamicDictionary(captures));
                    return result as Response ?? TextResponse(HttpStatusCode.OK, "text/html", Convert.ToString(result));
                }
            }
            return TextResponse(HttpStatusCode.NotFound, "text/plain", "Not found");
        }

        private static Response TextResponse(HttpStatusCode statusCode, string mediaType, string contents)
        {
            return new Response() { StatusCode = statusCode, ContentType = mediaType + "; charset=utf-8", Contents = contents };
        }
    }
}
