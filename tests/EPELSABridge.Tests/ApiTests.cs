using EPELSABridge.Services.EPELSA;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace EPELSABridge.Tests
{
    // The service as Program starts it: NancyHost finds the API module, which drives EPELSASingleton and the
    // scale's stand-in. Each test talks to its own scale (its own port). One class, so that no two tests run
    // at once (Program.Fake and the console are shared).
    public class ApiTests
    {
        /// <summary>
        /// Must stay above url: static initializers run in textual order, and StartService passes
        /// this writer to TextWriter.Synchronized, which would otherwise receive null and throw.
        /// </summary>
        private static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Runs once, when the class is first touched, so the host is up before any test makes its
        /// first call.
        /// </summary>
        private static readonly string url = StartService();
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// A 1600-character desc_adicionales goes into every item body; Routes_AnswerTheirErrors
        /// expects the same item with "corta" to be refused, so the other item tests rely on this
        /// length.
        /// </summary>
        private static readonly string descriptions = new string('x', 1600);

        private static string StartService()
        {
            Console.SetOut(TextWriter.Synchronized(log));
            // Binding port 0 makes the OS choose a free port; the listener is stopped at once so
            // NancyHost can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Ends in a slash, which HttpListener prefixes need and which Call relies on when
            // appending a route.
            string address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            // Never stopped or disposed, so it serves until the test process exits.
            new NancyHost(new Uri(address)).Start();
            return address;
        }

        private static HttpResponseMessage Call(string route, string body = null)
        {
            // No body means GET, otherwise POST with the body as UTF-8 text; .Result blocks until
            // the answer arrives.
            return (body == null ? client.GetAsync(url + route) : client.PostAsync(url + route, new StringContent(body, Encoding.UTF8))).Result;
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Text(string route, string body = null)
        {
            return Body(Call(route, body));
        }

        private static JObject Json(string route, string body = null)
        {
            return JObject.Parse(Text(route, body));
        }

        private static string Scale(int port)
        {
            return "?ip=127.0.0.1&port=" + port;
        }

        private static string Item(int code, string lote = "")
        {
            // Every value is sent as a JSON string, and tests build variants with Replace; that
            // works because "199" occurs only as Price and "3" only as idTrazabilidad.
            return "{\"Code\":\"" + code + "\",\"Text\":\"Manzana golden\",\"Price\":\"199\",\"EAN13\":\"841234567890\",\"lote\":\"" + lote
                + "\",\"idTrazabilidad\":\"3\",\"desc_adicionales\":\"" + descriptions + "\"}";
        }

        [Fact]
        public void Root_AnswersTheParsedRequestAsJson()
        {
            // With no ip, port, query or body, the root route is expected to answer an empty JSON
            // object.
            HttpResponseMessage response = Call("EPELSA/");
            Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType.ToString());
            Assert.Equal("{}", Body(response));
        }

        [Fact]
        public void Test_ResetsAndReopensTheLink()
        {
            // The second call on the same port must also succeed, unlike init below, so the test
            // route is expected to reset the link before configuring it.
            Assert.Equal("Resultado: OK, configuración; aceptada", Text("EPELSA/test" + Scale(5002)));
            Assert.Equal("Resultado: OK, configuración; aceptada", Text("EPELSA/test" + Scale(5002)));
        }

        [Fact]
        public void Init_OpensTheLinkOnce()
        {
            JObject init = Json("EPELSA/init" + Scale(5003));
            Assert.True((bool)init["ok"]);
            Assert.Equal("OK, configuración; aceptada", (string)init["error_message"]);
            Assert.Equal("Ya estaba configurado, primero hay que resetear el OCX", (string)Json("EPELSA/init" + Scale(5003))["error_message"]);
        }

        [Fact]
        public void Status_TellsWhetherTheLinkIsConfigured()
        {
            JObject before = Json("EPELSA/status" + Scale(5004));
            Assert.False((bool)before["ok"]);
            Assert.Equal("No configurado", (string)before["error_message"]);
            Json("EPELSA/init" + Scale(5004));
            JObject after = Json("EPELSA/status" + Scale(5004));
            Assert.True((bool)after["ok"]);
            Assert.Equal("OK, configurado TCP/IP", (string)after["error_message"]);
        }

        [Fact]
        public void Stop_ClosesTheLink()
        {
            Json("EPELSA/init" + Scale(5005));
            Assert.Equal("Conexión con la balanza detenida correctamente", (string)Json("EPELSA/stop" + Scale(5005))["error_message"]);
            Assert.Equal("No configurado", (string)Json("EPELSA/status" + Scale(5005))["error_message"]);
            // A second stop on a closed link is expected to report that the scale was never
            // configured.
            Assert.Equal("La balanza no había sido todavía configurada", (string)Json("EPELSA/stop" + Scale(5005))["error_message"]);
        }

        [Fact]
        public void Articulo_ReadsTheItemBackFromTheScale()
        {
            Assert.True((bool)Json("EPELSA/articulo" + Scale(5006), Item(101))["ok"]);
            JObject read = Json("EPELSA/articulo/101" + Scale(5006));
            // returnValue holds the item as a JSON string, so it is parsed a second time.
            JObject item = JObject.Parse((string)read["returnValue"]);
            Assert.Equal(101, (int)item["Code"]);
            Assert.Equal("Manzana golden           ", (string)item["Text"]);
            Assert.Equal(199, (int)item["Price"]);
            Assert.Equal("841234567890", (string)item["EAN13"]);
            JObject missing = Json("EPELSA/articulo/999" + Scale(5006));
            Assert.False((bool)missing["ok"]);
            Assert.Equal("4", (string)missing["response"]);
        }

        [Fact]
        public void SendArticulo_SendsTheItemWithItsLotAndSavesBoth()
        {
            // Cleared first so that Assert.Single below sees only the file this run saves, matched
            // here as *_102.json.
            string folder = Path.Combine(AppContext.BaseDirectory, "exporta", "enviado", "127.0.0.1_5007");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            JObject sent = Json("EPELSA/articulo" + Scale(5007), Item(102, "L-7"));
            Assert.True((bool)sent["ok"]);
            Assert.Contains("\"Traza\":3", (string)sent["returnValue"]);
            Assert.Contains("\"Id\":\"L-7\"", (string)sent["returnValue"]);
            string[] saved = Directory.GetFiles(folder, "*_102.json");
            JObject file = JObject.Parse(File.ReadAllText(Assert.Single(saved)));
            Assert.Equal(102, (int)file["Item"]["Code"]);
            Assert.Equal("L-7", (string)file["Trazabilidad"]["Id"]);

            JObject noPrice = Json("EPELSA/articulo" + Scale(5007), Item(107).Replace("\"199\"", "\"0\""));
            Assert.False((bool)noPrice["ok"]);
            Assert.Equal("El precio no puede ser cero", (string)noPrice["error_message"]);
            JObject noLot = Json("EPELSA/articulo" + Scale(5007), Item(108, "L-0").Replace("\"3\"", "\"0\""));
            Assert.False((bool)noLot["ok"]);
            Assert.Equal("Error enviando el lote L-0: Se han intentado enviar datos fuera de rango", (string)noLot["error_message"]);
            Assert.False((bool)Json("EPELSA/articulo/108" + Scale(5007))["ok"]);
        }

        [Fact]
        public void SendArticulos_SendsEachItemAndASharedLotOnce()
        {
            // Both items carry lot L-8, which must be sent only once in the request.
            JObject sent = Json("EPELSA/articulos" + Scale(5008), "[" + Item(103, "L-8") + "," + Item(104, "L-8") + "]");
            Assert.True((bool)sent["ok"]);
            Assert.Contains("no se envía el lote L-8 porque ya se ha enviado en esta peticion", log.ToString());
            // Splitting on the log line and subtracting one counts its occurrences; the log is
            // shared by all tests, but only this test uses L-8.
            Assert.Equal(1, log.ToString().Split("EPELSA: sendLote (L-8, 3)").Length - 1);
            Assert.Equal(104, (int)JObject.Parse((string)Json("EPELSA/articulo/104" + Scale(5008))["returnValue"])["Code"]);

            // One bad item does not stop the batch: 109 is reported with a trailing <br/>, and 110
            // is still stored.
            JObject rejected = Json("EPELSA/articulos" + Scale(5008), "[" + Item(109).Replace("\"199\"", "\"0\"") + "," + Item(110) + "]");
            Assert.False((bool)rejected["ok"]);
            Assert.Equal("109: El precio no puede ser cero<br/>", (string)rejected["error_message"]);
            Assert.True((bool)Json("EPELSA/articulo/110" + Scale(5008))["ok"]);
        }

        [Fact]
        public void DeleteArticulo_ForgetsTheItem()
        {
            Json("EPELSA/articulo" + Scale(5009), Item(105));
            // The item is named by plu, here the Code 105 sent just above.
            JObject deleted = Json("EPELSA/DeleteArticulo" + Scale(5009), "{\"plu\":\"105\"}");
            Assert.True((bool)deleted["ok"]);
            Assert.Equal("OK", (string)deleted["error_message"]);
            JObject again = Json("EPELSA/DeleteArticulo" + Scale(5009), "{\"plu\":\"105\"}");
            Assert.False((bool)again["ok"]);
            Assert.Equal("No se ha encontrado el dato.", (string)again["error_message"]);
        }

        [Fact]
        public void SendKey_SendsTheKey()
        {
            JObject sent = Json("EPELSA/SendKey" + Scale(5010), "{\"plu\":\"105\",\"key\":\"4\",\"balanza\":\"1\"}");
            Assert.True((bool)sent["ok"]);
            Assert.Equal("OK", (string)sent["error_message"]);
        }

        [Fact]
        public void GetPendingTickets_CollectsEachPendingTicketOnce()
        {
            string tickets = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tickets.txt");
            Environment.SetEnvironmentVariable("EPEL_TICKETS", tickets);
            // NTicket, Section, Machine, Vendor, Client, date, Hour, nLines, Cancelled, positive, amount, P1, P2, Task, lote,
            // then one line: Number, positive, Cancelled, Item_Code, Item_Price, Weighted, Item_Pes, amount, BovineCard, Discount
            string ticket = "00123" + "01" + "02" + "1207" + "00011" + "311225" + "103000" + "0001" + "0" + "1" + "000000324"
                + "000000000" + "000000000" + "0" + "LOTE-1".PadRight(20) + " "
                + "0001" + "1" + "0" + "000101" + "0000259" + "1" + "000001250" + "000000324" + "00000" + "00000";
            // A ticket's type is the line's second character, so the first line is type 3 and the
            // second is type 2.
            File.WriteAllLines(tickets, new[] { "T3" + ticket, "T2" + ticket });

            // With no type in the path, the type-2 ticket is expected, even though the type-3 line
            // comes first in the file.
            JObject result = Json("EPELSA/get-pending-tickets" + Scale(5011));
            Assert.True((bool)result["ok"]);
            JObject parsed = JObject.Parse((string)result["response"]);
            Assert.Equal(2, (int)parsed["type"]);
            // Fixed-width fields are parsed as numbers, so "00123" becomes 123, while date is kept
            // as text.
            Assert.Equal(123, (int)parsed["NTicket"]);
            Assert.Equal(1207, (int)parsed["Vendor"]);
            Assert.Equal("311225", (string)parsed["date"]);
            Assert.Equal(101, (int)parsed["Lines"][0]["Item_Code"]);
            Assert.Equal(259, (int)parsed["Lines"][0]["Item_Price"]);
            Assert.Equal(1250, (int)parsed["Lines"][0]["Item_Pes"]);
            // Only the top level of exporta is searched, so the ticket's file is expected there,
            // named after NTicket.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "exporta"), "*_123.json"));

            Assert.Equal(3, (int)JObject.Parse((string)Json("EPELSA/get-pending-tickets/3" + Scale(5011))["response"])["type"]);
            // Both tickets were taken off the file by the two calls above, so none is left.
            JObject none = Json("EPELSA/get-pending-tickets" + Scale(5011));
            Assert.False((bool)none["ok"]);
            Assert.Equal("No hay ningún ticket pendiente", (string)none["error_message"]);

            EPELSASingleton scale = EPELSASingleton.getInstance("127.0.0.1", "5011");
            // The file is refilled with one type-2 ticket, so the first direct call gets it and
            // the second finds nothing (code 4).
            File.WriteAllLines(tickets, new[] { "T2" + ticket });
            Assert.Equal(123, (int)JObject.Parse(scale.getTicketsPendientesALTTicket().response)["NTicket"]);
            Assert.Equal("No se ha encontrado el dato.", scale.getTicketsPendientesALTTicket().error_message);
            // Epel_CabTick is an embedded interop type, which only the service's own assembly can name
            dynamic service = scale;
            // convertTicketStrToCabTick takes the whole line, type prefix included, and the lines
            // entry is a JSON string whose values stay text, "101" here.
            JArray lines = JArray.Parse((string)service.getTicketAsDictionary(service.convertTicketStrToCabTick("T2" + ticket))["lines"]);
            Assert.Equal("101", (string)lines[0]["Item_Code"]);
        }

        [Fact]
        public void Requests_AreLoggedAndNeedJsonBodiesIpAndPort()
        {
            HttpResponseMessage noIp = Call("EPELSA/status?port=5012");
            // A missing ip is expected to give a 500 whose body is the bare message.
            Assert.Equal(HttpStatusCode.InternalServerError, noIp.StatusCode);
            Assert.Equal("El atributo ip es obligatorio en todas las llamadas de la API", Body(noIp));
            Assert.Equal("El atributo puerto es obligatorio en todas las llamadas de la API", Text("EPELSA/status?ip=127.0.0.1"));
            // Both calls above failed a check and still got logged, as method and URL without the
            // query string on a line of their own.
            Assert.Contains("GET " + url + "EPELSA/status" + Environment.NewLine, log.ToString());

            JObject notJson = Json("EPELSA/articulo" + Scale(5012), "Code=1");
            Assert.False((bool)notJson["ok"]);
            // "Code=1" is not JSON, and the message is the JSON parser's own, which starts with
            // "Unexpected character".
            Assert.StartsWith("Unexpected character", (string)notJson["error_message"]);
        }

        [Fact]
        public void Routes_AnswerTheirErrors()
        {
            const string refused = "Error en la conexión con la balanza. Error nº 3: parámetros TCP/IP incorrectos";
            Assert.Equal(refused, Text("EPELSA/test?ip=127.0.0.1&port=abc"));
            // The test route is checked only for its text, while init must also fail with a 500.
            HttpResponseMessage init = Call("EPELSA/init?ip=127.0.0.1&port=abc");
            Assert.Equal(HttpStatusCode.InternalServerError, init.StatusCode);
            Assert.Equal(refused, Body(init));

            // A single object where an array is expected is reported as an empty array.
            JObject notArray = Json("EPELSA/articulos" + Scale(5013), Item(106));
            Assert.False((bool)notArray["ok"]);
            Assert.Equal("El array de datos del envío de artículos está vacío", (string)notArray["error_message"]);
            Assert.False((bool)Json("EPELSA/articulo" + Scale(5013), Item(106).Replace(descriptions, "corta"))["ok"]);
        }

        [Fact]
        public void DescripcionCodigoRespuesta_DescribesResultsAndErrors()
        {
            // Built directly, without getInstance, because only code descriptions are checked.
            EPELSASingleton scale = new EPELSASingleton("127.0.0.1", "5014");
            Assert.Equal("No se ha encontrado el dato.", scale.getDescripcionCodigoRespuesta(4));
            Assert.StartsWith("Timeout intentando comunicar", scale.getDescripcionCodigoRespuesta(1000));
            // An unknown code gives a fixed prefix followed by the number.
            Assert.Equal("RESPUESTA DESCONOCIDA: 99", scale.getDescripcionCodigoRespuesta(99));
        }

        [Fact]
        public void Fake_OpensNoLink()
        {
            // Fake is a shared static, so finally resets it even when an assertion fails.
            Program.Fake = true;
            try
            {
                JObject init = Json("EPELSA/init" + Scale(5015));
                Assert.True((bool)init["ok"]);
                // In fake mode init succeeds with an empty message and status stays unconfigured,
                // so no link was opened.
                Assert.Equal("", (string)init["error_message"]);
                Assert.Equal("No configurado", (string)Json("EPELSA/status" + Scale(5015))["error_message"]);
            }
            finally
            {
                Program.Fake = false;
            }
        }
    }
}
