/*
 * Pairs an item's lot name and traceability id with the driver's lot record.
 */
using EpelDLL;

namespace EPELSABridge.Services.EPELSA
{
    public class DatosTrazabilidad
    {
        public string lote;
        public int idTrazabilidad;
        public Trazabilidad trazabilidad;
    }
}
