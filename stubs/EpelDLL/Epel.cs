// Stand-in for EpelDLL.Epel, the scale's driver (a device library that is not on this machine): one scale
// kept in memory while the service runs, with only the members that EPELSASingleton calls. Its pending sale
// tickets are the lines of the text file named by the environment variable EPEL_TICKETS (tickets.txt in the
// working directory when it is not set).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EpelDLL
{
    public class Epel
    {
        private bool configurado = false;
        private readonly Dictionary<int, Epel_FullItem> articulos = new Dictionary<int, Epel_FullItem>();
        private readonly Dictionary<int, Trazabilidad> lotes = new Dictionary<int, Trazabilidad>();

        // modo 0: TCP/IP, conexion "host:puerto"
        public int Configure(int modo, int puerto, string conexion)
        {
            if (configurado)
            {
                return 1;
            }
            if (modo != 0)
            {
                return 2;
            }
            string[] partes = conexion.Split(':');
            int numero;
            if (partes.Length != 2 || partes[0] == "" || !int.TryParse(partes[1], out numero))
            {
                return 3;
            }
            configurado = true;
            return 0;
        }

        public int Reset()
        {
            configurado = false;
            return 0;
        }

        public int Get_Status()
        {
            return configurado ? 1 : 0;
        }

        // 43: the price can't be zero
        public int Send_FullItem(Epel_FullItem item)
        {
            if (item.Price == 0)
            {
                return 43;
            }
            articulos[item.Code] = item;
            return 0;
        }

        // 1002: a lot's code starts at 1
        public int send_Trazabilidad(Trazabilidad lote)
        {
            if (lote.Code < 1)
            {
                return 1002;
            }
            lotes[lote.Code] = lote;
            return 0;
        }

        public int Erase_Item(int modo, int codigo)
        {
            return articulos.Remove(codigo) ? 0 : 4;
        }

        public int Send_Key(int modo, int balanza, int p1, int p2, int plu, int tecla)
        {
            return 0;
        }

        // The item as one record: Code, Plu, Sec, SubSec, Family, Text, Price, caducity, tare, pref, vat, etq, EAN13.
        public string Query_Item_GA(int codigo, int modo)
        {
            Epel_FullItem item;
            if (!articulos.TryGetValue(codigo, out item))
            {
                return "4";
            }
            return item.Code.ToString("D6") + item.Plu.ToString("D4") + item.Sec.ToString("D2") + item.SubSec.ToString("D3")
                + item.Family.ToString("D4") + Campo(item.Text, 25) + item.Price.ToString("D7") + item.caducity.ToString("D3")
                + item.tare.ToString("D5") + item.pref.ToString("D3") + item.vat.ToString("D1") + " " + item.etq.ToString("D3")
                + "  " + Campo(item.EAN13, 12);
        }

        // Hands out the first pending ticket of that type and takes it off the file; "4" when there is none.
        public string ALT_Query_Ticket_S(int tipo)
        {
            List<string> tickets = TicketsPendientes();
            int indice = IndiceTicket(tickets, tipo);
            if (indice < 0)
            {
                return "4";
            }
            string ticket = tickets[indice];
            tickets.RemoveAt(indice);
            File.WriteAllLines(FicheroTickets(), tickets);
            return ticket;
        }

        public int Query_Ticket(int tipo, Epel_CabTick cabecera)
        {
            return IndiceTicket(TicketsPendientes(), tipo) < 0 ? 4 : 0;
        }

        // Hands out the ticket as ALT_Query_Ticket_S does, with its code apart.
        public int ALT_Query_Ticket(int tipo, ref string ticket)
        {
            string respuesta = ALT_Query_Ticket_S(tipo);
            if (respuesta == "4")
            {
                return 4;
            }
            ticket = respuesta;
            return 0;
        }

        private static string Campo(string texto, int ancho)
        {
            return (texto ?? "").PadRight(ancho).Substring(0, ancho);
        }

        private static string FicheroTickets()
        {
            return Environment.GetEnvironmentVariable("EPEL_TICKETS") ?? "tickets.txt";
        }

        private static List<string> TicketsPendientes()
        {
            return File.Exists(FicheroTickets()) ? File.ReadAllLines(FicheroTickets()).ToList() : new List<string>();
        }

        // A ticket's type is its second character.
        private static int IndiceTicket(List<string> tickets, int tipo)
        {
            return tickets.FindIndex(ticket => ticket.Length > 1 && ticket.Substring(1, 1) == tipo.ToString());
        }
    }
}
