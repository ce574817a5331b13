/*
 * Serves RPC tasks from a shared work queue, with manual acks and a prefetch of one. For each
 * delivery it first asks the client to confirm by replying ReadyToProcess and waiting; the task
 * body is then read from the confirmation reply, not from the delivery. After that it runs the
 * worker on the thread it blocks and publishes Started, optional PartResult and Progress messages,
 * and then Completed or Failed to the client's ReplyTo queue. While a task runs, its correlation
 * id is bound as a routing key on an exclusive command queue, so a CANCEL command for that id
 * cancels the worker's token. The fields m_ProcessingId, m_ReplyTo and m_Cts describe the running
 * task; the command handler and the partial result and progress callbacks read them, and they are
 * cleared when the task ends.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Reflection;
using RaldaNo.Logger;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public class RPCServer<T, TR, TP> : RPCBase where T : IRPCTask
    {
        private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Called once per confirmed task with the task object, a partial-result sender and a
        /// progress reporter. Each of the last two is null unless the client's delivery headers
        /// contain the PartResult or the Progress key.
        /// </summary>
        private readonly Func<T, Predicate<TR>, Action<TP>, Task<TR>> m_Worker;

        /// <summary>
        /// Token source of the running task. It is replaced for each task, disposed and set to null
        /// when the task ends and in Cleanout, and cancelled by a CANCEL command.
        /// </summary>
        private CancellationTokenSource m_Cts = null;
        private EventingBasicConsumer m_CommandConsumer = null;
        private EventingBasicConsumer m_WorkConsumer = null;

        /// <summary>
        /// Holds the broker-generated name returned when the command queue is declared with an
        /// empty name.
        /// </summary>
        private string m_CommandChannelQueueName = "";
        /// <summary>
        /// Correlation id of the running task, or null or empty when idle. It serves as the routing
        /// key for the command binding and as the filter for incoming commands, and it gates
        /// partial results and progress.
        /// </summary>
        private string m_ProcessingId = null;
        private string m_ReplyTo = null;

        public RPCServer(IPersistentConnection connection, string queueName, Func<T, Predicate<TR>, Action<TP>, Task<TR>> worker, JsonSerializerSettings serializerSettings = null)
            : base(connection, queueName, serializerSettings)
        {
            m_Worker = worker;
        }

        /// <summary>
        /// Builds only the consumers whose fields are null, so a later call, for example after
        /// DisposeConsumers, recreates just the consumers that were dropped.
        /// </summary>
        protected override void InitConsumers()
        {
            base.InitConsumers();

            if (m_WorkConsumer == null)
            {
                m_Log.InfoFormat("Creating work channel and consumer for queue: {0}", QueueName);
                var channel = Connection.CreateModel();
                // Not exclusive, so several servers can consume the same work queue side by side.
                channel.QueueDeclare(queue: QueueName, durable: false, exclusive: false, autoDelete: false, arguments: null);
                // With a prefetch of one and manual acks, the broker holds back the next task
                // until the ack at the end of RPC_Task_Received.
                channel.BasicQos(0, 1, false);
                m_WorkConsumer = new EventingBasicConsumer(channel);
                m_WorkConsumer.Received += RPC_Task_Received;
                channel.BasicConsume(queue: QueueName, autoAck: false, consumer: m_WorkConsumer);
                m_Log.InfoFormat("Queue {0} created. Start consuming...", QueueName);
            }

            if (m_CommandConsumer == null)
            {
                m_Log.InfoFormat("Creating command channel and topic: {0}...", CommandExchangeName);
                var channel = Connection.CreateModel();
                channel.ExchangeDeclare(CommandExchangeName, ExchangeType.Direct);
                m_CommandChannelQueueName = "";
                // An empty name makes the broker generate one; exclusive and auto-delete tie the
                // queue to this connection, and the returned declare result converts to the
                // generated name.
                m_CommandChannelQueueName = channel.QueueDeclare(queue: m_CommandChannelQueueName, durable: false, exclusive: true, autoDelete: true, arguments: null);
                m_CommandConsumer = new EventingBasicConsumer(channel);
                // Auto-ack suits commands, which are handled at once; nothing reaches this queue
                // until a running task binds its id to the exchange.
                channel.BasicConsume(queue: m_CommandChannelQueueName, autoAck: true, consumer: m_CommandConsumer);
                m_CommandConsumer.Received += RPC_Command_Received;
                m_Log.InfoFormat("Attached event handler for the command queue: {0}", m_CommandChannelQueueName);
            }

            m_Log.InfoFormat("RPC Server Started. Start processing queue: {0} ...", QueueName);
        }

        /// <summary>
        /// With disposeWorkingConsumers false, only consumers that have stopped running are
        /// disposed; with true, both are. Each field is set to null even if disposal throws, so
        /// InitConsumers will recreate it.
        /// </summary>
        protected override void DisposeConsumers(bool disposeWorkingConsumers)
        {
            if (m_CommandConsumer != null && (disposeWorkingConsumers || !m_CommandConsumer.IsRunning))
            {
                try
                {
                    m_Log.Info("Disposing Command consumer...");
                    DisposeConsumer(m_CommandConsumer, RPC_Command_Received);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Could not dispose Command consumer!", ex);
                }
                finally
                {
                    m_CommandConsumer = null;
                }
            }
            if (m_WorkConsumer != null && (disposeWorkingConsumers || !m_WorkConsumer.IsRunning))
            {
                try
                {
                    m_Log.Info("Disposing Work consumer...");
                    DisposeConsumer(m_WorkConsumer, RPC_Task_Received);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Could not dispose Work consumer!", ex);
                }
                finally
                {
                    m_WorkConsumer = null;
                }
            }
            base.DisposeConsumers(disposeWorkingConsumers);
        }

        /// <summary>
        /// Cancels the running task's token before the base cleanup runs; errors from cancelling or
        /// disposing are swallowed, and the field is always cleared.
        /// </summary>
        protected override void Cleanout()
        {
            if (m_Cts != null)
            {
                try
                {
                    if (!m_Cts.IsCancellationRequested)
                    {
                        m_Cts?.Cancel();
                    }
                    m_Cts?.Dispose();
                }
                catch { }
                finally
                {
                    m_Cts = null;
                }
            }
            base.Cleanout();
        }

        /// <summary>
        /// Completes the waiter stored under the reply's correlation id with a CommModel copied
        /// from the delivery; replies with no matching waiter are dropped.
        /// </summary>
        protected override void CallBackConsumer_Received(object model, BasicDeliverEventArgs ea)
        {
            try
            {
                if (m_CallbackMapper.TryRemove(ea.BasicProperties.CorrelationId, out var tcs))
                {
                    m_Log.InfoFormat("Received callback for {0}. Set TCS result.", ea.BasicProperties.CorrelationId);
                    tcs.SetResult(new CommModel
                    {
                        CorrelationId = ea.BasicProperties.CorrelationId,
                        ContentType = ea.BasicProperties.ContentType,
                        MessageId = ea.BasicProperties.MessageId,
                        ContentEncoding = ea.BasicProperties.ContentEncoding,
                        Body = ea.Body.ToArray()
                    });
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("CallBackConsumer_Received", ex);
            }
            finally
            {
                // Acknowledged in finally, so every callback delivery leaves the queue even when
                // no waiter matched or completing it threw.
                m_CallBackConsumer.Model.BasicAck(ea.DeliveryTag, false);
            }
        }

        /// <summary>
        /// Handles one work delivery: a confirmation handshake, then binding, execution and
        /// reporting, and finally unbinding and clearing state. The outermost finally acks the
        /// delivery in every case, so an unconfirmed or failed task is removed from the queue
        /// rather than requeued.
        /// </summary>
        private void RPC_Task_Received(object sender, BasicDeliverEventArgs ea)
        {
            bool confirmed = false;

            m_Log.Info("-------------------------------------------");
            m_Log.InfoFormat("Received new Task ID:{0}", ea.BasicProperties.CorrelationId);

            IBasicProperties replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
            // The handshake reply passes a new GUID along with the task id; every later message
            // for this task passes only the task id.
            replyProps.CorrelationId = ToCorrelationId(ea.BasicProperties.CorrelationId, Guid.NewGuid().ToString());
            replyProps.MessageId = RPCStatusEnum.ReadyToProcess.ToString();
            replyProps.ReplyTo = m_CallBackQueueName;
            // ToFileTimeUtc gives 100-nanosecond ticks since 1601, not Unix seconds, so readers of
            // this timestamp must decode it as a file time.
            replyProps.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());

            m_Log.Info("    Confirmation requested ...");
            CommModel result;
            try
            {
                // Blocks the consumer thread for up to 6000 ms (passed to ReplyBackAndWait) while
                // the client confirms; the reply carries the task body used further down.
                result = Task.Run(async () =>
                {
                    return await ReplyBackAndWait(ea.BasicProperties.ReplyTo, replyProps, null, default(CancellationToken), 6000).ConfigureAwait(false);
                })
                .GetAwaiter()
                .GetResult();
            }
            catch (Exception ex)
            {
                m_Log.WarnFormat(ex.GetBaseException().Message);
                // A failed wait is turned into a Failed status, so it follows the unconfirmed path
                // below.
                result = new CommModel { Status = RPCStatusEnum.Failed };
            }
            // Only a Confirmed status starts the task; a null result or any other status leaves
            // confirmed false.
            if (result?.Status == RPCStatusEnum.Confirmed)
            {
                m_Log.Info("    Confirmed!");
                confirmed = true;
            }
            else
            {
                if (result?.Exception != null)
                {
                    var ex = result.Exception.InnerException ?? result.Exception;
                    // The inner exception is checked first; timeouts and cancellations are logged
                    // as warnings, and other errors with full details.
                    if (ex is TimeoutException || ex is OperationCanceledException)
                    {
                        m_Log.Warn(ex.Message);
                    }
                    else
                    {
                        m_Log.Error("Could not get confirmation due to error:", ex);
                    }
                }
            }

            try
            {
                if (!confirmed)
                {
                    m_Log.WarnFormat("    No confirmation acquired for {0}. Ignored!", ea.BasicProperties.CorrelationId);
                    // Returning here still runs the outer finally, which acks and so drops the
                    // unconfirmed task.
                    return;
                }

                m_Log.Info("Preparing task to start executing...");
                // Set before the worker runs, because the command handler, SendPartialResult and
                // ReportProgress read these fields while it executes.
                m_ProcessingId = ea.BasicProperties.CorrelationId;
                m_ReplyTo = ea.BasicProperties.ReplyTo;

                try
                {
                    bool acceptPartialResult = false, acceptProgress = false;
                    // Only the presence of the header keys counts; their values are ignored.
                    if (ea.BasicProperties.Headers != null)
                    {
                        if (ea.BasicProperties.Headers.ContainsKey(RPCStatusEnum.PartResult.ToString()))
                        {
                            m_Log.Info("Accepted partial results");
                            acceptPartialResult = true;
                        }
                        if (ea.BasicProperties.Headers.ContainsKey(RPCStatusEnum.Progress.ToString()))
                        {
                            m_Log.InfoFormat("Accepted progress");
                            acceptProgress = true;
                        }
                    }
                    m_Log.InfoFormat("Creating Binding:{0} with exchange {1} filtered by {2}...", m_CommandChannelQueueName, CommandExchangeName, m_ProcessingId);
                    // On a direct exchange, only commands whose routing key equals this task id
                    // reach the command queue; the binding is removed in the finally below.
                    m_CommandConsumer.Model.QueueBind(queue: m_CommandChannelQueueName, exchange: CommandExchangeName, routingKey: m_ProcessingId, arguments: null);

                    TR taskResult;
                    try
                    {
                        m_Log.InfoFormat("Notify the client ({0}) the task {1} execution started...", m_ReplyTo, m_ProcessingId);
                        replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
                        replyProps.CorrelationId = ToCorrelationId(m_ProcessingId);
                        replyProps.MessageId = RPCStatusEnum.Started.ToString();
                        replyProps.ReplyTo = m_CallBackQueueName;
                        replyProps.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());
                        // The default exchange with the client's queue name as routing key
                        // delivers straight to that queue. A failed Started notice is logged and
                        // the task still runs.
                        m_CallBackConsumer.Model.BasicPublish("", m_ReplyTo, replyProps, ReadOnlyMemory<byte>.Empty);
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Could not Notify. Ignore the error and continue.", ex);
                    }

                    // A token source left over from an earlier task is cancelled and disposed
                    // before a fresh one is made; errors are swallowed.
                    if (m_Cts != null)
                    {
                        try
                        {
                            if (!m_Cts.IsCancellationRequested)
                            {
                                m_Cts?.Cancel();
                            }
                            m_Cts?.Dispose();
                        }
                        catch { }
                    }
                    m_Cts = new CancellationTokenSource();

                    m_Log.Info("Deserializing the task...");
                    taskResult = default(TR);
                    // The body comes from the client's confirmation reply, so a client that
                    // confirms must send the task there. Deserialize returns null on bad input,
                    // which the next check reports as Failed.
                    var message = Tools.Deserialize<T>(result.ContentEncoding, result.Body, m_SerializerSettings);
                    if (message == null)
                    {
                        throw new Exception("Desearialized message is null");
                    }
                    else
                    {
                        m_Log.Info("Avaiting execution...");

                        message.TaskId = m_ProcessingId;
                        message.CancellationToken = m_Cts.Token;
                        // Uses the caller's synchronization context when one exists, otherwise the
                        // current scheduler.
                        message.TaskScheduler = (SynchronizationContext.Current == null) ? TaskScheduler.Current : TaskScheduler.FromCurrentSynchronizationContext();

                        // The consumer thread blocks until the worker finishes; the worker
                        // receives SendPartialResult and ReportProgress only if the client asked
                        // for them.
                        taskResult = Task.Run(async () =>
                        {
                            return await m_Worker(message, acceptPartialResult ? new Predicate<TR>(SendPartialResult) : null, acceptProgress ? new Action<TP>(ReportProgress) : null).ConfigureAwait(false);
                        }).GetAwaiter().GetResult();

                        // A null result, possible only for a reference or nullable TR, is reported
                        // to the client as Failed.
                        if (taskResult == null)
                        {
                            throw new Exception("Task execution Result is empty");
                        }

                        try
                        {
                            m_Log.Info("Serializing task result ...");
                            // The result is sent as deflated JSON; ContentEncoding "Deflate" tells
                            // Tools.Deserialize on the receiving side to inflate it.
                            var resultBytes = Tools.ZipStr(JsonConvert.SerializeObject(taskResult, Formatting.None, m_SerializerSettings));
                            m_Log.InfoFormat("Sending result ({0} bytes) back to the Client ({1})", resultBytes.Length, m_ReplyTo);
                            replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
                            replyProps.CorrelationId = ToCorrelationId(m_ProcessingId);
                            replyProps.MessageId = RPCStatusEnum.Completed.ToString();
                            replyProps.ReplyTo = m_CallBackQueueName;
                            replyProps.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());
                            // Only the short type name is sent, while the failure path sends the
                            // exception's full name.
                            replyProps.ContentType = typeof(TR).Name;
                            replyProps.ContentEncoding = "Deflate";
                            m_CallBackConsumer.Model.BasicPublish("", m_ReplyTo, replyProps, resultBytes);
                        }
                        catch (Exception ex)
                        {
                            m_Log.ErrorFormat("Could not send task result to {0}", m_ReplyTo, ex);
                            // Rethrown so that the catch below sends a Failed reply.
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_Log.Error("RPC_Task_Received", ex);
                    try
                    {
                        m_Log.Warn("Serializing exeption ...");
                        // The exception is serialized with the same settings and compressed, and
                        // its full type name goes into ContentType. If this publish fails too, the
                        // error is only logged.
                        var exBytes = Tools.ZipStr(JsonConvert.SerializeObject(ex, Formatting.None, m_SerializerSettings));
                        m_Log.WarnFormat("Sending exception ({0} bytes) back to the Client", exBytes.Length);
                        replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
                        replyProps.CorrelationId = ToCorrelationId(m_ProcessingId);
                        replyProps.MessageId = RPCStatusEnum.Failed.ToString();
                        replyProps.ReplyTo = m_CallBackQueueName;
                        replyProps.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());
                        replyProps.ContentType = ex.GetType().FullName;
                        replyProps.ContentEncoding = "Deflate";
                        m_CallBackConsumer.Model.BasicPublish("", m_ReplyTo, replyProps, exBytes);
                    }
                    catch (Exception ex2)
                    {
                        m_Log.ErrorFormat("Could not send exception back to {0}", m_ReplyTo, ex2);
                    }
                }
                finally
                {
                    // Disposing and nulling here makes a later CANCEL a no-op, because the command
                    // handler uses m_Cts?.
                    m_Cts?.Dispose();
                    m_Cts = null;
                    m_Log.InfoFormat("Removing Binding:{0} with exchange {1} filtered by {2}...", m_CommandChannelQueueName, CommandExchangeName, m_ProcessingId);
                    try
                    {
                        // Removes the task-id binding, so commands for a finished task no longer
                        // reach this server.
                        m_CommandConsumer.Model.QueueUnbind(queue: m_CommandChannelQueueName, exchange: CommandExchangeName, routingKey: m_ProcessingId, arguments: null);
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Could not unbind the queue", ex);
                    }
                }
            }
            finally
            {
                m_Log.Info("Finalizing the task and remove it from the work task queue");
                // Clearing these makes SendPartialResult and ReportProgress no-ops and the command
                // handler ignore every command until the next task starts.
                m_ProcessingId = m_ReplyTo = string.Empty;
                try
                {
                    // Acked last, so the task leaves the work queue only after it is fully
                    // handled; an unacked delivery goes back to the queue when its channel closes.
                    m_WorkConsumer.Model.BasicAck(ea.DeliveryTag, false);
                }
                catch (Exception ex)
                {
                    m_Log.FatalFormat("Could not send task completion acknowledgement for task {0} ({1})", ea.BasicProperties.CorrelationId, ea.DeliveryTag, ex);
                }
            }
        }

        /// <summary>
        /// Acts only when the first part of the parsed correlation id equals the running task's id;
        /// otherwise it returns without logging.
        /// </summary>
        private void RPC_Command_Received(object sender, BasicDeliverEventArgs ea)
        {
            var id = FromCorrelationId(ea.BasicProperties.CorrelationId);
            if (string.IsNullOrEmpty(m_ProcessingId) || !m_ProcessingId.Equals(id.Item1))
            {
                return;
            }

            m_Log.WarnFormat("[{2}] Received command: {0} - {1}", ea.BasicProperties.MessageId, System.Text.Encoding.UTF8.GetString(ea.Body.ToArray()), m_ProcessingId);
            // Only CANCEL has an effect; other commands are just logged.
            // The task may end and dispose its token source at the same moment; that CANCEL is
            // then late and dropped.
            if (ea.BasicProperties.MessageId == "CANCEL")
            {
                try
                {
                    m_Cts?.Cancel();
                }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Returns false when no task is running, when the reply queue is unknown, or when
        /// publishing fails, and true once the partial result is published, so the worker can see
        /// whether it was sent.
        /// </summary>
        private bool SendPartialResult(TR result)
        {
            if (string.IsNullOrEmpty(m_ProcessingId) || string.IsNullOrEmpty(m_ReplyTo))
            {
                return false;
            }

            try
            {
                m_Log.Info("Serializing partial task result ...");
                var resultBytes = Tools.ZipStr(JsonConvert.SerializeObject(result, Formatting.None, m_SerializerSettings));
                m_Log.InfoFormat("Sending partial result ({0} bytes) back to the Client ({1})", resultBytes.Length, m_ReplyTo);
                var replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
                replyProps.CorrelationId = ToCorrelationId(m_ProcessingId);
                replyProps.MessageId = RPCStatusEnum.PartResult.ToString();
                replyProps.ReplyTo = m_CallBackQueueName;
                replyProps.Timestamp = new AmqpTimestamp(DateTime.Now.ToFileTimeUtc());
                replyProps.ContentType = typeof(TR).Name;
                replyProps.ContentEncoding = "Deflate";
                m_CallBackConsumer.Model.BasicPublish("", m_ReplyTo, replyProps, resultBytes);
                return true;
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Could not send partial result to {0}", m_ReplyTo, ex);
                return false;
            }
        }

        /// <summary>
        /// Progress is sent as plain UTF-8 JSON with no ContentEncoding, so Tools.Deserialize reads
        /// it uncompressed. Null progress and an idle server are ignored, and a send failure is
        /// only logged, so reporting never interrupts the worker.
        /// </summary>
        private void ReportProgress(TP progressInfo)
        {
            if (string.IsNullOrEmpty(m_ProcessingId) || string.IsNullOrEmpty(m_ReplyTo) || progressInfo == null)
            {
                return;
            }

            try
            {
                var info = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(progressInfo, Formatting.None, m_SerializerSettings));
                m_Log.DebugFormat("Sending progress: {0} bytes to {1} ...", info.Length, m_ReplyTo);
                var replyProps = m_CallBackConsumer.Model.CreateBasicProperties();
                replyProps.CorrelationId = ToCorrelationId(m_ProcessingId);
                replyProps.MessageId = RPCStatusEnum.Progress.ToString();
                m_CallBackConsumer.Model.BasicPublish("", m_ReplyTo, replyProps, info);
            }
            catch (Exception ex)
            {
                m_Log.Error("Could not send progress", ex);
            }
        }
    }
}
