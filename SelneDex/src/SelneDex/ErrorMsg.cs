/*
 * Enumerates five named error conditions; values run from zero in declared order.
 */
namespace SelneDex
{
    public enum ErrorMsg
    {
        ClientNotExists,
        IpNotExists,
        VisitDenied,
        ClientDrop,
        ConnectTimeOut
    }
}
