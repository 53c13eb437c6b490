/*
 * Declares a one-method contract for writing a text message to a log.
 */
namespace EPELSABridge
{
    public interface ILogger
    {
        void Log(string mensaje);
    }
}
