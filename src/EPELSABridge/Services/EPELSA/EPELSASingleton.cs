/*
 * Exposes operations on devices reached through the EpelDLL `Epel` link, with one instance per
 * ip:port pair. Instances are cached in a static hashtable, and each owns its own `Epel` object
 * and a `balanza_configurada` flag that records whether `Configure` succeeded. Most operations
 * follow the same sequence: reset with `stopBalanza`, reconfigure with `inicializaConexion`, make
 * one library call, then turn the numeric result into text with `getDescripcionCodigoRespuesta` or
 * `getDescripcionCodigoError`. Results come back as `Resultado` or `ElementosResultado`. Item
 * sends also write a JSON copy under `exporta/enviado`, and ticket queries parse fixed-width
 * replies and write JSON under `exporta`.
 */
using EpelDLL;
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace EPELSABridge.Services.EPELSA
{
    /// <summary>
    /// Callers normally obtain instances through `getInstance`, so that each endpoint shares one
    /// `Epel` link and one configuration flag. The constructor is public, so a directly built
    /// instance is not entered in the cache.
    /// </summary>
    public class EPELSASingleton
    {
        /// <summary>
        /// Maps "ip:port" strings to `EPELSASingleton` instances. It is created lazily by
        /// `getInstance` or `getInstances`, and entries are added but never removed by the shown
        /// code.
        /// </summary>
        private static Hashtable _instances = null;
        /// <summary>
        /// Replaced on every `checkEnlace` call, so it holds the header of the most recent caller
        /// of this instance.
        /// </summary>
        Header request_header = null;
        /// <summary>
        /// True only after `Configure` returned 0 or 1. `stopBalanza` and the start of
        /// `inicializaConexion` clear it, and most operations reconfigure when it is false.
        /// </summary>
        bool balanza_configurada = false;
        /// <summary>
        /// Only appended, in parentheses, to the message `checkEnlace` builds when the link is not
        /// configured.
        /// </summary>
        string error_enlace_balanza = "";
        string ip = "";
        string port = "";
        /// <summary>
        /// A single `Epel` per endpoint, so every operation on the same instance works through, and
        /// resets, the same link.
        /// </summary>
        private Epel enlace = null;
        /// <summary>
        /// Only stores the endpoint and creates the `Epel` object. No connection is attempted until
        /// `inicializaConexion` runs.
        /// </summary>
        public EPELSASingleton(string ip, string port)
        {
            this.ip = ip;
            this.port = port;
            enlace = new Epel();
        }

        /// <summary>
        /// The `Header` constructor throws if "key" or "company" is missing, so that check comes
        /// before any link work. If the link is already configured, nothing else happens. Otherwise
        /// the link is reset and reconfigured. If `inicializaConexion` itself throws, that
        /// exception propagates unchanged.
        /// </summary>
        public void checkEnlace(Hashtable header)
        {
            // Comprobar credenciales
            request_header = new Header(header);
            request_header.checkCredentials();

            // Comprobar balanza
            try
            {
                // The exception thrown here is caught by the catch just below, so it exists only
                // to route the unconfigured case into the reinitialisation path. Its message
                // survives only if that path also fails.
                if (!balanza_configurada)
                {
                    throw new Exception("El enlace con la balanza se ha inicializado erróneamente (" + error_enlace_balanza + ")");
                }
            }
            catch (Exception ex)
            {
                // Resetting first matters because `Configure` reports code 1 when the link is
                // still configured from before.
                stopBalanza();
                Resultado result = inicializaConexion();
                if (!result.ok)
                {
                    throw new Exception(result.error_message + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A missing key yields `valorDefecto`, or an exception when `obligatorio` is true. A
        /// present key is cast directly to `T`, so with a string default (`T` = string) a stored
        /// integer throws `InvalidCastException`. A stored null is returned as null for reference
        /// types.
        /// </summary>
        private T getValue<T>(Hashtable data, string clave, T valorDefecto = default(T), bool obligatorio = false)
        {
            if (!data.ContainsKey(clave))
            {
                if (obligatorio)
                {
                    throw new Exception("El parámetro " + clave + " es obligatorio y no se ha indicado");
                }
                return valorDefecto;
            }
            return (T)data[clave];
        }

        /// <summary>
        /// `Synchronized` on a static method locks on the type. Concurrent first calls for the same
        /// endpoint therefore create one instance rather than racing on `Hashtable.Add`.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static EPELSASingleton getInstance(string ip, string port)
        {
            if (_instances == null)
            {
                _instances = new Hashtable();
            }

            // The key is plain concatenation, for example ip "A" and port "B" give "A:B". Ports
            // written differently, such as "B" and " B", produce separate instances.
            string key = ip + ":" + port;
            if (!_instances.ContainsKey(key))
            {
                _instances.Add(key, new EPELSASingleton(ip, port));
            }

            return (EPELSASingleton)_instances[key];
        }

        /// <summary>
        /// Returns the live cache table, not a copy, so changes made by the caller affect later
        /// `getInstance` lookups.
        /// </summary>
        public static Hashtable getInstances()
        {
            if (_instances == null)
            {
                _instances = new Hashtable();
            }

            return _instances;
        }


        /// <summary>
        /// In `Program.Fake` mode it returns `ok` = true without touching the link or the flag.
        /// Otherwise it clears the flag, calls `Configure`, and maps the code to text. Codes 0 and
        /// 1 return `ok` = true with that text in `error_message`. Every other code throws, so a
        /// returned `Resultado` always has `ok` = true.
        /// </summary>
        public Resultado inicializaConexion()
        {
            LANTAVIASingleton.Instance.Log("EPELSA: inicializaConexion");
            string respuesta = "";
            if (Program.Fake)
            {
                LANTAVIASingleton.Instance.Log("EPELSA: salimos de inicializaConexion Fake"); return new Resultado()
                {
                    error_message = "",
                    ok = true
                };
            }
            string conexion = ip + ":" + port;
            LANTAVIASingleton.Instance.Log("Iniciando conexión TCP con la balanza en " + conexion);
            // Cleared before `Configure`, so a failing or throwing configure leaves the instance
            // marked unconfigured.
            balanza_configurada = false;
            // TCP: 0,0,IP:Puerto  --    RS-232: 1,Puerto,Velocidad,PuertoCom
            long configure = enlace.Configure(0, 0, conexion);

            // Worked case: `configure` = 7 sets `respuesta` to the "port opens but no reply" text,
            // leaves the flag false, and then throws "Error en la conexión con la balanza. Error
            // nº 7: ...".
            switch (configure)
            {
                case 0:
                    respuesta = "OK, configuración; aceptada";
                    balanza_configurada = true;
                    break;
                // Code 1 is accepted as success as well, because the link is already configured
                // and usable.
                case 1:
                    respuesta = "Ya estaba configurado, primero hay que resetear el OCX";
                    balanza_configurada = true;
                    break;
                case 2:
                    respuesta = "Modo de trabajo desconocido (No TCP/IP, no RS-232)";
                    break;
                case 3:
                    respuesta = "parámetros TCP/IP incorrectos";
                    break;
                case 4:
                    respuesta = "parámetros RS-232 incorrectos";
                    break;
                case 6:
                    respuesta = "tipo de máquina desconocida (No Euroscale, No SC10,No C9/C10)";
                    break;
                case 7:
                    respuesta = "el puerto de comunicaciones se abre correctamente, pero la balanza no responde";
                    break;
                case 8:
                    respuesta = "C9 / C10, tipo de Protocolo desconocido";
                    break;
                case 9:
                    respuesta = "C9 / C10, tipo de configuración venta desconocido";
                    break;
                case 10:
                    respuesta = "SC10, path de red incorrecto.";
                    break;
                case 11:
                    respuesta = "Error tratando de abrir el puerto serie (el sistema operativo lo deniega por alguna razón)";
                    break;
                case 130:
                    respuesta = " Error estableciendo comunicación por modem";
                    break;
                // Codes not listed here go through the general table. For example, 5 becomes
                // "Error de Base de datos.", 1000 or above goes through the error table, and
                // anything else becomes "RESPUESTA DESCONOCIDA: n".
                default:
                    respuesta = getDescripcionCodigoRespuesta(configure);
                    break;
            }

            LANTAVIASingleton.Instance.Log("Respuesta: " + configure + " - " + respuesta);
            // On success `error_message` still carries the descriptive text, for example "OK,
            // configuración; aceptada" for code 0. Callers such as `TestBalanza` display it.
            if (balanza_configurada)
            {
                LANTAVIASingleton.Instance.Log("EPELSA: inicializaConexion OK"); return new Resultado()
                {
                    error_message = respuesta.ToUtf8(),
                    ok = true
                };
            }
            else
            {
                LANTAVIASingleton.Instance.Log("Error en la conexión con la balanza");
                throw new Exception("Error en la conexión con la balanza. Error nº " + configure + ": " + respuesta);
            }
        }

        /// <summary>
        /// Codes of 1000 or more are delegated to `getDescripcionCodigoError`, and all others are
        /// looked up in the switch below. Example: 42 gives "Código de plu repetido", 1003 gives
        /// "El OCX está ocupado comunicando.", and 99 or any negative value gives "RESPUESTA
        /// DESCONOCIDA: 99" or the corresponding number.
        /// </summary>
        public string getDescripcionCodigoRespuesta(long codigo_respuesta, bool error = false)
        {
            string retorno = "";
            if (codigo_respuesta >= 1000)
            {
                error = true;
                retorno = getDescripcionCodigoError(codigo_respuesta);
            }
            else
            {
                switch (codigo_respuesta)
                {
                    case 0:
                        // Zero maps to an empty string. `sendItem` therefore gets an empty message
                        // on success, and `sendItems` uses emptiness to decide `ok`.
                        retorno = "";
                        break;
                    case 1:
                        retorno = "Error indeterminado.";
                        break;
                    case 2:
                        retorno = "Función no contemplada.";
                        break;
                    case 3:
                        retorno = "Datos del mensaje no interpretables.";
                        break;
                    case 4:
                        retorno = "No se ha encontrado el dato.";
                        break;
                    case 5:
                        retorno = "Error de Base de datos.";
                        break;
                    case 10:
                        retorno = "Sección inexistente";
                        break;
                    case 11:
                        retorno = "Subsección inexistente";
                        break;
                    case 12:
                        retorno = "Familia inexistente";
                        break;
                    case 13:
                        retorno = "No hay nivel superior (ej - No hay sección de subsección)";
                        break;
                    case 14:
                        retorno = "Sección, subsección o familia marcada como eliminada";
                        break;
                    case 15:
                        retorno = "No se permite cambiar de sección (ej - No se permite cambiar de sección de balanzas)";
                        break;
                    case 16:
                        retorno = "La sección tiene artículos programados";
                        break;
                    case 17:
                        retorno = "Hay niveles inferiores. (ej.: La sección tiene subsecciones)";
                        break;
                    case 18:
                        retorno = "La sección tiene balanzas asignadas.";
                        break;
                    case 20:
                        retorno = "Numero de equipo incorrecto";
                        break;
                    case 21:
                        retorno = "Tipo de equipo incorrecto";
                        break;
                    case 22:
                        retorno = "El equipo esta conectado";
                        break;
                    case 23:
                        retorno = "El equipo no tiene publicidad";
                        break;
                    case 24:
                        retorno = "El equipo no tiene cabeceras ni leyendas";
                        break;
                    case 25:
                        retorno = "El equipo esta desconectado";
                        break;
                    case 26:
                        retorno = "Se están programando teclas a toda una sección.";
                        break;
                    case 30:
                        retorno = "Vendedor marcado como eliminado";
                        break;
                    case 31:
                        retorno = "Vendedor conectado a la red de balanzas";
                        break;
                    case 32:
                        retorno = "Vendedor no conectado a la red de balanzas";
                        break;
                    case 33:
                        retorno = "El vendedor tiene un ticket abierto";
                        break;
                    case 34:
                        retorno = "El vendedor no tiene ticket abierto";
                        break;
                    case 35:
                        retorno = "Tecla de vendedor ya asignada a otro";
                        break;
                    case 40:
                        retorno = "Error en la forma de venta (peso o unidades)";
                        break;
                    case 41:
                        retorno = "No se puede cambiar forma venta (hay totales)";
                        break;
                    case 42:
                        retorno = "Código de plu repetido";
                        break;
                    case 43:
                        retorno = "El precio no puede ser cero";
                        break;
                    case 44:
                        retorno = "Articulo marcado como eliminado";
                        break;
                    case 50:
                        retorno = "Tipo de descriptivo incorrecto";
                        break;
                    case 51:
                        retorno = "Numero de líneas incorrecto";
                        break;
                    case 52:
                        retorno = "Tipo de letra incorrecta";
                        break;
                    case 60:
                        retorno = "Formato de fecha incorrecto";
                        break;
                    case 61:
                        retorno = "Formato de hora incorrecto";
                        break;
                    case 62:
                        retorno = "Código de barras incorrecto";
                        break;
                    case 70:
                        retorno = "No se puede borrar la base de datos";
                        break;
                    case 71:
                        retorno = "Tiempo de espera de confirmación acabado";
                        break;
                    case 72:
                        retorno = "Red de balanzas conectada";
                        break;
                    case 73:
                        retorno = "Red de balanzas desconectada";
                        break;
                    case 74:
                        retorno = "Hay vendedores conectados a la red de balanzas";
                        break;
                    case 75:
                        retorno = "Hay balanzas que no han enviado el total local";
                        break;
                    case 76:
                        retorno = "No se ha podido grabar la fecha o la hora";
                        break;
                    case 77:
                        retorno = "Hay petición de total local pendiente";
                        break;
                    case 78:
                        retorno = "El concentrador esta realizando la puesta a cero.";
                        break;
                    case 80:
                        retorno = "El tipo de numeración de ticket no es compatible con el concentrador.";
                        break;
                    case 81:
                        retorno = "El ticket solicitado no esta cerrado.";
                        break;
                    case 82:
                        retorno = "Se está realizando el listado de tickets.";
                        break;
                    default:
                        retorno = "RESPUESTA DESCONOCIDA: " + codigo_respuesta;
                        break;

                }
            }
            return retorno;
        }

        /// <summary>
        /// A fixed lookup for library error codes. Any code not listed, including codes below 1000
        /// if passed here directly, gives "ERROR DESCONOCIDO (n)".
        /// </summary>
        public string getDescripcionCodigoError(long codigo_error)
        {
            string retorno = "";
            switch (codigo_error)
            {
                case 1000:
                    retorno = "Timeout intentando comunicar, Se ha intentado repetidas veces establecer comunicación, pero ha sido imposible.";
                    break;
                case 1001:
                    retorno = "Error de checksum, ha llegado información desde la Balanza, pero con checksum incorrecto.";
                    break;
                case 1002:
                    retorno = "Se han intentado enviar datos fuera de rango";
                    break;
                case 1003:
                    retorno = "El OCX está ocupado comunicando.";
                    break;
                case 1004:
                    retorno = "el OCX no está configurado";
                    break;
                case 1010:
                    retorno = "Función no soportada por la Balanza, o en el modo de trabajo indicado";
                    break;
                case 1020:
                    retorno = "Error: apertura de puerto serie denegada por el s.o.";
                    break;
                case 1101:
                    retorno = "Error de acceso a fichero";
                    break;
                case 1102:
                    retorno = "Recogida de tiquets cancelada por usuario";
                    break;
                case 6000:
                    retorno = "Fallo de Enlace con el Servidor Remoto";
                    break;
                default:
                    retorno = "ERROR DESCONOCIDO (" + codigo_error + ")";
                    break;
            }

            return retorno;
        }

        /// <summary>
        /// `Reset` is called only while the flag is set, so repeated calls are harmless and the
        /// second one skips `Reset`. Both branches return `ok` = true. Only the message tells
        /// whether a reset actually happened.
        /// </summary>
        public Resultado stopBalanza()
        {
            LANTAVIASingleton.Instance.Log("EPELSA: stopBalanza");
            if (balanza_configurada)
            {
                enlace.Reset();
                balanza_configurada = false;
                return new Resultado()
                {
                    error_message = "Conexión con la balanza detenida correctamente".ToUtf8(),
                    ok = true
                };
            }
            else
            {
                return new Resultado()
                {
                    error_message = "La balanza no había sido todavía configurada".ToUtf8(),
                    ok = true
                };
            }
        }

        /// <summary>
        /// Queries the link without configuring it first. Mapping: 0 gives `ok` = false, and 1 to 3
        /// give `ok` = true. Other values of 1000 or more give `ok` = false with the error text.
        /// Other values below 1000, including negatives, give `ok` = true with the general
        /// description, for example 4 gives `ok` = true and "No se ha encontrado el dato.".
        /// </summary>
        public Resultado getStatus()
        {
            LANTAVIASingleton.Instance.Log("EPELSA: getStatus");
            long resultado = enlace.Get_Status();
            string retorno = "";

            bool error = false;
            switch (resultado)
            {
                case 0:
                    retorno = "No configurado";
                    error = true;
                    break;
                case 1:
                    retorno = "OK, configurado TCP/IP";
                    break;
                case 2:
                    retorno = " OK, configurado RS-232";
                    break;
                case 3:
                    retorno = "OK, configurado Path de Red";
                    break;
                default:
                    error = resultado >= 1000;
                    retorno = getDescripcionCodigoRespuesta(resultado, error);
                    break;
            }

            return new Resultado()
            {
                error_message = retorno.ToUtf8(),
                ok = !error
            };
        }

        /// <summary>
        /// Always resets and reconfigures, then reports as plain text instead of a `Resultado`. In
        /// Fake mode `error_message` is empty, so the text becomes "Resultado: Conexión con la
        /// balanza correcta". On a failed configure the exception text, such as "Error en la
        /// conexión ... Error nº 7: ...", is returned as is.
        /// </summary>
        public string TestBalanza()
        {
            try
            {
                stopBalanza();
                Resultado result = inicializaConexion();
                string respuesta = result.error_message;
                if (respuesta == "") { respuesta = "Conexión con la balanza correcta"; }
                return "Resultado: " + respuesta;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Always resets, then reconfigures, before querying. `int.Parse` on a non-numeric `codigo`
        /// throws `FormatException`, which the catch turns into `ok` = false. A reply of 80
        /// characters or fewer is treated as an error and returned raw in `response`. A longer
        /// reply is cut into fixed-width fields, and both the raw reply and the item JSON are
        /// returned.
        /// </summary>
        public ElementosResultado getArticulo(string codigo)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: getArticulo");
            string response = "";
            try
            {
                stopBalanza();
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }

                response = enlace.Query_Item_GA(int.Parse(codigo), 0);
                // 80 is the cut-off because the last header field, `EAN13`, covers characters 69
                // to 80. A reply of 81 characters is exactly enough to parse it.
                bool error = response.Length <= 80;
                Epel_FullItem returnValue = new Epel_FullItem();

                if (response.Length > 80)
                {
                    // Fixed-width layout: Code 0–5, Plu 6–9, SubSec 12–14, Family 15–18, Text
                    // 19–43, Price 44–50, caducity 51–53, tare 54–58, pref 59–61, vat 62, etq
                    // 64–66, EAN13 69–80. Characters 10–11, 63 and 67–68 are not read.
                    returnValue.Code = int.Parse(response.Substring(0, 6));
                    returnValue.Plu = int.Parse(response.Substring(6, 4));
                    returnValue.SubSec = int.Parse(response.Substring(12, 3));
                    returnValue.Family = int.Parse(response.Substring(15, 4));
                    returnValue.Text = response.Substring(19, 25).ToUtf8();
                    returnValue.Price = int.Parse(response.Substring(44, 7));
                    returnValue.caducity = int.Parse(response.Substring(51, 3));
                    returnValue.tare = int.Parse(response.Substring(54, 5));
                    returnValue.pref = int.Parse(response.Substring(59, 3));
                    returnValue.vat = int.Parse(response.Substring(62, 1));
                    returnValue.etq = int.Parse(response.Substring(64, 3));
                    returnValue.EAN13 = response.Substring(69, 12);
                    // Runs only if the freshly built `Epel_FullItem` already has `Desc` allocated.
                    // Offsets are 79 + (i−1)·25, so i = 0 reads from 54, i = 1 from 79 and i = 19
                    // from 529. The reply must therefore reach at least 554 characters, or
                    // `Substring` throws and the whole call returns `ok` = false.
                    if (returnValue.Desc != null)
                    {
                        for (int i = 0; i < 20; i++)
                        {
                            returnValue.Desc[i] = response.Substring(79 + (i - 1) * 25, 25);
                        }
                    }
                    // Same offset rule continued: i = 20 reads from 554 and i = 39 from 1029, so
                    // filling `Desc2040` needs a reply of at least 1054 characters.
                    if (returnValue.Desc2040 != null)
                    {
                        for (int i = 20; i < 40; i++)
                        {
                            returnValue.Desc2040[i - 20] = response.Substring(79 + (i - 1) * 25, 25);
                        }
                    }
                }

                // `ok` depends only on the reply length. Field parse failures surface as
                // exceptions in the catch instead.
                return new ElementosResultado()
                {
                    response = response.ToUtf8(),
                    returnValue = JsonConvert.SerializeObject(returnValue),
                    ok = !error
                };
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    response = response.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Reads `plu`, `key`, `balanza` and `stopBalanza` from the request, sends a key assignment
        /// through `Send_Key`, and maps 0 to "OK", 1 to "ERROR 1" and any other code to its
        /// description. Because the parameter reads sit before the try, a wrongly typed value
        /// throws out of this method rather than returning `ok` = false.
        /// </summary>
        public Resultado sendKey(LANTAVIARequest request)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: sendKey");
            Hashtable data = request.getData();

            int plu = AccesoDatos.ToInt(getValue(data, "plu", "0"));
            int key = AccesoDatos.ToInt(getValue(data, "key", "1"));

            int balanza = AccesoDatos.ToInt(getValue(data, "balanza", "0"));
            // The local integer `stopBalanza` shadows the method of the same name, which is why
            // the call below needs `this.`. It defaults to "1", meaning reset. Any other value
            // keeps an already configured link.
            int stopBalanza = AccesoDatos.ToInt(getValue(data, "stopBalanza", "1"));

            long resultado = 0;
            string retorno = "";
            bool error = true;

            try
            {
                if (stopBalanza == 1)
                {
                    this.stopBalanza();
                }
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }
                // If `inicializaConexion` throws, this call never runs and the catch returns the
                // configure error with `ok` = false.
                resultado = enlace.Send_Key(1, balanza, 0, 0, plu, key);
                switch (resultado)
                {
                    case 0:
                        retorno = "OK";
                        error = false;
                        break;
                    case 1:
                        retorno = "ERROR 1";
                        break;
                    default:
                        retorno = getDescripcionCodigoRespuesta(resultado, error);
                        break;
                }

                return new Resultado()
                {
                    error_message = retorno.ToUtf8(),
                    ok = !error
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }

        }

        /// <summary>
        /// Same flow as `sendKey`, but calls `Erase_Item` with the PLU. All parameter reads are
        /// inside the try, so a wrongly typed value returns `ok` = false instead of throwing.
        /// </summary>
        public Resultado deleteArticulo(LANTAVIARequest request)
        {
            try
            {
                LANTAVIASingleton.Instance.Log("EPELSA: deleteArticulo");
                Hashtable data = request.getData();

                int plu = AccesoDatos.ToInt(getValue(data, "plu", "0"));

                int balanza = AccesoDatos.ToInt(getValue(data, "balanza", "0"));

                long resultado = 0;
                string retorno = "";
                bool error = true;
                // As in `sendKey`, the default "1" resets the link first, and another value reuses
                // the current configuration if it is still set.
                int stopBalanza = AccesoDatos.ToInt(getValue(data, "stopBalanza", "1"));
                if (stopBalanza == 1)
                {
                    this.stopBalanza();
                }
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }
                resultado = enlace.Erase_Item(1, plu);
                switch (resultado)
                {
                    case 0:
                        retorno = "OK";
                        error = false;
                        break;
                    case 1:
                        retorno = "ERROR 1";
                        break;
                    default:
                        retorno = getDescripcionCodigoRespuesta(resultado, error);
                        break;
                }

                return new Resultado()
                {
                    error_message = retorno.ToUtf8(),
                    ok = !error
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Reset happens outside the try and configuration inside it. Each hashtable becomes an
        /// item: its lot is sent when needed, then the item is sent and saved to file. A non-zero
        /// result for one item is recorded and the loop continues. Any exception, for example from
        /// parsing or from `sendLote`, abandons the remaining items. Items already sent stay sent,
        /// and only the exception message is returned, with `ok` = false because `error` stays
        /// true.
        /// </summary>
        public Resultado sendItems(LANTAVIARequest request)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: sendItems");
            stopBalanza();
            string respuesta = "";
            bool error = true;
            try
            {
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }
                List<Hashtable> arrayData = request.getArrayData();
                // A request with no array data is reported as a failure without sending anything,
                // although the link has already been reset and reconfigured.
                if (arrayData == null)
                {
                    return new Resultado()
                    {
                        returnValue = "",
                        error_message = "El array de datos del envío de artículos está vacío".ToUtf8(),
                        ok = false
                    };
                }
                // Remembers lots sent during this request only, so a later request sends the same
                // lot again.
                List<DatosTrazabilidad> lotesEnviados = new List<DatosTrazabilidad>();
                string returnValues = "";
                foreach (Hashtable data in arrayData)
                {
                    Epel_FullItem item = parseItemFromHashtable(data);
                    LANTAVIASingleton.Instance.Log("EPELSA: sendItem " + item.Code);
                    //Versión con item.lTraza y trazabilidad
                    Trazabilidad trazabilidad = new Trazabilidad();
                    string lote = getValue(data, "lote", "");
                    int idTrazabilidad = AccesoDatos.ToInt(getValue(data, "idTrazabilidad", "0"));

                    // `getValue` returns null when the key exists with a null value, hence the
                    // null test alongside the empty test.
                    if (lote != null && !lote.Equals(""))
                    {
                        //Primero comprobar si el lote ya ha sido enviado en la misma petición
                        bool encontrado = false;
                        // A lot is reused only when both `idTrazabilidad` and the lot text match.
                        // Example: two items with lot "L1" and id 5 cause one `sendLote`, while
                        // "L1" with ids 5 and 6 causes two.
                        foreach (DatosTrazabilidad lote_enviado in lotesEnviados)
                        {
                            if (lote_enviado.idTrazabilidad == idTrazabilidad && lote_enviado.lote == lote)
                            {
                                trazabilidad = lote_enviado.trazabilidad;
                                encontrado = true;
                                break;
                            }
                        }
                        if (!encontrado)
                        {
                            trazabilidad = sendLote(lote, idTrazabilidad);
                            DatosTrazabilidad datosTrazabilidad = new DatosTrazabilidad();
                            datosTrazabilidad.lote = lote;
                            datosTrazabilidad.idTrazabilidad = idTrazabilidad;
                            datosTrazabilidad.trazabilidad = trazabilidad;
                            lotesEnviados.Add(datosTrazabilidad);
                        }
                        else
                        {
                            LANTAVIASingleton.Instance.Log("EPELSA: no se envía el lote " + lote + " porque ya se ha enviado en esta peticion");
                        }

                        // Items carrying a lot are linked to the trace record by its id (`Traza`),
                        // with `lTraza` = 1 and `sendTraza` = 0.
                        item.lTraza = 1;
                        item.Traza = idTrazabilidad;
                        item.sendTraza = 0;
                    }

                    long resultado = enlace.Send_FullItem(item);
                    // Only failures add text. For example, item 12 returning 42 appends "12:
                    // Código de plu repetido<br/>", so an all-success batch leaves `respuesta`
                    // empty.
                    if (resultado != 0)
                    {
                        respuesta += item.Code + ": " + getDescripcionCodigoRespuesta(resultado, error) + "<br/>";
                    }

                    LANTAVIASingleton.Instance.Log("EPELSA: sendItem " + item.Code + " finalizado");

                    //Guardar artículo y trazabilidad en un fichero
                    saveItemToFile(item, trazabilidad);

                    // Each item adds its item JSON, two line breaks, its trace JSON and one break.
                    // An item without a lot shows an empty `Trazabilidad`.
                    returnValues += JsonConvert.SerializeObject(item) + "<br/><br/>" + JsonConvert.SerializeObject(trazabilidad) + "<br/>";
                }

                LANTAVIASingleton.Instance.Log("EPELSA: sendItems finalizado");
                // `ok` is true only when every item returned 0. Per-item descriptions of failures
                // are in `error_message`.
                return new Resultado()
                {
                    returnValue = returnValues,
                    error_message = respuesta.ToUtf8(),
                    ok = respuesta.Equals("")
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = !error
                };
            }
        }

        /// <summary>
        /// Single-item version of `sendItems`. The lot, if given, is always sent because there is
        /// no per-request cache. `error_message` is the description of the result code, which is
        /// empty for 0, and `ok` is true only when `Send_FullItem` returned 0. The export file is
        /// written even when the send failed.
        /// </summary>
        public Resultado sendItem(LANTAVIARequest request)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: sendItem");
            stopBalanza();
            string respuesta = "";
            bool error = true;
            try
            {
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }
                Hashtable data = request.getData();
                Epel_FullItem item = parseItemFromHashtable(data);
                //Versión con item.lTraza y trazabilidad
                Trazabilidad trazabilidad = new Trazabilidad();
                string lote = getValue(data, "lote", "");
                int idTrazabilidad = AccesoDatos.ToInt(getValue(data, "idTrazabilidad", "0"));

                if (lote != null && !lote.Equals(""))
                {
                    trazabilidad = sendLote(lote, idTrazabilidad);
                    item.lTraza = 1;
                    item.Traza = idTrazabilidad;
                    item.sendTraza = 0;
                }

                long resultado = enlace.Send_FullItem(item);
                // `getDescripcionCodigoRespuesta` returns an empty string for 0, so a successful
                // send returns an empty `error_message`.
                respuesta = getDescripcionCodigoRespuesta(resultado, error);

                //Guardar artículo y trazabilidad en un fichero
                saveItemToFile(item, trazabilidad);

                return new Resultado()
                {
                    returnValue = JsonConvert.SerializeObject(item) + "<br/><br/>" + JsonConvert.SerializeObject(trazabilidad),
                    error_message = respuesta.ToUtf8(),
                    ok = resultado == 0
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = !error
                };
            }


        }

        /// <summary>
        /// Configures only if needed, without resetting. It builds a trace record whose `Code` is
        /// the id and whose `Id` is the lot, with 41 description lines (i = 0 to 40) all set to the
        /// lot text. A non-zero result throws with the description, which callers' catch blocks
        /// turn into `ok` = false.
        /// </summary>
        public Trazabilidad sendLote(string lote, int idTrazabilidad = 1)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: sendLote (" + lote + ", " + idTrazabilidad + ")");
            if (!balanza_configurada)
            {
                inicializaConexion();
            }
            bool error = true;
            Trazabilidad trazabilidad = new Trazabilidad();
            trazabilidad.Code = idTrazabilidad;
            trazabilidad.Id = lote;
            List<string> lineas = new List<string>();
            for (int i = 0; i <= 40; i++)
            {
                lineas.Add(lote);
            }
            trazabilidad.DescTraza = lineas.ToArray();

            long resultado = enlace.send_Trazabilidad(trazabilidad);
            string respuesta = getDescripcionCodigoRespuesta(resultado, error);
            if (resultado != 0)
            {
                throw new Exception("Error enviando el lote " + lote + ": " + respuesta);
            }

            return trazabilidad;
        }

        /// <summary>
        /// Builds an `Epel_FullItem` from request entries, each read as a string with a string
        /// default and converted through `AccesoDatos.ToInt`. Defaults are "0" except `weight`
        /// ("1") and `Etiqueta2` ("11"). The three description sources are concatenated and sliced
        /// into 25-character lines.
        /// </summary>
        private Epel_FullItem parseItemFromHashtable(Hashtable data)
        {
            Epel_FullItem item = new Epel_FullItem();

            //CONVERSIÓN A ISO-8859-1
            Encoding iso = Encoding.GetEncoding("ISO-8859-1");

            Encoding utf8 = Encoding.UTF8;

            byte[] utfBytes = utf8.GetBytes(getValue(data, "Text", ""));
            byte[] isoBytes = Encoding.Convert(utf8, iso, utfBytes);

            string Text = iso.GetString(isoBytes);

            item.Code = AccesoDatos.ToInt(getValue(data, "Code", "0"));
            item.Plu = AccesoDatos.ToInt(getValue(data, "Plu", "0"));
            item.SubSec = AccesoDatos.ToInt(getValue(data, "SubSec", "0"));
            item.Family = AccesoDatos.ToInt(getValue(data, "Family", "0"));
            item.Text = getValue(data, "Text", "");
            item.Price = AccesoDatos.ToInt(getValue(data, "Price", "0"));
            item.caducity = AccesoDatos.ToInt(getValue(data, "caducity", "0"));
            item.tare = AccesoDatos.ToInt(getValue(data, "tare", "0"));
            item.pref = AccesoDatos.ToInt(getValue(data, "pref", "0"));
            item.vat = AccesoDatos.ToInt(getValue(data, "vat", "0"));
            item.etq = AccesoDatos.ToInt(getValue(data, "etq", "0"));
            item.EAN13 = getValue(data, "EAN13", "");
            item.FamilyOrder = AccesoDatos.ToInt(getValue(data, "FamilyOrder", "0"));
            item.Font = AccesoDatos.ToInt(getValue(data, "Font", "0"));
            item.weight = AccesoDatos.ToInt(getValue(data, "weight", "1"));
            // Any value other than the exact string "0" becomes 1. For example, "2" or "true"
            // gives 1, and a missing key gives 0.
            item.lMix = Convert.ToInt16((getValue(data, "lMix", "0").Equals("0") ? "0" : "1"));
            item.Loss = AccesoDatos.ToInt(getValue(data, "Loss", "0"));
            item.nPeso = AccesoDatos.ToInt(getValue(data, "nPeso", "0"));
            item.Presel = AccesoDatos.ToInt(getValue(data, "Presel", "0"));
            item.Retirada = AccesoDatos.ToInt(getValue(data, "Retirada", "0"));
            item.Sec = AccesoDatos.ToInt(getValue(data, "Sec", "0"));
            item.SubSec = AccesoDatos.ToInt(getValue(data, "SubSec", "0"));
            item.Etiqueta2 = AccesoDatos.ToInt(getValue(data, "Etiqueta2", "11"));
            string desc_adicionales = getValue(data, "desc_adicionales", "");
            string nombre_2 = getValue(data, "desc_nombre_2", "");
            string nombre_3 = getValue(data, "desc_nombre_3", "");
            // Concatenation order sets line positions: `desc_nombre_2` comes first, then
            // `desc_nombre_3`, then `desc_adicionales`, with no padding between them.
            string desc_nombre = nombre_2 + nombre_3 + desc_adicionales;

            string ingredientes_en_DESC2040 = getValue(data, "ingredientes_en_DESC2040", "0");
            // Only the exact string "1" enables this option. "true" or "01" count as off.
            bool ingredientes_en_DESC2040_bool = ingredientes_en_DESC2040.Equals("1");

            List<string> descripcion_1 = new List<string>();
            List<string> descripcion_2 = new List<string>();

            // Cuts 64 lines of 25 characters, so `desc_nombre` must hold at least 1600 characters.
            // A shorter text makes `Substring` throw `ArgumentOutOfRangeException`, which
            // `sendItem` and `sendItems` report as `ok` = false.
            for (int i = 0; i < 64; i++)
            {
                string linea = desc_nombre.Substring(i * 25, 25);
                if (i >= 32)
                {
                    descripcion_2.Add(linea);
                }
                else
                {
                    if (i >= 20)
                    {
                        descripcion_1.Add("                         ");
                        if (!ingredientes_en_DESC2040_bool)
                        {
                            descripcion_2.Add(linea);
                        }
                    }
                    else
                    {
                        descripcion_1.Add(linea);
                    }
                }
            }

            item.Desc = descripcion_1.ToArray();
            item.Desc2040 = descripcion_2.ToArray();


            return item;
        }


        /// <summary>
        /// The library fills `cabecera` in place. A non-zero code throws its description, and the
        /// catch then returns that code as the text in `response`. On success the ticket JSON is
        /// written under `exporta` and returned in `response`.
        /// </summary>
        public ElementosResultado getTicketsPendientesQueryTicket(int tipo_ticket = 2)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: get-pending-tickets");
            int response = 0;
            try
            {
                Epel_CabTick cabecera = new Epel_CabTick();
                stopBalanza();
                if (!balanza_configurada)
                {
                    inicializaConexion();

                }
                response = enlace.Query_Ticket(tipo_ticket, cabecera);
                string respuesta = getDescripcionCodigoRespuesta(response, true);
                if (response != 0)
                {
                    throw new Exception(respuesta);
                }
                //PRUEBA PARA PASO DE TICKET A JSON
                string ticketsJson = JsonConvert.SerializeObject(cabecera);
                saveResponseToFile(cabecera, ticketsJson);
                //Devolvemos JSON
                return new ElementosResultado()
                {
                    response = ticketsJson.ToUtf8(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    response = (response + "").ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Same flow as above, but the reply comes back as a fixed-width string through the `ref`
        /// argument and is parsed by `convertTicketStrToCabTick`, so a short or malformed reply
        /// also ends in `ok` = false.
        /// </summary>
        public ElementosResultado getTicketsPendientesALTTicket(int tipo_ticket = 2)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: get-pending-tickets");
            int response = 0;
            try
            {
                Epel_CabTick cabecera = new Epel_CabTick();
                stopBalanza();
                if (!balanza_configurada)
                {
                    inicializaConexion();

                }
                string responseStr = "";
                response = enlace.ALT_Query_Ticket(tipo_ticket, ref responseStr);
                string respuesta = getDescripcionCodigoRespuesta(response, true);
                if (response != 0)
                {
                    throw new Exception(respuesta);
                }
                cabecera = convertTicketStrToCabTick(responseStr);
                //PRUEBA PARA PASO DE TICKET A JSON
                string ticketsJson = JsonConvert.SerializeObject(cabecera);
                saveResponseToFile(cabecera, ticketsJson);
                //Devolvemos JSON
                return new ElementosResultado()
                {
                    response = ticketsJson.ToUtf8(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    response = (response + "").ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// A one-character reply is treated as a status code: 4 gives "No hay ningún ticket
        /// pendiente", and any other non-zero digit gives its description. A reply of "0", or an
        /// empty reply, skips parsing, so an empty `Epel_CabTick` is serialized, saved and returned
        /// with `ok` = true. A non-digit single character makes `Convert.ToInt32` throw, giving
        /// `ok` = false.
        /// </summary>
        public ElementosResultado getTicketsPendientes(int tipo_ticket = 2)
        {
            LANTAVIASingleton.Instance.Log("EPELSA: get-pending-tickets");
            string response = "";
            Epel_CabTick cabecera = new Epel_CabTick();
            try
            {
                stopBalanza();
                if (!balanza_configurada)
                {
                    inicializaConexion();
                }
                response = enlace.ALT_Query_Ticket_S(tipo_ticket);
                if (response.Length == 1)
                {
                    long resultado = Convert.ToInt32(response);
                    string respuesta = getDescripcionCodigoRespuesta(resultado, true);
                    if (resultado != 0)
                    {
                        //4 --> NO ERROR
                        if (resultado == 4)
                        {
                            throw new Exception("No hay ningún ticket pendiente");
                        }
                        else
                        {
                            throw new Exception(respuesta);
                        }
                    }
                }

                // Any reply longer than one character is parsed as a ticket, so it must meet the
                // fixed-width length that `convertTicketStrToCabTick` needs.
                if (response.Length > 1)
                {
                    cabecera = convertTicketStrToCabTick(response);
                }

                //Json
                string cabecera_json = JsonConvert.SerializeObject(cabecera);

                //Output files
                saveResponseToFile(cabecera, cabecera_json);

                return new ElementosResultado()
                {
                    response = cabecera_json.ToUtf8(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // On failure `response` holds the raw library reply, which helps when the parse
                // failed.
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    response = (response + "").ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// The line list is stored as an already serialized string inside the dictionary, so the
        /// result nests JSON inside JSON: "lines" is a string, not an array.
        /// </summary>
        public string getTicketAsJSON(Epel_CabTick Cabecera)
        {
            Dictionary<string, string> ticket = getTicketAsDictionary(Cabecera);
            string stringTicket = JsonConvert.SerializeObject(ticket);
            return stringTicket;
        }

        /// <summary>
        /// Converts header fields with `ToString`. A null `Client` becomes "0". `Hour`, `date`,
        /// `lote`, `EAN13` and `factura` are stored as they are, so they can be null. Each element
        /// of `Lines` is cast to `Epel_LinTick`, and an element of another type makes `Cast` throw
        /// when enumerated.
        /// </summary>
        public Dictionary<string, string> getTicketAsDictionary(Epel_CabTick cabecera)
        {
            Dictionary<string, string> ticket = new Dictionary<string, string>();
            List<Dictionary<string, string>> lineasticket = new List<Dictionary<string, string>>();
            ticket.Add("NTicket", cabecera.NTicket.ToString());
            ticket.Add("Section", cabecera.Section.ToString());
            ticket.Add("Vendor", cabecera.Vendor.ToString());
            ticket.Add("Client", cabecera.Client == null ? "0": cabecera.Client.ToString());
            ticket.Add("Machine", cabecera.Machine.ToString());
            ticket.Add("nLines", cabecera.nLines.ToString());
            ticket.Add("positive", cabecera.positive.ToString());
            ticket.Add("amount", cabecera.amount.ToString());
            ticket.Add("Hour", cabecera.Hour);
            ticket.Add("date", cabecera.date);
            ticket.Add("Cancelled", cabecera.Cancelled.ToString());
            ticket.Add("P1", cabecera.P1.ToString());
            ticket.Add("P2", cabecera.P2.ToString());
            ticket.Add("Task", cabecera.Task.ToString());
            ticket.Add("tipoPago", cabecera.tipoPago.ToString());
            ticket.Add("cantidadEntre", cabecera.cantidadEntre.ToString());
            ticket.Add("lote", cabecera.lote);
            ticket.Add("lEncargo", cabecera.lEncargo.ToString());
            ticket.Add("nLinCanceled", cabecera.nLinCanceled.ToString());
            ticket.Add("EAN13", cabecera.EAN13);
            ticket.Add("factura", cabecera.factura);
            ticket.Add("LineaFinal", cabecera.LineaFinal.ToString());
            ticket.Add("LineaInicial", cabecera.LineaInicial.ToString());
            ticket.Add("LineasMensaje", cabecera.LineasMensaje.ToString());
            ticket.Add("nIndice", cabecera.nIndice.ToString());

            int indiceLineaActual = cabecera.nLines - 1;
            if (cabecera.Lines != null)
            {
                // `ToList` forces the cast of every element before the loop starts.
                List<Epel_LinTick> lineasAux = cabecera.Lines.Cast<Epel_LinTick>().ToList();
                foreach (Epel_LinTick linea in lineasAux)
                {
                    Dictionary<string, string> lineaTicket = new Dictionary<string, string>();
                    lineaTicket.Add("Amount", linea.amount.ToString());
                    lineaTicket.Add("Number", linea.Number.ToString());
                    lineaTicket.Add("Item_Code", linea.Item_Code.ToString());
                    lineaTicket.Add("Item_Price", linea.Item_Price.ToString());
                    lineaTicket.Add("Item_Pes", linea.Item_Pes.ToString());
                    lineaTicket.Add("Positive", linea.positive.ToString());
                    lineaTicket.Add("Weighted", linea.Weighted.ToString());
                    lineaTicket.Add("Cancelled", linea.Cancelled.ToString());
                    lineaTicket.Add("BovineCard", linea.BovineCard.ToString());
                    lineasticket.Add(lineaTicket);
                }

            }
            ticket.Add("lines", JsonConvert.SerializeObject(lineasticket));

            return ticket;
        }
                
        /// <summary>
        /// Fixed-width parse. Character 0 is skipped, the header spans 1–85, character 86 is
        /// skipped, and one line spans 87–134. The reply must be at least 135 characters or
        /// `Substring` throws, and a non-digit in a numeric field makes `int.Parse` throw. Only one
        /// line is ever built, whatever `nLines` says.
        /// </summary>
        public Epel_CabTick convertTicketStrToCabTick(string respuesta)
        {

            //INICIALIZAR CABECERA
            Epel_CabTick Cabecera = new Epel_CabTick();
            Epel_LinTick linea = new Epel_LinTick();

            Cabecera.type = int.Parse(respuesta.Substring(1, 1));
            Cabecera.NTicket = int.Parse(respuesta.Substring(2, 5));
            Cabecera.Section = int.Parse(respuesta.Substring(7, 2));
            Cabecera.Machine = int.Parse(respuesta.Substring(9, 2));
            Cabecera.Vendor = int.Parse(respuesta.Substring(11, 4));
            // `Client`, `date` (20–25), `Hour` (26–31) and `lote` (66–85) are kept as raw
            // substrings, including any padding.
            Cabecera.Client = respuesta.Substring(15, 5);
            Cabecera.date = respuesta.Substring(20, 6);
            Cabecera.Hour = respuesta.Substring(26, 6);
            Cabecera.nLines = int.Parse(respuesta.Substring(32, 4));
            Cabecera.Cancelled = int.Parse(respuesta.Substring(36, 1));
            Cabecera.positive = int.Parse(respuesta.Substring(37, 1));
            Cabecera.amount = int.Parse(respuesta.Substring(38, 9));
            Cabecera.P1 = int.Parse(respuesta.Substring(47, 9));
            Cabecera.P2 = int.Parse(respuesta.Substring(56, 9));
            Cabecera.Task = int.Parse(respuesta.Substring(65, 1));
            Cabecera.lote = respuesta.Substring(66, 20);

            //INICIALIZAR LINEA
            linea.Number = int.Parse(respuesta.Substring(87, 4));
            linea.positive = int.Parse(respuesta.Substring(91, 1));
            linea.Cancelled = int.Parse(respuesta.Substring(92, 1));
            linea.Item_Code = int.Parse(respuesta.Substring(93, 6));
            linea.Item_Price = int.Parse(respuesta.Substring(99, 7));
            linea.Weighted = int.Parse(respuesta.Substring(106, 1));
            linea.Item_Pes = int.Parse(respuesta.Substring(107, 9));
            linea.amount = int.Parse(respuesta.Substring(116, 9));
            linea.BovineCard = int.Parse(respuesta.Substring(125, 5));
            linea.Discount = int.Parse(respuesta.Substring(130, 5));

            //INICIALIZAR ARRAY
            Epel_LinTick[] lineas = new Epel_LinTick[1];
            lineas[0] = linea;

            //ASIGNAR ARRAY A CABECERA
            Cabecera.Lines = lineas;

            return Cabecera;
        }

        /// <summary>
        /// Writes to `&lt;base
        /// directory&gt;exporta/&lt;yyyyMMddHHmmssffff&gt;_&lt;NTicket&gt;.json`, for example
        /// "&lt;stamp&gt;_123.json" for ticket 123. `CreateDirectory` does nothing when the folder
        /// exists. `StreamWriter` replaces an existing file of the same name.
        /// </summary>
        public void saveResponseToFile(Epel_CabTick Cabecera, string ticketsJson)
        {
            string fecha = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            var dir = System.AppDomain.CurrentDomain.BaseDirectory;
            string directory = dir + "exporta/";
            string file = directory + fecha + "_" + Cabecera.NTicket + ".json";
            Directory.CreateDirectory(directory);
            StreamWriter sw = new StreamWriter(file);
            sw.Write(ticketsJson);
            sw.Close();
        }

        /// <summary>
        /// Combines item and trace as {"Item": ..., "Trazabilidad": ...} and writes it under
        /// `exporta/enviado/&lt;ip&gt;_&lt;port&gt;/`, so each endpoint gets its own folder. Two
        /// saves of the same item code within the same ten-thousandth of a second share a file
        /// name, and the later one overwrites the earlier.
        /// </summary>
        public void saveItemToFile(Epel_FullItem item, Trazabilidad trazabilidad)
        {
            //Juntar datos de item y trazabilidad en un mismo Json
            Dictionary<string, object> itemTrazabilidad = new Dictionary<string, object>();
            itemTrazabilidad.Add("Item", item);
            itemTrazabilidad.Add("Trazabilidad", trazabilidad);
            string itemTrazabilidadJson = JsonConvert.SerializeObject(itemTrazabilidad);

            string directoryPrefix = this.ip;
            string directorySuffix = this.port;

            string fecha = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            var dir = System.AppDomain.CurrentDomain.BaseDirectory;
            string directory = dir + "exporta/enviado/" + directoryPrefix + "_" + directorySuffix + "/";
            string file = directory + fecha + "_" + item.Code + ".json";
            Directory.CreateDirectory(directory);
            StreamWriter sw = new StreamWriter(file);
            sw.Write(itemTrazabilidadJson);
            sw.Close();
        }



        /// <summary>
        /// `error_message` carries informational text as well as errors, for example the configure
        /// description on success, so callers must rely on `ok`.
        /// </summary>
        public class Resultado
        {
            public bool ok { get; set; }
            public string returnValue { get; set; }
            public string error_message { get; set; }
            public string user_message { get; set; }
        }

        /// <summary>
        /// `response` carries either the raw device reply or the JSON built from it, depending on
        /// the operation.
        /// </summary>
        public class ElementosResultado
        {
            public bool ok { get; set; }
            public string returnValue { get; set; }
            public string error_message { get; set; }
            public string response { get; set; }
        }

        public class Header
        {
            public string key { get; set; }
            public string empresa { get; set; }

            /// <summary>
            /// Both entries are required, and a missing one throws before any link work in
            /// `checkEnlace`. Values go through `ToString`, so a key that is present but holds null
            /// throws `NullReferenceException`.
            /// </summary>
            public Header(Hashtable header)
            {
                if (!header.ContainsKey("key"))
                {
                    throw new Exception("El atributo bridge_header no continene key");
                }
                this.key = header["key"].ToString();
                if (!header.ContainsKey("company"))
                {
                    throw new Exception("El atributo bridge_header no continene company");
                }
                this.empresa = header["company"].ToString();

            }

            public bool checkCredentials()
            {
                return true;
            }
        }
    }
}
