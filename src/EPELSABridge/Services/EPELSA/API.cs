/*
 * Exposes a scale device over HTTP as a Nancy module under the "EPELSA" base path. A Before hook
 * wraps each incoming request in a LANTAVIARequest, stores it in the shared _request field and
 * logs the verb and path. Route handlers then read that field, so they rely on the hook having run
 * first for the same request. Most routes take the ip and port values, fetch the matching
 * EPELSASingleton instance and return its result as JSON with status 200. Parse failures in the
 * hook become an ok=false result instead of reaching a route.
 */
using Nancy;
using System;

namespace EPELSABridge.Services.EPELSA
{
    public class API : NancyModule
    {
        private LANTAVIARequest _request;

      
        /// <summary>
        /// Reads "ip" through GetValue with "" as the default, so a missing value and an empty one
        /// both throw. Routes build the getInstance arguments left to right, so a request that
        /// lacks both values reports only this ip error. The route handlers do not catch it and
        /// turn it into a Resultado.
        /// </summary>
        private string getIpFromRequest()
        {
            string ip  = _request.getNancyRequest().GetValue<string>("ip", "");
            if( ip.Equals(""))
            {
                throw new Exception("El atributo ip es obligatorio en todas las llamadas de la API");
            }
            return ip;
        }

        /// <summary>
        /// Same rule as the ip lookup, for the "port" key. The value is returned as text with no
        /// numeric check.
        /// </summary>
        private string getPuertoFromRequest()
        {
            string puerto = _request.getNancyRequest().GetValue<string>("port", "");
            if (puerto.Equals(""))
            {
                throw new Exception("El atributo puerto es obligatorio en todas las llamadas de la API");
            }
            return puerto;
        }

        public API() : base("EPELSA")
        {
            // Runs before every route in this module and assigns _request. The field is per module
            // instance, and the routes read it without passing it in.
            Before += (ctx) =>
            {
                try
                {
                    _request = new LANTAVIARequest(ctx.Request);
                    string method = ctx.Request.Url.ToString();
                    if (method.IndexOf("?") != -1)
                    {
                        method = method.Substring(0, method.IndexOf("?"));
                    }
                    LANTAVIASingleton.Instance.Log(ctx.Request.Method + " " + method);
                }
                catch(Exception ex)
                {
                    // A body that is neither a JSON object nor a JSON array makes the
                    // LANTAVIARequest constructor throw. The caller still gets HTTP 200, with
                    // ok=false and the exception text.
                    EPELSASingleton.Resultado resultado = new EPELSASingleton.Resultado();
                    resultado.ok = false;
                    resultado.error_message = ex.Message;
                    return Response.AsJson(resultado, HttpStatusCode.OK);
                }
                // Nancy goes on to the route only when a Before hook returns null; a non-null
                // response here would replace the route's output.
                return ctx.Response;
            };

            Get["/"] = x =>
            {
                return Response.AsJson(_request, HttpStatusCode.OK);
            };

            Get["/test"] = x =>
            {
                // Returns the device's test text as the raw response body, not wrapped in JSON
                // like the other routes.
                string test = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).TestBalanza();
                return test;
            };

            Get["/status"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).getStatus();
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Get["/init"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).inicializaConexion();
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Get["/stop"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).stopBalanza();
                return Response.AsJson(result, HttpStatusCode.OK);
            };
            Get["/articulo/all"] = x =>
            {
                EPELSASingleton.ElementosResultado result = null;
                return Response.AsJson(result, HttpStatusCode.OK);
            };


            Get["/articulo/{id}"] = parameters =>
            {
                // The {id} segment comes through the dynamic parameters object and is passed to
                // getArticulo without conversion here.
                EPELSASingleton.ElementosResultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).getArticulo(parameters.id);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Post["/SendKey"] = x =>
            {
                // The POST routes hand over the whole wrapper, whose body the Before hook has
                // already parsed into getData or getArrayData.
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).sendKey(_request);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Post["/articulo"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).sendItem(_request);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Post["/articulos"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).sendItems(_request);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Post["/DeleteArticulo"] = x =>
            {
                EPELSASingleton.Resultado result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).deleteArticulo(_request);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

            Get["/get-pending-tickets/{tipo_ticket?}"] = parameters =>
            {
                EPELSASingleton.ElementosResultado result = null;
                //Devulve los tickets de venta de tipo epel
                string tipoTicketParam = parameters.tipo_ticket;
                int tipoTicket;
                // With no segment the ticket type defaults to 2. Example: "/get-pending-tickets"
                // gives 2, while "/get-pending-tickets/5" sends "5" through AccesoDatos.ToInt with
                // 0 as its second argument.
                if(tipoTicketParam == null)
                {
                    tipoTicket = 2;
                }
                else
                {
                    tipoTicket = AccesoDatos.ToInt(tipoTicketParam, 0);
                }
                result = EPELSASingleton.getInstance(getIpFromRequest(), getPuertoFromRequest()).getTicketsPendientes(tipoTicket);
                return Response.AsJson(result, HttpStatusCode.OK);
            };

        }
    }
}
