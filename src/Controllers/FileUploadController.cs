/*
 * Accepts upload and download requests over HTTP, checks the required fields, base64-decodes the
 * key and URL through DecryptionHelper, records the job in the shared JobsInProgressState and puts
 * a typed Job on the JobQueue. The transfer does not run inside the request. The caller gets 202
 * Accepted with the job id as soon as the job is queued. Both actions follow the same steps and
 * differ only in the JobType they queue and in their logging.
 */
using System;
using System.Threading.Tasks;
using CloudFileTransferService.Helpers;
using CloudFileTransferService.Model;
using CloudFileTransferService.Repositories;
using CloudFileTransferService.Services;
using CloudFileTransferService.State;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace CloudFileTransferService.Controllers
{
    [ApiController]
    public class FileUploadController : ControllerBase
    {
        private readonly IFileUploadRepository _fileUploadRepository;
        private readonly ILogger<FileUploadController> _logger;
        private readonly ShutdownTokenProvider _shutdownTokenProvider;
        private readonly JobQueue _jobQueue;
        /// <summary>
        /// Shared with ResultsUpdateRepository; each accepted request overwrites its stored URL and
        /// key, so later cleanup posts use the values from the most recent request.
        /// </summary>
        private JobsInProgressState _jobsInProgressState;

        public FileUploadController(IFileUploadRepository fileUploadRepository, ILogger<FileUploadController> logger, ShutdownTokenProvider shutdownTokenProvider, JobQueue jobQueue, JobsInProgressState jobsInProgressState)
        {
            _fileUploadRepository = fileUploadRepository;
            _logger = logger;
            _shutdownTokenProvider = shutdownTokenProvider;
            _jobQueue = jobQueue;
            _jobsInProgressState = jobsInProgressState;
        }

        [HttpPost("api/StartAWSUpload")]
        public async Task<IActionResult> UploadFile([FromBody] FileUploadRequest request)
        {
            try
            {
                _logger.LogInformation($"Upload submitted for the job : {request.JobId}");

                // Runs before decoding, so it only rejects absent values and a JobId of 0 or
                // below; for example, JobId 0 returns 400 without touching the state or the queue.
                if (string.IsNullOrEmpty(request.EnterpriseApiKey) || string.IsNullOrEmpty(request.FTKCUrl) || request.JobId <= 0)
                {
                    return BadRequest("Request contains Invalid Parameters.");
                }

                // Must run before queuing: it replaces the request's key and URL with their
                // decoded values in place, and the queued Job carries this same request object.
                DecryptionHelper.DecryptRequestAndUpdateJobsInProgressState(request, _jobsInProgressState);

                await _jobQueue.EnqueueAsync(new Job<FileUploadRequest>
                {
                    JobId = request.JobId,
                    JobType = JobType.Upload,
                    Request = request
                });

                _logger.LogInformation("Upload job queued {JobId}", request.JobId);

                // The body holds only the job id; 202 means the job is queued, not finished.
                return Accepted(new { jobId = request.JobId });
            }
            catch (Exception ex)
            {
                _logger.LogError($"Upload failed for the job : {request.JobId} with the error : {ex}");
                // A failure in decoding, in the state update or in queuing ends here as a 400; the
                // exception text goes only to the log.
                return BadRequest($"Job is not Queued: {request.JobId} ");
            }
        }

        [HttpPost("api/StartAWSDownload")]
        public async Task<IActionResult> DownloadFile([FromBody] FileUploadRequest request)
        {
            try
            {
                _logger.LogInformation($"Download Submitted for the job : {request.JobId} ");

                if (string.IsNullOrEmpty(request.EnterpriseApiKey) || string.IsNullOrEmpty(request.FTKCUrl) || request.JobId <= 0)
                {
                    return BadRequest("Request contains Invalid Parameters.");
                }

                DecryptionHelper.DecryptRequestAndUpdateJobsInProgressState(request, _jobsInProgressState);

                await _jobQueue.EnqueueAsync(new Job<FileUploadRequest>
                {
                    JobId = request.JobId,
                    JobType = JobType.Download,
                    Request = request
                });

                return Accepted(new { jobId = request.JobId});
            }
            catch (Exception ex)
            {
                _logger.LogError($"Download failed for the job : {request.JobId} with the error : {ex}");
                return BadRequest($"Job is not Queued: {request.JobId} ");
            }
        }
    }
}
