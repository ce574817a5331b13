/*
 * Contract for objects that expose a nullable integer progress value.
 */
using System;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public interface IRPCProgress
    {
        int? Progress { get; }
    }
}
