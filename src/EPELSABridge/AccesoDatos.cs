/*
 * Converts any value to an int through its text, falling back to a default.
 */
using System;

namespace EPELSABridge
{
    public static class AccesoDatos
    {
        public static int ToInt(object valor, int valorDefecto = 0)
        {
            int numero;
            return int.TryParse(Convert.ToString(valor), out numero) ? numero : valorDefecto;
        }
    }
}
