/*
 * Checks the library's helpers one rule at a time: Tools compression, decoding and its type-name
 * registry; JsonInterfaceConverter's mapping of interfaces; the WaitAsync extension on
 * TaskCompletionSource; CommModel's parsing of MessageId; and ReplyBackAndWait on an RPCBase that
 * was never connected. Only that last test needs a reachable broker, for TryConnectFast and a
 * channel to build properties.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RaldaNo.TDMessage.RabbitMQ.Examples.Worker;
using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RaldaNo.TDMessage.RabbitMQ.Tests
{
    public class RulesTests
    {
        public class ProgressHolder
        {
            /// <summary>
            /// Declared as the interface, so Json.NET cannot create it without a converter naming a
            /// concrete type.
            /// </summary>
            public IRPCProgress Progress { get; set; }
        }

        /// <summary>
        /// Lets a test call ReplyBackAndWait, as a subclass of RPCBase does.
        /// </summary>
        private class Requester : RPCBase
        {
            /// <summary>
            /// Passes the queue name "requests" to the base. Connect is never called on this
            /// requester.
            /// </summary>
            public Requester(IPersistentConnection connection) : base(connection, "requests")
            {
            }

            /// <summary>
            /// Left empty, since no delivery reaches this requester in these tests.
            /// </summary>
            protected override void CallBackConsumer_Received(object model, BasicDeliverEventArgs ea)
            {
            }

            public Task<CommModel> Ask(IBasicProperties props)
            {
                return ReplyBackAndWait("replies", props);
            }
        }

        [Fact]
        public void Tools_ZipDeserializeAndTypeNames()
        {
            // Text outside ASCII must come through ZipStr and UnZipStr unchanged.
            Assert.Equal("chào thế giới", Tools.UnZipStr(Tools.ZipStr("chào thế giới")));

            var json = "{\"text\":\"A B\",\"count\":2}";
            Assert.Equal(2, Tools.Deserialize<WordsResult>(null, Encoding.UTF8.GetBytes(json)).Count);
            Assert.Equal("A B", Tools.Deserialize<WordsResult>("Deflate", Tools.ZipStr(json)).Text);
            // A null body and JSON that fails to parse both give null rather than an exception.
            Assert.Null(Tools.Deserialize<WordsResult>("Deflate", null));
            Assert.Null(Tools.Deserialize<WordsResult>(null, Encoding.UTF8.GetBytes("{broken")));

            // Registers an alias for a type, which Tools.GetType then resolves. RpcServerTests
            // reads exception types from ContentType through the same lookup.
            Tools.AssignMessageTypeProxy(typeof(WordsResult), "words-result");
            Assert.Equal(typeof(WordsResult), Tools.GetType("words-result"));
        }

        [Fact]
        public void JsonInterfaceConverter_ReadsMappedInterfaces()
        {
            var converter = new JsonInterfaceConverter();
            converter.TypeMatches[typeof(IRPCProgress)] = typeof(WordsProgress);

            var holder = JsonConvert.DeserializeObject<ProgressHolder>("{\"progress\":{\"progress\":40}}", converter);
            Assert.Equal(40, Assert.IsType<WordsProgress>(holder.Progress).Progress);
            // The mapped concrete type itself is not claimed by the converter.
            Assert.False(converter.CanConvert(typeof(WordsProgress)));
        }

        [Fact]
        public async Task WaitAsync_ResultTimeoutAndCancellation()
        {
            var answered = new TaskCompletionSource<int>();
            answered.SetResult(5);
            // A source that has already completed returns its result within the 1000 ms limit.
            Assert.Equal(5, await answered.WaitAsync(CancellationToken.None, 1000));

            var silent = new TaskCompletionSource<int>();
            // With the third argument true, the timeout also faults the source itself with
            // TimeoutException, as its Task.Exception shows.
            await Assert.ThrowsAsync<TimeoutException>(() => silent.WaitAsync(CancellationToken.None, 50, true));
            Assert.IsType<TimeoutException>(silent.Task.Exception.InnerException);

            using (var cts = new CancellationTokenSource(50))
                await Assert.ThrowsAsync<OperationCanceledException>(() => new TaskCompletionSource<int>().WaitAsync(cts.Token));
        }

        [Fact]
        public void ReplyBackAndWait_EndsWhenThePublishFails()
        {
            using (var connection = new PersistentConnection(new ConnectionFactory()))
            using (var requester = new Requester(connection))
            {
                Assert.True(connection.TryConnectFast());
                using (var channel = connection.CreateModel())
                {
                    // Connect is not called, so the requester has no channel to publish on.
                    var props = channel.CreateBasicProperties();
                    props.CorrelationId = "c1";
                    var reply = requester.Ask(props);
                    // The task ends within 5 s with Exception set in its CommModel, instead of
                    // hanging or faulting.
                    Assert.True(reply.Wait(TimeSpan.FromSeconds(5)));
                    Assert.NotNull(reply.Result.Exception);
                }
            }
        }

        [Fact]
        public void CommModel_MessageIdSetsStatus()
        {
            var model = new CommModel { MessageId = "confirmed" };
            // MessageId "confirmed" maps to Confirmed despite the lower case.
            Assert.Equal(RPCStatusEnum.Confirmed, model.Status);
            model.MessageId = "NoSuchStatus";
            // A name with no matching status leaves the earlier status in place.
            Assert.Equal(RPCStatusEnum.Confirmed, model.Status);
        }
    }
}
