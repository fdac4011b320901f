using System;
using System.Threading;
using System.Threading.Tasks;
using CloudFileTransferService.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CloudFileTransferService.Services
{
    /// <summary>
    /// Runs the job processor while the service runs. When the service stops, it reports the jobs
    /// in progress to the job server and cancels the running jobs.
    /// </summary>
    public class JobProcessingService(IAsyncProcessor asyncProcessor, IResultsUpdateRepository resultsUpdateRepository,
        ShutdownTokenProvider shutdownTokenProvider, IHostApplicationLifetime appLifetime, ILogger<JobProcessingService> logger) : BackgroundService
    {
        private Task _cleanUpOnStop = Task.CompletedTask;

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The jobs in progress are read as the stop begins, before the jobs that it cancels
            // remove themselves from them.
            appLifetime.ApplicationStopping.Register(() =>
            {
                _cleanUpOnStop = resultsUpdateRepository.CleanUpInterruptedJobsOnStop();
                shutdownTokenProvider.Cancel();
            });
            return asyncProcessor.RunAsync(stoppingToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            try
            {
                await _cleanUpOnStop;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Reporting the jobs in progress at the stop failed");
            }
        }
    }
}
