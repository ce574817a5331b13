/*
 * Runs RPCServer with WordsWorker against a live broker and checks the sequence of replies a
 * client sees for each task. The client sends a task id and receives ReadyToProcess. It answers
 * Confirmed with the task body, then reads Started, any PartResult and Progress replies, and a
 * closing Completed or Failed. Each of these carries the task id plus "~" as its CorrelationId.
 * xUnit makes a new class instance per test, so each test has its own connection and queue. The
 * assembly turns off parallel test runs, so the test that closes all broker connections never
 * overlaps another.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RaldaNo.TDMessage.RabbitMQ.Examples.Worker;
using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaNo.TDMessage.RabbitMQ.Tests
{
    /// <summary>
    /// The library's RPCServer over a PersistentConnection, on a queue of its own per test, against
    /// the broker that scripts/start-broker.sh starts.
    /// </summary>
    public class RpcServerTests : IDisposable
    {
        /// <summary>
        /// Disposed in Dispose after every test. The Guid keeps one test's queue apart from any
        /// other's.
        /// </summary>
        private readonly PersistentConnection m_Connection = new PersistentConnection(new ConnectionFactory());
        private readonly string m_Queue = "test-" + Guid.NewGuid();

        public void Dispose()
        {
            m_Connection.Dispose();
        }

        /// <summary>
        /// A null worker means WordsWorker.Run. The server is connected before it is handed back,
        /// and the caller owns and disposes it.
        /// </summary>
        private RPCServer<WordsTask, WordsResult, WordsProgress> StartServer(Func<WordsTask, Predicate<WordsResult>, Action<WordsProgress>, Task<WordsResult>> worker = null)
        {
            var server = new RPCServer<WordsTask, WordsResult, WordsProgress>(m_Connection, m_Queue, worker ?? WordsWorker.Run);
            server.Connect();
            return server;
        }

        /// <summary>
        /// Bodies sent with ContentEncoding "Deflate" are the JSON deflated by Tools.ZipStr.
        /// Anonymous objects give lower-case names such as words; Json.NET matches them to
        /// WordsTask.Words without regard to case.
        /// </summary>
        private static byte[] Deflated(object task)
        {
            return Tools.ZipStr(JsonConvert.SerializeObject(task));
        }

        /// <summary>
        /// Sends a task, confirms it with the given body and returns every reply up to Completed or
        /// Failed.
        /// </summary>
        private List<(IBasicProperties Props, byte[] Body)> RunTask(RpcTestClient client, string taskId, byte[] body, string contentEncoding, params string[] headers)
        {
            client.Send(m_Queue, taskId, headers);
            // The first wait allows 60 s; later replies use the 30 s default of Next.
            var ready = client.Next(60);
            Assert.Equal("ReadyToProcess", ready.Props.MessageId);
            client.Answer(ready, "Confirmed", body, contentEncoding);
            var replies = new List<(IBasicProperties Props, byte[] Body)>();
            (IBasicProperties Props, byte[] Body) reply;
            do
            {
                reply = client.Next();
                // Every reply after the confirmation must carry the task id with a trailing "~". A
                // reply for any other task fails the test here.
                Assert.Equal(taskId + "~", reply.Props.CorrelationId);
                replies.Add(reply);
            }
            while (reply.Props.MessageId != "Completed" && reply.Props.MessageId != "Failed");
            return replies;
        }

        private void AssertCompletes(RpcTestClient client, string taskId)
        {
            // No headers are sent, so the worker gets no callbacks. The words "one" and "two" must
            // come back as "ONE TWO" in the last reply.
            var replies = RunTask(client, taskId, Deflated(new { words = new[] { "one", "two" } }), "Deflate");
            Assert.Equal("Started", replies[0].Props.MessageId);
            var completed = replies[replies.Count - 1];
            Assert.Equal("Completed", completed.Props.MessageId);
            Assert.Equal("ONE TWO", Tools.Deserialize<WordsResult>(completed.Props.ContentEncoding, completed.Body).Text);
        }

        /// <summary>
        /// The failed reply's ContentType names the exception type, resolved through Tools.GetType.
        /// The body is that exception as deflated JSON, inflated with UnZipStr and deserialized as
        /// that type.
        /// </summary>
        private static Exception ReadFailure((IBasicProperties Props, byte[] Body) failed)
        {
            Assert.Equal("Failed", failed.Props.MessageId);
            var type = Tools.GetType(failed.Props.ContentType);
            Assert.NotNull(type);
            var exception = (Exception)JsonConvert.DeserializeObject(Tools.UnZipStr(failed.Body), type);
            Assert.IsType(type, exception);
            return exception;
        }

        [Fact]
        public void Task_EndToEnd()
        {
            using (var server = StartServer())
            using (var client = new RpcTestClient())
            {
                // With both headers, each word yields a PartResult and then a Progress. After
                // "hello" the partial text is "HELLO" and the progress is 1*100/2 = 50. After
                // "world" the text is "HELLO WORLD" and the progress is 100.
                var replies = RunTask(client, "t1", Deflated(new { words = new[] { "hello", "world" } }), "Deflate", "PartResult", "Progress");
                Assert.Equal(new[] { "Started", "PartResult", "Progress", "PartResult", "Progress", "Completed" }, replies.ConvertAll(r => r.Props.MessageId));
                Assert.Equal("HELLO", Tools.Deserialize<WordsResult>("Deflate", replies[1].Body).Text);
                // Progress is read with a null encoding, that is as plain JSON, while the partial
                // result above is deflated.
                Assert.Equal(50, Tools.Deserialize<WordsProgress>(null, replies[2].Body).Progress);
                // The final result is decoded with whatever ContentEncoding the Completed reply
                // declares.
                var result = Tools.Deserialize<WordsResult>(replies[5].Props.ContentEncoding, replies[5].Body);
                Assert.Equal("HELLO WORLD", result.Text);
                Assert.Equal(2, result.Count);

                // Without the headers the worker gets no callbacks, so nothing comes between.
                replies = RunTask(client, "t2", Deflated(new { words = new[] { "hello" } }), "Deflate");
                Assert.Equal(new[] { "Started", "Completed" }, replies.ConvertAll(r => r.Props.MessageId));
            }
        }

        [Fact]
        public void Failures_ComeBackAsFailed()
        {
            // The word "none" makes this worker return a null result, to reach the server's
            // empty-result path. Every other task goes on to WordsWorker.Run.
            using (var server = StartServer((task, sendPartialResult, reportProgress) =>
                task.Words?.Contains("none") == true ? Task.FromResult<WordsResult>(null) : WordsWorker.Run(task, sendPartialResult, reportProgress)))
            using (var client = new RpcTestClient())
            {
                // Sent as plain UTF-8 JSON with no encoding. The empty list makes WordsWorker
                // throw ArgumentException, which comes back as the reply after Started ([1]), with
                // its type and message kept.
                var thrown = ReadFailure(RunTask(client, "t1", Encoding.UTF8.GetBytes("{\"words\":[]}"), null)[1]);
                Assert.IsType<ArgumentException>(thrown);
                Assert.Equal("The task has no words", thrown.Message);

                // A body that isn't JSON fails with the server's own message rather than an
                // exception from the worker.
                Assert.Equal("Desearialized message is null", ReadFailure(RunTask(client, "t2", Encoding.UTF8.GetBytes("not json"), null)[1]).Message);
                Assert.Equal("Task execution Result is empty", ReadFailure(RunTask(client, "t3", Deflated(new { words = new[] { "none" } }), "Deflate")[1]).Message);
            }
        }

        [Fact]
        public void Unconfirmed_TaskIsSkipped()
        {
            using (var server = StartServer())
            using (var client = new RpcTestClient())
            {
                // Two tasks are queued. The first ReadyToProcess is answered Pending instead of
                // Confirmed, and the next message the client gets is t2's ReadyToProcess, with no
                // Started for t1 in between.
                client.Send(m_Queue, "t1");
                client.Send(m_Queue, "t2");
                client.Answer(client.Next(), "Pending", Deflated(new { words = new[] { "one" } }), "Deflate");
                var next = client.Next();
                Assert.Equal("ReadyToProcess", next.Props.MessageId);
                // StartsWith because the ReadyToProcess CorrelationId has more after "t2~".
                Assert.StartsWith("t2~", next.Props.CorrelationId);
            }
        }

        [Fact]
        public void Cancel_StopsTheRunningTask()
        {
            using (var server = StartServer())
            using (var client = new RpcTestClient())
            {
                client.Send(m_Queue, "t1", "Progress");
                var ready = client.Next();
                // Five words at 1000 ms each keep the task running about five seconds, long enough
                // for CANCEL to arrive after the first Progress.
                client.Answer(ready, "Confirmed", Deflated(new { words = new[] { "a", "b", "c", "d", "e" }, delayPerWordMs = 1000 }), "Deflate");
                Assert.Equal("Started", client.Next().Props.MessageId);
                Assert.Equal("Progress", client.Next().Props.MessageId);

                server.SendCommand("t1", "CANCEL");
                var reply = client.Next();
                // Progress replies already on their way can still arrive before the failure, so
                // they are skipped.
                while (reply.Props.MessageId == "Progress")
                    reply = client.Next();
                // Task.Delay, given the cancelled token, throws TaskCanceledException, a subtype
                // of OperationCanceledException, hence IsAssignableFrom rather than IsType.
                Assert.IsAssignableFrom<OperationCanceledException>(ReadFailure(reply));
            }
        }

        [Fact]
        public void ReconnectAndForceReconnect_KeepServing()
        {
            using (var server = StartServer())
            using (var client = new RpcTestClient())
            {
                // After both the plain and the forced reconnect, the server still takes tasks on
                // the same queue.
                server.Reconnect();
                AssertCompletes(client, "t1");
                server.ForceReconnect();
                AssertCompletes(client, "t2");
            }
        }

        [Fact]
        public void Reconnect_AfterTheBrokerClosesTheConnection()
        {
            using (var server = StartServer())
            {
                var disconnected = new ManualResetEventSlim();
                var reconnected = new ManualResetEventSlim();
                // These handlers are added after the server has subscribed its own to the same
                // connection.
                m_Connection.OnDisconnected += (sender, e) => disconnected.Set();
                m_Connection.OnReconnected += (sender, e) => reconnected.Set();

                // Needs rabbitmqctl on the PATH of a machine that controls the broker. The
                // argument is the explanation given to the closed connections.
                using (var rabbitmqctl = Process.Start("rabbitmqctl", "close_all_connections test-reconnect"))
                    rabbitmqctl.WaitForExit();

                Assert.True(disconnected.Wait(TimeSpan.FromSeconds(30)));
                // The server's own handler runs first and waits out a BasicCancel on the old channels.
                Assert.True(reconnected.Wait(TimeSpan.FromSeconds(90)));
                // The client is made only after the reconnect, so the command above does not close
                // its connection.
                using (var client = new RpcTestClient())
                    AssertCompletes(client, "t1");
            }
        }
    }
}
