/*
 * A process-wide logger, created on first Instance access, that writes each message to the current
 * console output after a local "yyyy-MM-dd HH:mm:ss" timestamp.
 */
using System;

namespace EPELSABridge
{
    public class LANTAVIASingleton : ILogger
    {
        private static LANTAVIASingleton _instance = null;

        public static LANTAVIASingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LANTAVIASingleton();
                }
                return _instance;
            }
        }

        public void Log(string mensaje)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mensaje);
        }
    }
}
