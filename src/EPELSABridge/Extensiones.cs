/*
 * Helpers for Nancy requests and text: read a query value converted to the requested type or a
 * default, read the whole body as UTF-8, and re-encode a string through UTF-8.
 */
using Nancy;
using System;
using System.IO;
using System.Text;

namespace EPELSABridge
{
    public static class Extensiones
    {
        public static string ToUtf8(this string texto)
        {
            return Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(texto));
        }

        public static T GetValue<T>(this Request request, string nombre, T valorDefecto)
        {
            string valor = request.Query[nombre];
            // A present but unconvertible value, such as "abc" for int, makes Convert.ChangeType
            // throw instead of giving the default.
            return valor == null ? valorDefecto : (T)Convert.ChangeType(valor, typeof(T));
        }

        public static string getData(this Request request)
        {
            return new StreamReader(request.Body, Encoding.UTF8).ReadToEnd();
        }
    }
}
