/*
 * Every message on a private, broker-named queue goes into a blocking collection that Next takes
 * from in arrival order, so tests read replies on their own thread with a timeout. Send publishes
 * an empty task whose headers all hold the string "true". Answer replies to a ReadyToProcess on
 * the queue that message names.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RaldaNo.TDMessage.RabbitMQ.Tests
{
    /// <summary>
    /// The client's side of the RPC, played with RabbitMQ.Client: sends tasks to a service queue
    /// and collects what comes back on its own queue.
    /// </summary>
    public sealed class RpcTestClient : IDisposable
    {
        private readonly IConnection m_Connection;
        private readonly IModel m_Channel;
        private readonly string m_QueueName;
        /// <summary>
        /// Filled on the consumer's thread and drained by the test's thread. BlockingCollection
        /// defaults to first-in, first-out.
        /// </summary>
        private readonly BlockingCollection<(IBasicProperties Props, byte[] Body)> m_Received = new BlockingCollection<(IBasicProperties, byte[])>();

        public RpcTestClient()
        {
            m_Connection = new ConnectionFactory().CreateConnection();
            m_Channel = m_Connection.CreateModel();
            // An empty name lets the broker pick one. The queue is non-durable, exclusive and
            // auto-delete, so it goes away with this connection.
            m_QueueName = m_Channel.QueueDeclare("", false, true, true, null).QueueName;
            var consumer = new EventingBasicConsumer(m_Channel);
            consumer.Received += (sender, ea) => m_Received.Add((ea.BasicProperties, ea.Body.ToArray()));
            // With autoAck true, each message counts as acknowledged once delivered and is never
            // redelivered.
            m_Channel.BasicConsume(m_QueueName, true, consumer);
        }

        public void Send(string serviceQueue, string taskId, params string[] headers)
        {
            var props = m_Channel.CreateBasicProperties();
            props.CorrelationId = taskId;
            props.ReplyTo = m_QueueName;
            props.Headers = new Dictionary<string, object>();
            foreach (var header in headers)
                props.Headers[header] = "true";
            // The default exchange "" routes by queue name. The body is empty, so the task id
            // travels only in CorrelationId.
            m_Channel.BasicPublish("", serviceQueue, props, ReadOnlyMemory<byte>.Empty);
        }

        /// <summary>
        /// Answers a ReadyToProcess message on its ReplyTo with the same CorrelationId.
        /// </summary>
        public void Answer((IBasicProperties Props, byte[] Body) ready, string status, byte[] body, string contentEncoding = null)
        {
            var props = m_Channel.CreateBasicProperties();
            props.CorrelationId = ready.Props.CorrelationId;
            // The status travels as MessageId, which CommModel reads back as an RPCStatusEnum.
            props.MessageId = status;
            props.ContentEncoding = contentEncoding;
            m_Channel.BasicPublish("", ready.Props.ReplyTo, props, body);
        }

        public (IBasicProperties Props, byte[] Body) Next(int timeoutSeconds = 30)
        {
            // Throws instead of returning a default value, so a missing reply fails the test.
            if (!m_Received.TryTake(out var message, TimeSpan.FromSeconds(timeoutSeconds)))
                throw new TimeoutException("Nothing came back");
            return message;
        }

        public void Dispose()
        {
            // Closing the connection also closes the channel and the exclusive reply queue.
            m_Connection.Dispose();
        }
    }
}
