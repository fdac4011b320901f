/*
 * An unbounded channel carries jobs from the request side to the processor. Job<T> pairs a job's
 * id and type with its request.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CloudFileTransferService.State
{
    /// <summary>
    /// The jobs that the controller accepted and the processor has not taken yet.
    /// </summary>
    public class JobQueue
    {
        /// <summary>
        /// Writes never wait because the channel is unbounded. Nothing in this class completes the
        /// channel, so the reader's loop ends only when its token is cancelled.
        /// </summary>
        private readonly Channel<IJob> _jobs = Channel.CreateUnbounded<IJob>();

        public ValueTask EnqueueAsync(IJob job)
        {
            return _jobs.Writer.WriteAsync(job);
        }

        public IAsyncEnumerable<IJob> DequeueAllAsync(CancellationToken cancellationToken)
        {
            return _jobs.Reader.ReadAllAsync(cancellationToken);
        }
    }

    public class Job<T> : IJob
    {
        public long JobId { get; init; }
        public JobType JobType { get; init; }
        public T Request { get; init; } = default!;
    }
}
