/*
 * Base for RPC endpoints over a PersistentConnection. InitConsumers opens a channel, declares the
 * direct command exchange "RPC_CMD_" plus the queue name and a broker-named exclusive callback
 * queue, and consumes it with the subclass's CallBackConsumer_Received. ReplyBackAndWait publishes
 * a message and parks a TaskCompletionSource in m_CallbackMapper under its correlation id until a
 * subclass completes it, or a timeout, cancellation or failed publish ends it. When the connection
 * raises OnReconnected, every pending wait is cancelled and the consumer is rebuilt on the new
 * connection.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RaldaNo.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public abstract class RPCBase : IDisposable
    {
        private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType, false);
        /// <summary>
        /// Each pending request owns one entry; entries are removed on reply by subclasses, or on
        /// a failed publish, timeout, cancellation, cleanout or a forced reconnect.
        /// </summary>
        protected readonly ConcurrentDictionary<string, TaskCompletionSource<CommModel>> m_CallbackMapper = new ConcurrentDictionary<string, TaskCompletionSource<CommModel>>();
        protected readonly JsonSerializerSettings m_SerializerSettings;
        /// <summary>
        /// Its channel is shared for consuming replies and for every publish; null before
        /// InitConsumers and after DisposeConsumers.
        /// </summary>
        protected EventingBasicConsumer m_CallBackConsumer;
        /// <summary>
        /// Replaced by the broker-generated name when InitConsumers declares the queue.
        /// </summary>
        protected string m_CallBackQueueName = "";
        private bool m_IsDisposed = false;

        public IPersistentConnection Connection { get; }
        public string QueueName { get;}
        public string CommandExchangeName { get; }

        protected abstract void CallBackConsumer_Received(object model, BasicDeliverEventArgs ea);

        protected RPCBase(
            IPersistentConnection connection,
            string queueName,
            JsonSerializerSettings serializerSettings = null)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection), "Connection must not be null");
            QueueName = queueName;
            // Defaults: camel-case property names, UTC ISO dates, and omission of null and default
            // values, unless the caller supplies its own settings.
            m_SerializerSettings = serializerSettings ?? new JsonSerializerSettings()
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };
            CommandExchangeName = "RPC_CMD_" + queueName;

            // Removed only in Dispose(true); until then the connection's event keeps this instance
            // reachable.
            Connection.OnReconnected += Connection_OnReconnected;
        }
        ~RPCBase()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_IsDisposed)
                return;
            // Only an explicit Dispose cancels pending waits and closes the channel; the finalizer
            // path just marks the object disposed.
            if (disposing)
            {
                m_Log.Info("Disposing...");
                Connection.OnReconnected -= Connection_OnReconnected;
                Cleanout();
            }
            m_IsDisposed = true;
        }

        /// <summary>
        /// Uses the three-attempt TryConnectFast rather than the long TryConnect, so startup fails
        /// quickly; consumers are set up when the connection is already open too.
        /// </summary>
        public virtual void Connect()
        {
            if (!Connection.IsConnected)
            {
                if (!Connection.TryConnectFast())
                    throw new Exception("Could not connect to RabbitMQ server!");
            }

            InitConsumers();
        }

        /// <summary>
        /// Cancels every pending wait, so awaiting callers see cancellation, then closes the
        /// callback channel whether or not its consumer is running.
        /// </summary>
        protected virtual void Cleanout()
        {
            foreach (var t in m_CallbackMapper.Values)
            {
                t.SetCanceled();
            }
            m_CallbackMapper.Clear();

            DisposeConsumers(true);
        }

        protected virtual void InitConsumers()
        {
            // An existing consumer is kept; callers that want a new one dispose it first.
            if (m_CallBackConsumer != null)
                return;

            m_Log.Info("Init callback consumer and queue ...");

            var channel = Connection.CreateModel();
            // Non-durable, non-auto-delete direct exchange; SendCommand routes commands through it
            // by task id.
            channel.ExchangeDeclareNoWait(CommandExchangeName, ExchangeType.Direct, false, false, null);

            m_CallBackQueueName = "";
            // An empty name asks the broker to generate one; the queue is non-durable, exclusive
            // and auto-deleted, so it lives only with this connection and consumer.
            m_CallBackQueueName = channel.QueueDeclare(m_CallBackQueueName, false, true, true, null).QueueName;
            // Prefetch of one with autoAck false: the broker delivers the next message only after
            // the subclass handler acknowledges the current one.
            channel.BasicQos(0, 1, false);

            m_CallBackConsumer = new EventingBasicConsumer(channel);
            m_CallBackConsumer.Received += CallBackConsumer_Received;
            channel.BasicConsume(consumer: m_CallBackConsumer,
                  queue: m_CallBackQueueName,
                  autoAck: false,
                  consumerTag: "",
                  noLocal: false,
                  exclusive: false,
                  arguments: null);
            m_Log.InfoFormat("Start consuming callback queue: {0}.", m_CallBackQueueName);
        }

        /// <summary>
        /// With disposeConsumers false, a consumer that is still running is kept and InitConsumers
        /// does nothing; a stopped one is replaced.
        /// </summary>
        public virtual void Reconnect(bool disposeConsumers = false)
        {
            if (!Connection.IsConnected)
            {
                m_Log.Info("Not connected. Trying to reconnect...");
                if (Connection.TryConnect())
                    m_Log.Info("... Reconnected sucessfully");
                else
                    throw new Exception("Could not connect to RabbitMQ server!");
            }

            DisposeConsumers(disposeConsumers);
            InitConsumers();
        }

        /// <summary>
        /// Unlike Reconnect, always replaces the consumer and cancels every pending wait, since the
        /// new consumer reads a newly declared queue.
        /// </summary>
        public virtual void ForceReconnect()
        {
            m_Log.Warn("Initiating ForceReconnect...");
            if (!Connection.IsConnected)
            {
                m_Log.Info("Not connected. Trying to reconnect...");
                if (Connection.TryConnect())
                    m_Log.Info("... Reconnected sucessfully");
                else
                    throw new Exception("Could not connect to RabbitMQ server!");
            }

            DisposeConsumers(true);

            if (m_CallbackMapper.Count > 0)
            {
                m_Log.Info("Cancelling all remaining tasks...");
                foreach (var t in m_CallbackMapper.Values)
                {
                    t.SetCanceled();
                }
                m_CallbackMapper.Clear();
            }

            InitConsumers();
        }

        protected virtual void DisposeConsumers(bool disposeWorkingConsumers)
        {
            // Disposes when forced or when the consumer has stopped; errors are logged and the
            // field is cleared regardless so InitConsumers builds a fresh one.
            if (m_CallBackConsumer != null &&
                (disposeWorkingConsumers || !m_CallBackConsumer.IsRunning))
            {
                try
                {
                    m_Log.Info("Disposing consumers ...");
                    DisposeConsumer(m_CallBackConsumer, CallBackConsumer_Received);
                }
                catch (Exception ex)
                {
                    m_Log.Error("DisposeConsumers got issue, skiped!", ex);
                }
                finally
                {
                    m_CallBackConsumer = null;
                }
            }

        }
        protected void DisposeConsumer(EventingBasicConsumer consumer, EventHandler<BasicDeliverEventArgs> handler)
        {
            if (consumer == null)
                return;

            var channel = consumer.Model;
            // Cancelling tags and closing happen only on an open channel; the handler is detached
            // and the channel disposed in every case.
            if (channel != null && channel.IsOpen)
            {
                m_Log.Info("  Chanel is opened, cancel all ConsumerTags if any and close the channel ...");
                if (consumer.ConsumerTags != null)
                {
                    foreach (var tag in consumer.ConsumerTags)
                        channel.BasicCancel(tag);
                }
                channel.Close();
            }

            consumer.Received -= handler;
            channel?.Dispose();
        }

        private void Connection_OnReconnected(object sender, EventArgs e)
        {
            // Pending waits are cancelled and the consumer replaced, since the old channel
            // belonged to the lost connection.
            Cleanout();
            Reconnect(true);
        }

        /// <summary>
        /// Reply back and wait
        /// </summary>
        /// <param name="replyTo"></param>
        /// <param name="props"></param>
        /// <param name="body"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        protected async Task<CommModel> ReplyBackAndWait(string replyTo, IBasicProperties props, byte[] body = null, CancellationToken cancellationToken = default, int timeOut = -1)
        {
            // The correlation id is the key a subclass uses to find and complete this wait when
            // the answer arrives.
            var corrId = props.CorrelationId;
            var tcs = new TaskCompletionSource<CommModel>();
            m_CallbackMapper.TryAdd(corrId, tcs);
            // Removes the entry and calls OnCancel only if it is still mapped, so a request
            // already answered or removed is not reported.
            cancellationToken.Register(() =>
            {
                if (m_CallbackMapper.TryRemove(corrId, out _))
                {
                    OnCancel(corrId);
                }
            });

            // A null body gives an empty memory, so a message with no payload is published.
            var dataBytes = new ReadOnlyMemory<byte>(body);

            m_Log.InfoFormat("Reply to {0}. corrId:{1} msgId:{2} ({3} bytes)...", replyTo, corrId, props.MessageId, dataBytes.Length);
            // A publish failure faults the wait, so the call ends at once with the exception
            // instead of waiting for a reply that cannot come.
            try
            {
                // The empty exchange name is the default exchange, which routes straight to the
                // queue named replyTo.
                m_CallBackConsumer.Model.BasicPublish("", replyTo, props, dataBytes);
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Could not publish to queue {0}", replyTo, ex);
                tcs.TrySetException(ex);
            }

            m_Log.Info("   Waiting answer for the reply...");

            // WaitAsync ends with the reply, a TimeoutException after timeOut ms (zero or less
            // means no limit), or cancellation.
            return await tcs.WaitAsync(cancellationToken, timeOut).ContinueWith(t =>
            {
                m_Log.InfoFormat("... Reply answer acquired! {0} {1}", t.IsFaulted ? "Faulted" : "", t.Exception != null ? "Exception" : "");

                // A timeout or publish error arrives as a fault and is returned in the model's
                // Exception instead of being thrown.
                if (!t.IsFaulted && t.Exception == null)
                    return t.Result;

                // A request that failed or timed out no longer waits, so its entry goes too.
                m_CallbackMapper.TryRemove(new KeyValuePair<string, TaskCompletionSource<CommModel>>(corrId, tcs));
                return new CommModel()
                {
                    CorrelationId = corrId,
                    Exception = t.Exception
                };
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Hook called when cancellation removes a still-pending entry; the default does nothing.
        /// </summary>
        protected virtual void OnCancel(string corrId)
        {
            
        }
        /// <summary>
        /// Tạo CorrelationId từ taskId và subTaskId
        /// Có thể sử dụng nếu generate theo cách này
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="subTaskId"></param>
        /// <returns></returns>
        protected String ToCorrelationId(String taskId, String subTaskId = null)
        {
            // For example taskId "A1" and subTaskId "S2" give "A1~S2"; without subTaskId the
            // result is "A1~".
            return taskId + "~" + subTaskId;
        }
        /// <summary>
        /// Lấy taskId và subTaskId từ CorrelationId nếu chuẩn
        /// CorrelationId được tạo từ ToCorrelationId
        /// </summary>
        /// <param name="correlationId"></param>
        /// <returns></returns>
        protected Tuple<String, String> FromCorrelationId(String correlationId)
        {
            if (string.IsNullOrEmpty(correlationId))
                return new Tuple<string, string>(null, null);

            // Parts after the second '~' are dropped, and "A1~" gives subTaskId "" rather than
            // null.
            var s = correlationId.Split('~');
            return new Tuple<string, string>(s[0], s.Length > 1 ? s[1] : null);
        }
        public void SendCommand(string taskId, string command, byte[] body = null, Type contentType = null)
        {
            try
            {
                // Publishes on the callback consumer's channel, so InitConsumers must have run;
                // any failure, including that, is logged and not rethrown.
                var props = m_CallBackConsumer.Model.CreateBasicProperties();
                props.CorrelationId = ToCorrelationId(taskId);
                props.MessageId = command;
                // The timestamp holds DateTime.ToFileTimeUtc, a count of 100 ns ticks since 1601
                // UTC.
                props.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());

                if (body != null)
                    props.ContentType = (contentType ?? typeof(string)).Name;

                m_Log.InfoFormat("Sending command {0} for task:{1} bodyLength:{2} to exchange {3} ...", command, taskId, body?.Length ?? 0, CommandExchangeName);

                // The routing key is the task id, so only queues bound to the command exchange
                // with that key receive the command.
                m_CallBackConsumer.Model.BasicPublish(CommandExchangeName, taskId, props, new ReadOnlyMemory<byte>(body));
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Could not SendCommand to queue {0}: {1}", CommandExchangeName, ex.GetBaseException().Message);
            }
        }
    }
}
