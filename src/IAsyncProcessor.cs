/*
 * Contracts for queued work: a processor runs with a cancellation token, a job carries an id and a
 * JobType, and a handler declares which JobType it serves and handles a job.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CloudFileTransferService
{
    public interface IAsyncProcessor
    {
        Task RunAsync(CancellationToken token);
    }

    public enum JobType
    {
        Upload,
        Download
    }

    public interface IJob
    {
        long JobId { get; }
        JobType JobType { get; }
    }

    public interface IJobHandler
    {
        JobType JobType { get; }
        Task HandleAsync(IJob job, CancellationToken cancellationToken);
    }
}
