using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;

namespace RaldaNo.TDMessage.RabbitMQ.Examples.Worker
{
    /// <summary>
    /// Hosts one RPCServer on the service queue named in the "RabbitMQ" settings until the host
    /// is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var host = Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices(PersistentConnection.ConfigureServices)
                .Build())
            {
                var connection = host.Services.GetRequiredService<IPersistentConnection>();
                var settings = host.Services.GetRequiredService<IOptions<RPCSettings>>().Value;
                using (var server = new RPCServer<WordsTask, WordsResult, WordsProgress>(connection, settings.ServiceQueue, WordsWorker.Run))
                {
                    server.Connect();
                    // Start and WaitForShutdown leave the host, and so the connection, undisposed
                    // until the server is disposed.
                    host.Start();
                    host.WaitForShutdown();
                }
            }
        }
    }
}
