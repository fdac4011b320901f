/*
 * Two handlers, picked by JobType, pass a queued job's request to the matching transfer method of
 * the scoped repository. Each casts the job to Job<FileUploadRequest>, so a job carrying any other
 * request type throws InvalidCastException before a transfer starts.
 */
using System.Threading;
using System.Threading.Tasks;
using CloudFileTransferService.Model;
using CloudFileTransferService.Repositories;
using CloudFileTransferService.State;

namespace CloudFileTransferService
{
    public class UploadJobHandler(IFileUploadRepository fileUploadRepository) : IJobHandler
    {
        public JobType JobType => JobType.Upload;

        public Task HandleAsync(IJob job, CancellationToken cancellationToken)
        {
            return fileUploadRepository.UploadFileToS3Async(((Job<FileUploadRequest>)job).Request, cancellationToken);
        }
    }

    public class DownloadJobHandler(IFileUploadRepository fileUploadRepository) : IJobHandler
    {
        public JobType JobType => JobType.Download;

        public Task HandleAsync(IJob job, CancellationToken cancellationToken)
        {
            return fileUploadRepository.DownloadFileFromS3Async(((Job<FileUploadRequest>)job).Request, cancellationToken);
        }
    }
}
