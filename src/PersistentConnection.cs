/*
 * Keeps one RabbitMQ connection open and re-opens it after failures. TryConnect and TryConnectFast
 * share a lock and retry CreateConnection with Polly; on success they subscribe to the
 * connection's shutdown, callback-exception and blocked events, whose handlers call TryConnect
 * again unless the object was disposed. DisconnectionTime, set on shutdown, turns a later
 * successful connect into an OnReconnected notification. ConfigureServices binds the "RabbitMQ"
 * section and registers the class as a singleton IPersistentConnection built from those settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Events;
using RaldaNo.Logger;
using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace RaldaNo.TDMessage.RabbitMQ
{
    public class PersistentConnection : IPersistentConnection
    {
        private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType, null);
        /// <summary>
        /// Serializes connect attempts: TryConnect blocks on it, while TryConnectFast gives up if
        /// another thread holds it.
        /// </summary>
        private readonly object m_SyncRoot = new object();
        private readonly IConnectionFactory m_ConnectionFactory;
        private readonly int m_RetryCount;
        private IConnection m_Connection;
        private bool m_Disposed;
        public string Id { get; } = Guid.NewGuid().ToString();
        public event EventHandler OnDisconnected;
        public event EventHandler OnReconnected;
        /// <summary>
        /// Stays null until the first shutdown event, so OnReconnected is not raised for the very
        /// first connection.
        /// </summary>
        public DateTime? DisconnectionTime { get; private set; }
        public DateTime? ConnectionTime { get; private set; }
        public bool IsConnected
        {
            // False once disposed, before any connection exists, and whenever the current
            // connection reports closed.
            get { return !m_Disposed && (m_Connection?.IsOpen ?? false); }
        }

        public PersistentConnection(IConnectionFactory connectionFactory, int retryCount = 1000)
        {
            if (connectionFactory == null)
                throw new ArgumentNullException(nameof(connectionFactory));

            m_ConnectionFactory = connectionFactory;
            m_RetryCount = retryCount;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (m_Disposed)
                return;
            // Set first, so repeated Dispose calls return early and the event handlers stop trying
            // to reconnect.
            m_Disposed = true;

            try
            {
                m_Log.InfoFormat("Persistent connection to '{0}:{1}' is closing and disposing", m_Connection?.Endpoint?.HostName, m_Connection?.Endpoint?.Port);
                Disconnect();
                m_Connection?.Dispose();
            }
            catch (IOException ex)
            {
                m_Log.Fatal(ex.ToString());
            }
        }

        /// <inheritdoc/>
        public IModel CreateModel()
        {
            // Callers must have connected through TryConnect or TryConnectFast first; otherwise
            // this throws.
            if (!IsConnected)
                throw new InvalidOperationException("No RabbitMQ connections are available to perform this action");

            return m_Connection.CreateModel();
        }

        /// <summary>
        /// Get retry interval
        /// </summary>
        /// <param name="retryAttempt"></param>
        /// <returns></returns>
        private TimeSpan GetRetryInterval(int retryAttempt)
        {
            // Polly numbers attempts from 1: attempts 1-3 back off exponentially (2s, 4s, 8s), 4-9
            // grow linearly (4 gives 10s, 9 gives 60s), 10-19 wait 2 minutes and 20 onward wait 5
            // minutes.
            if (retryAttempt >= 4)
            {
                if (retryAttempt >= 10)
                {
                    if (retryAttempt >= 20)
                    {
                        return TimeSpan.FromMinutes(5);
                    }
                    else
                        return TimeSpan.FromMinutes(2);
                }
                return TimeSpan.FromSeconds(10 + ((retryAttempt-4) * 10));
            }
            else
                return TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
        }

        public bool TryConnectFast()
        {
            if (IsConnected)
                return true;

            m_Log.Info("RabbitMQ Client is trying to connect");

            // Returns false at once if another thread is connecting, instead of waiting for it as
            // TryConnect does.
            if (!Monitor.TryEnter(m_SyncRoot))
                return false;
            try
            {
                // Detaches the handlers from the old connection so its late events cannot start
                // another reconnect.
                if (m_Connection != null)
                {
                    m_Connection.ConnectionShutdown -= OnConnectionShutdown;
                    m_Connection.CallbackException -= OnCallbackException;
                    m_Connection.ConnectionBlocked -= OnConnectionBlocked;
                }

                // Three quick retries waiting 200, 400 and 600 ms; other exception types, or the
                // fourth failure, propagate to the caller after the lock is released in finally.
                Policy
                    .Handle<SocketException>()
                    .Or<BrokerUnreachableException>()
                    .WaitAndRetry(3, retryAttempt => TimeSpan.FromMilliseconds(retryAttempt * 200), (ex, time) =>
                    {
                        m_Log.WarnFormat("RabbitMQ Client could not connect. Retrying in {0:n1}s", time.TotalSeconds);
                    }
                    )
                    .Execute(() => m_Connection = m_ConnectionFactory.CreateConnection());

                // A connection returned without an exception may already be closed; handlers are
                // attached only to an open one.
                if (IsConnected)
                {
                    m_Connection.ConnectionShutdown += OnConnectionShutdown;
                    m_Connection.CallbackException += OnCallbackException;
                    m_Connection.ConnectionBlocked += OnConnectionBlocked;

                    ConnectionTime = DateTime.Now;
                    m_Log.InfoFormat("RabbitMQ Client acquired a persistent connection to '{0}' and is subscribed to failure events", m_Connection.Endpoint.HostName);
                    // DisconnectionTime is never cleared, so after the first shutdown every later
                    // successful connect raises OnReconnected.
                    if (DisconnectionTime.HasValue && OnReconnected != null)
                        OnReconnected(this, EventArgs.Empty);
                    return true;
                }
                else
                {
                    m_Log.Fatal("RabbitMQ connections could not be created and opened");
                    return false;
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRoot);
            }
        }

        public bool TryConnect()
        {
            if (IsConnected)
                return true;

            m_Log.Info("RabbitMQ Client is trying to connect");

            // Threads that lose the race wait here and return once the winner has connected.
            lock (m_SyncRoot)
            {
                // Rechecked inside the lock, since the thread that held it may already have
                // connected.
                if (IsConnected)
                    return true;

                if (m_Connection != null)
                {
                    m_Connection.ConnectionShutdown -= OnConnectionShutdown;
                    m_Connection.CallbackException -= OnCallbackException;
                    m_Connection.ConnectionBlocked -= OnConnectionBlocked;
                }

                // Retries up to m_RetryCount times (1000 by default) with GetRetryInterval waits,
                // so this call can block for many hours while holding the lock.
                Policy
                    .Handle<SocketException>()
                    .Or<BrokerUnreachableException>()
                    .WaitAndRetry(m_RetryCount, retryAttempt => GetRetryInterval(retryAttempt), (ex, time) =>
                    {
                        m_Log.WarnFormat("RabbitMQ Client could not connect. Retrying in {0:n1}s", time.TotalSeconds);
                    }
                    )
                    .Execute(() => m_Connection = m_ConnectionFactory.CreateConnection());

                if (IsConnected)
                {
                    m_Connection.ConnectionShutdown += OnConnectionShutdown;
                    m_Connection.CallbackException += OnCallbackException;
                    m_Connection.ConnectionBlocked += OnConnectionBlocked;

                    ConnectionTime = DateTime.Now;
                    m_Log.InfoFormat("RabbitMQ Client acquired a persistent connection to '{0}' and is subscribed to failure events", m_Connection.Endpoint.HostName);
                    if (DisconnectionTime.HasValue && OnReconnected != null)
                        OnReconnected(this, EventArgs.Empty);
                    return true;
                }
                else
                {
                    m_Log.Fatal("RabbitMQ connections could not be created and opened");
                    return false;
                }
            }
        }

        public void Disconnect()
        {
            try
            {
                // Handlers are removed before closing so the shutdown caused by Close does not
                // trigger a reconnect.
                if (m_Connection != null)
                {
                    m_Connection.ConnectionShutdown -= OnConnectionShutdown;
                    m_Connection.CallbackException -= OnCallbackException;
                    m_Connection.ConnectionBlocked -= OnConnectionBlocked;
                }

                if (IsConnected)
                {
                    m_Connection.Close();
                }
            }
            catch(IOException ex)
            {
                m_Log.Fatal(ex.ToString());
            }
        }

        private void OnConnectionBlocked(object sender, ConnectionBlockedEventArgs e)
        {
            if (m_Disposed)
                return;

            m_Log.Warn("A RabbitMQ connection is shutdown. Trying to re-connect...");

            // Handled like a shutdown, but TryConnect returns at once while the blocked connection
            // is still open.
            TryConnect();
        }

        private void OnCallbackException(object sender, CallbackExceptionEventArgs e)
        {
            if (m_Disposed)
                return;

            m_Log.WarnFormat("A RabbitMQ connection throw exception: {0}. Trying to re-connect...", e?.Detail);

            TryConnect();
        }

        private void OnConnectionShutdown(object sender, ShutdownEventArgs reason)
        {
            if (m_Disposed)
                return;

            // Recorded before notifying so OnDisconnected handlers can read it and the next
            // successful connect raises OnReconnected.
            DisconnectionTime = DateTime.Now;
            m_Log.WarnFormat("A RabbitMQ connection is on shutdown. Reason: {0}. Trying to re-connect...", reason?.ReplyText ?? "Unknown");
            OnDisconnected?.Invoke(this, EventArgs.Empty);

            TryConnect();
        }

        public static void ConfigureServices(HostBuilderContext builderContext, IServiceCollection services)
        {
            var configurationRoot = builderContext.Configuration;
            // Both settings classes bind from the same "RabbitMQ" section.
            services.Configure<ConnectionSettings>(configurationRoot.GetSection("RabbitMQ"));
            services.Configure<RPCSettings>(configurationRoot.GetSection("RabbitMQ"));
            // Created lazily on first resolve; no connection is opened until TryConnect or
            // TryConnectFast is called.
            services.AddSingleton<IPersistentConnection>(sp =>
            {
                var settings = sp.GetRequiredService<IOptions<ConnectionSettings>>().Value;
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PersistentConnection>>().LogInformation("Creating PersistentConnection to {mHost}:{mPort} - {mBrokerName} ...", settings.Host, settings.Port, settings.BrokerName);

                // BrokerName becomes the AMQP virtual host; Port falls back to 5672 when not
                // configured.
                var factory = new ConnectionFactory()
                {
                    VirtualHost = settings.BrokerName,
                    HostName = settings.Host,
                    Port = settings.Port,
                    UserName = settings.User,
                    Password = settings.Password

                };

                // The configured RetryCount bounds how many times TryConnect retries.
                return new PersistentConnection(factory, settings.RetryCount);
            });

        }
    }
}
