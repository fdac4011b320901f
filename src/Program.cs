/*
 * Builds the web host. Controllers accept requests, singletons hold the queue and the job state
 * that all jobs share, scoped services are made anew for each job, and a hosted service drains the
 * queue in the background.
 */
using CloudFileTransferService.Model;
using CloudFileTransferService.Repositories;
using CloudFileTransferService.Services;
using CloudFileTransferService.State;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace CloudFileTransferService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddControllers();
            builder.Services.AddHttpClient();
            // The controller writes to this one queue and the processor reads from it, so it has
            // to stay a single shared instance.
            builder.Services.AddSingleton<JobQueue>();
            builder.Services.AddSingleton<JobsInProgressState>();
            builder.Services.AddSingleton<ShutdownTokenProvider>();
            builder.Services.AddSingleton<IResultsUpdateRepository, ResultsUpdateRepository>();
            builder.Services.AddSingleton<ISegmentFileHandler, SegmentFileHandler>();
            builder.Services.AddSingleton<IAsyncProcessor, AsyncProcessor>();
            // Each job runs in a scope of its own: a FileUploadRepository serves a single job.
            builder.Services.AddScoped<IFileUploadRepository, FileUploadRepository>();
            builder.Services.AddScoped<QviewCloudImportProcessingOutput>();
            builder.Services.AddScoped<GenericJobResult>();
            builder.Services.AddScoped<S3ParallelDownloadService>();
            // Both handlers are registered under IJobHandler, so GetServices yields both and the
            // processor takes the one whose JobType matches the job.
            builder.Services.AddScoped<IJobHandler, UploadJobHandler>();
            builder.Services.AddScoped<IJobHandler, DownloadJobHandler>();
            builder.Services.AddHostedService<JobProcessingService>();

            var app = builder.Build();
            app.MapControllers();
            app.Run();
        }
    }
}
