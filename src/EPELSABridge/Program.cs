using Nancy.Hosting.Self;
using System;
using System.Linq;

namespace EPELSABridge
{
    public class Program
    {
        public static bool Fake = false;

        static void Main(string[] args)
        {
            // The word fake in any position sets Fake; the first other argument is the listen URL,
            // else localhost:8080.
            Fake = args.Contains("fake");
            string url = args.FirstOrDefault(arg => arg != "fake") ?? "http://localhost:8080/";
            using (NancyHost host = new NancyHost(new Uri(url)))
            {
                host.Start();
                LANTAVIASingleton.Instance.Log("EPELSABridge escuchando en " + url + (Fake ? " (fake)" : "") + ". Pulse Intro para terminar.");
                Console.ReadLine();
                host.Stop();
            }
        }
    }
}
