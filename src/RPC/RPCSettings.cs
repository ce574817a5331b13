/*
 * Holds a service queue name and a map of named client queues.
 */
using System.Collections.Generic;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public class RPCSettings
    {
        public string ServiceQueue { get; set; }
        public Dictionary<string, string> ClientQueues { get; set; }
    }
}
