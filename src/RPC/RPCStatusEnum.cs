/*
 * Status codes sent in the reply MessageId; PartResult and Progress also act as request header
 * keys.
 */
namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public enum RPCStatusEnum
    {
        None = 0,
        Pending,
        ReadyToProcess,
        Confirmed,
        Started,
        Processing,
        Failed,
        Completed,

        PartResult,
        Progress
    }
}
