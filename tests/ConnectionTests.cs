/*
 * Exercises PersistentConnection against a running broker: its registration by ConfigureServices,
 * opening channels with TryConnectFast, disposal, two TryConnect calls racing, and the errors when
 * nothing listens on the port. SlowFactory, built by DispatchProxy, sits between
 * PersistentConnection and a real ConnectionFactory. It holds the first connection attempt open
 * and records every connection actually made, so the race test can count them. The tests that use
 * a plain ConnectionFactory reach the broker through its default host, port and credentials.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RaldaNo.TDMessage.RabbitMQ.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Hands on to a real ConnectionFactory, opening each connection slowly, and keeps them so
        /// a test can count them.
        /// </summary>
        public class SlowFactory : DispatchProxy
        {
            /// <summary>
            /// Every call the proxy receives is forwarded to this factory, so connections use the
            /// ConnectionFactory defaults.
            /// </summary>
            public readonly IConnectionFactory Factory = new ConnectionFactory();
            public readonly List<IConnection> Opened = new List<IConnection>();
            /// <summary>
            /// Set as soon as a call enters the proxy. The half-second sleep that follows keeps
            /// that attempt in progress while a second caller is started.
            /// </summary>
            public readonly ManualResetEventSlim Opening = new ManualResetEventSlim();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                Opening.Set();
                Thread.Sleep(500);
                var connection = (IConnection)targetMethod.Invoke(Factory, args);
                // Locked because calls can arrive on more than one thread. The number of entries
                // is what the race test asserts on.
                lock (Opened)
                    Opened.Add(connection);
                return connection;
            }
        }

        [Fact]
        public void ConfigureServices_BindsSettingsAndOneConnection()
        {
            var section = new Dictionary<string, string>
            {
                ["RabbitMQ:Host"] = "localhost",
                ["RabbitMQ:BrokerName"] = "/",
                ["RabbitMQ:User"] = "guest",
                ["RabbitMQ:Password"] = "guest",
                ["RabbitMQ:ServiceQueue"] = "settings-queue",
                ["RabbitMQ:ClientQueues:main"] = "client-queue",
            };
            using (var host = Host.CreateDefaultBuilder()
                .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(section))
                .ConfigureServices(PersistentConnection.ConfigureServices)
                .Build())
            {
                var connection = host.Services.GetRequiredService<IPersistentConnection>();
                // Resolving twice from the root provider returns the same instance, so the whole
                // host shares one connection.
                Assert.Same(connection, host.Services.GetRequiredService<IPersistentConnection>());
                Assert.True(connection.TryConnectFast());

                var settings = host.Services.GetRequiredService<IOptions<RPCSettings>>().Value;
                Assert.Equal("settings-queue", settings.ServiceQueue);
                // ClientQueues binds as a dictionary keyed by each child name under
                // "RabbitMQ:ClientQueues", here "main".
                Assert.Equal("client-queue", settings.ClientQueues["main"]);
            }
        }

        [Fact]
        public void TryConnectFast_OpensChannelsUntilDisposed()
        {
            var connection = new PersistentConnection(new ConnectionFactory());
            Assert.True(connection.TryConnectFast());
            using (var channel = connection.CreateModel())
                Assert.True(channel.IsOpen);

            connection.Dispose();
            // IsConnected turns false once the connection is disposed.
            Assert.False(connection.IsConnected);
        }

        [Fact]
        public void TryConnect_FromTwoThreadsOpensOneConnection()
        {
            var proxy = DispatchProxy.Create<IConnectionFactory, SlowFactory>();
            var factory = (SlowFactory)(object)proxy;
            using (var connection = new PersistentConnection(proxy))
            {
                var first = Task.Run(() => connection.TryConnect());
                // Waiting on Opening makes the second TryConnect start while the first is still
                // inside the factory's 500 ms sleep, so the two calls overlap.
                factory.Opening.Wait();
                var second = Task.Run(() => connection.TryConnect());
                Assert.True(first.Result && second.Result);
                // A single entry means the second caller reused the first connection, even though
                // both calls return true.
                Assert.Single(factory.Opened);
            }
            // Disposes every connection the factory opened, whatever PersistentConnection's
            // Dispose did with them.
            factory.Opened.ForEach(opened => opened.Dispose());
        }

        [Fact]
        public void ConnectionErrors()
        {
            // Port 0 makes the OS pick a free port. Stopping the listener right away leaves that
            // port with nothing listening, so the connection attempt below is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var connection = new PersistentConnection(new ConnectionFactory { Port = freePort }))
            {
                // Before any connect, CreateModel throws InvalidOperationException rather than
                // connecting on demand.
                Assert.Throws<InvalidOperationException>(() => connection.CreateModel());
                // TryConnectFast lets the client's BrokerUnreachableException escape instead of
                // returning false.
                Assert.Throws<BrokerUnreachableException>(() => connection.TryConnectFast());
            }
        }
    }
}
