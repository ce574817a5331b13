/*
 * Holds the RabbitMQ host, virtual host name, credentials, port (default 5672) and connection
 * retry count (default 1000) bound from configuration.
 */
using System;

namespace RaldaNo.TDMessage.RabbitMQ
{
    public class ConnectionSettings
    {
        public String Host { get; set; }
        public String BrokerName { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
        public int Port { get; set; } = 5672;
        public int RetryCount { get; set; } = 1000;
    }
}
