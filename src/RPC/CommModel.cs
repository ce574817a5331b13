/*
 * Carries one RPC message or reply: its correlation id, status, body bytes and content metadata,
 * or the exception that ended the wait; MessageId exposes Status as text.
 */
using RabbitMQ.Client;
using System;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public class CommModel
    {
        public DateTime Timestamp { get; set; }
        public RPCStatusEnum Status { get; set; }
        public string CorrelationId { get; set; }
        public string ContentEncoding { get; set; }
        public byte[] Body { get; set; }
        public string ContentType { get; set; }
        public string MessageId
        {
            get
            {
                return string.Format("{0}",Status);
            }
            set
            {
                try
                {
                    // Parsed case-insensitively; an unknown or null name leaves Status unchanged.
                    Status = (RPCStatusEnum)Enum.Parse(typeof(RPCStatusEnum), value, true);
                }
                catch { }
            }
        }
        public Exception Exception { get; set; }
    }
}
