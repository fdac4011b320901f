/*
 * Contracts for starting S3 uploads and downloads with a cancellation token, and for reporting
 * interrupted jobs when the service stops.
 */
using System.Threading;
using System.Threading.Tasks;
using CloudFileTransferService.Model;

namespace CloudFileTransferService.Repositories
{
    public interface IFileUploadRepository
    {
        Task UploadFileToS3Async(FileUploadRequest request, CancellationToken cancellationToken);

        Task DownloadFileFromS3Async(FileUploadRequest request, CancellationToken cancellationToken);
    }

    public interface IResultsUpdateRepository
    {
        Task CleanUpInterruptedJobsOnStop();
    }
}
