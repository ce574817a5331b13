using RaldaNo.TDMessage.RabbitMQ.RPC;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.RabbitMQ.Examples.Worker
{
    public class WordsTask : IRPCTask
    {
        public string TaskId { get; set; }
        public TaskScheduler TaskScheduler { get; set; }
        public CancellationToken CancellationToken { get; set; }

        public List<string> Words { get; set; }
        /// <summary>
        /// Wait before each word, so that a CANCEL can arrive while the task runs.
        /// </summary>
        public int DelayPerWordMs { get; set; }
    }

    public class WordsResult
    {
        public string Text { get; set; }
        public int Count { get; set; }
    }

    public class WordsProgress : IRPCProgress
    {
        public int? Progress { get; set; }
    }

    public static class WordsWorker
    {
        /// <summary>
        /// Upper-cases the words one at a time, sending the partial result and the percentage done
        /// after each word when the server hands over those callbacks.
        /// </summary>
        public static async Task<WordsResult> Run(WordsTask task, Predicate<WordsResult> sendPartialResult, Action<WordsProgress> reportProgress)
        {
            if (task.Words == null || task.Words.Count == 0)
                throw new ArgumentException("The task has no words");

            var done = new List<string>();
            WordsResult result = null;
            foreach (var word in task.Words)
            {
                await Task.Delay(task.DelayPerWordMs, task.CancellationToken);
                done.Add(word.ToUpperInvariant());
                result = new WordsResult { Text = string.Join(" ", done), Count = done.Count };
                sendPartialResult?.Invoke(result);
                reportProgress?.Invoke(new WordsProgress { Progress = done.Count * 100 / task.Words.Count });
            }
            return result;
        }
    }
}
