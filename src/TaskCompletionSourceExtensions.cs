/*
 * Lets a caller await a TaskCompletionSource with a cancellation token and an optional timeout. A
 * registration on the token, linked with the timeout, completes a second source; after awaiting
 * whichever finishes first, the method returns the original result, rethrows its failure, or
 * throws TimeoutException when the timer fired and OperationCanceledException otherwise. With
 * updateTcs the original source is also given that timeout or cancellation, so other awaiters stop
 * too.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.RabbitMQ
{
    public static class TaskCompletionSourceExtensions
    {
        public static async Task<TResult> WaitAsync<TResult>(this TaskCompletionSource<TResult> tcs, CancellationToken token, int timeoutMs = -1, bool updateTcs = false)
        {
            var overrideTcs = new TaskCompletionSource<TResult>();
            // Only a positive timeoutMs starts a timer; 0 or -1 waits without a time limit.
            var timeoutCancelTokenSource = timeoutMs > 0 ? (new CancellationTokenSource(timeoutMs)) : null;
            try
            {
                var cancelTokenTimeout = timeoutCancelTokenSource?.Token ?? CancellationToken.None;
                using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, cancelTokenTimeout))
                using (linkedTokenSource.Token.Register(() =>
                {
                    if (updateTcs && !tcs.Task.IsCompleted)
                    {
                        if (timeoutCancelTokenSource?.IsCancellationRequested ?? false)
                            tcs.TrySetException(new TimeoutException($"WaitAsync timed out after {timeoutMs}ms"));
                        else
                            tcs.TrySetCanceled();
                    }
                    overrideTcs.TrySetResult(default);
                }))
                {
                    // tcs is completed after the token will be cancelled, because of sync continuation. We need to wait for latest event
                    try
                    {
                        await Task.WhenAny(tcs.Task, overrideTcs.Task);
                    }
                    catch { } // catch the Exceptions from tcs.Task

                    // Checked again after WhenAny, so a result that lands together with
                    // cancellation still wins.
                    if (tcs.Task.IsCompleted)
                    {
                        // Awaiting rethrows the original failure or cancellation directly rather
                        // than wrapped in an AggregateException.
                        await tcs.Task;
                        return tcs.Task.Result;
                    }
                    else
                    {
                        if (timeoutCancelTokenSource?.IsCancellationRequested ?? false)
                            throw new TimeoutException($"WaitAsync timed out after {timeoutMs}ms");
                        else
                            throw new OperationCanceledException();
                    }
                }
            }
            finally
            {
                timeoutCancelTokenSource?.Dispose();
            }
        }
    }
}
