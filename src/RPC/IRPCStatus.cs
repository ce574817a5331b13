/*
 * Contract for objects that expose a status as a string.
 */
namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public interface IRPCStatus
    {
        string Status { get; }
    }
}
