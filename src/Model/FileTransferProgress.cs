/*
 * Pairs a transfer request with the job state recorded for it.
 */
namespace CloudFileTransferService.Model
{
    public class FileTransferProgress
    {
        public FileUploadRequest Request { get; set; }
        public JobState JobState { get; set; }
    }
}
