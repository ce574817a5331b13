/*
 * Task messages carry an id, a scheduler and a cancellation token, which the server fills in
 * before the worker runs.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.RabbitMQ.RPC
{
    public interface IRPCTask
    {
        string TaskId { get; set; }
        TaskScheduler TaskScheduler { get; set; }
        CancellationToken CancellationToken { get; set; }
    }
}
