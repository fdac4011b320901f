using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudFileTransferService.State;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CloudFileTransferService
{
    /// <summary>
    /// Takes the queued jobs and hands each to the IJobHandler of its JobType, in a DI scope of its
    /// own, so that each job gets its own FileUploadRepository. The jobs run side by side, so a job
    /// that waits for the job server holds up no other.
    /// </summary>
    public class AsyncProcessor(JobQueue jobQueue, IServiceScopeFactory serviceScopeFactory, ILogger<AsyncProcessor> logger) : IAsyncProcessor
    {
        public async Task RunAsync(CancellationToken token)
        {
            await foreach (IJob job in jobQueue.DequeueAllAsync(token))
            {
                _ = Task.Run(() => ProcessAsync(job, token));
            }
        }

        private async Task ProcessAsync(IJob job, CancellationToken token)
        {
            try
            {
                using var scope = serviceScopeFactory.CreateScope();
                var jobHandler = scope.ServiceProvider.GetServices<IJobHandler>().First(handler => handler.JobType == job.JobType);
                await jobHandler.HandleAsync(job, token);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"JobID : {job.JobId} - the job ended with an error");
            }
        }
    }
}
