using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CloudFileTransferService.Controllers;
using CloudFileTransferService.Model;
using CloudFileTransferService.Services;
using CloudFileTransferService.State;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using S3Object = Amazon.S3.Model.S3Object;

namespace CloudFileTransferService.Repositories
{
    /// <summary>
    /// Handles file transfer operations to and from Amazon S3 and private cloud storage.
    /// Manages job orchestration through FTKC API, reports progress periodically,
    /// and supports multipart DirectUpload with optional integrity verification (ETag).
    /// </summary>
    public class FileUploadRepository : IFileUploadRepository
    {
        private readonly CancellationToken _stoppingToken;
        private AmazonS3Client _s3Client;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private QviewCloudImportProcessingOutput _qviewCloudImport;
        private GenericJobResult _genericJobResult;
        private readonly ILogger<FileUploadController> _logger;
        private JobsInProgressState _jobsInProgressState;
        public ShutdownTokenProvider _shutdownTokenProvider;
        private readonly ISegmentFileHandler _segmentFileHandler;
        private readonly CancellationTokenSource _linkedCancellationTokensource = new CancellationTokenSource();
        private readonly CancellationTokenSource _jobCancellationTokensource = new CancellationTokenSource();
        private bool _isHashVefificationRequired;
        private bool _isBackupRestoreRequest;
        private int _partSizeForAwsUploadandDownLoadInMB;
        public S3ParallelDownloadService _s3ParallelDownload;
        internal static readonly List<string> extensionList = new () { ".ad", ".E" };
        internal const string partSizeMetadataKey = "part-size-mb";
        private long _lastUpdateTicks;
        const string kernel32 = "kernel32.dll";
        const string GetDiskFreeSpaceExA = "GetDiskFreeSpaceEx";
        [DllImport(kernel32, SetLastError = true, CharSet = CharSet.Auto, EntryPoint = GetDiskFreeSpaceExA)]
        static extern bool GetDiskFreeSpaceEx(
            string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="httpClientFactory"></param>
        /// <param name="configuration"></param>
        /// <param name="qviewCloudImport"></param>
        /// <param name="appLifetime"></param>
        /// <param name="genericJobResult"></param>
        /// <param name="logger"></param>
        /// <param name="jobsInProgressState"></param>
        /// <param name="shutdownTokenProvider"></param>
        public FileUploadRepository(
            IHttpClientFactory httpClientFactory,
            IConfiguration configuration,
            QviewCloudImportProcessingOutput qviewCloudImport,
            IHostApplicationLifetime appLifetime,
            GenericJobResult genericJobResult,
            ILogger<FileUploadController> logger,
            JobsInProgressState jobsInProgressState,
            ShutdownTokenProvider shutdownTokenProvider,
            ISegmentFileHandler segmentFileHandler,
            S3ParallelDownloadService s3ParallelDownload)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _qviewCloudImport = qviewCloudImport;
            _genericJobResult = genericJobResult;
            _logger = logger;
            _jobsInProgressState = jobsInProgressState;
            _shutdownTokenProvider = shutdownTokenProvider;
            _segmentFileHandler = segmentFileHandler;

            // One token covers three sources: service shutdown, application stopping, and a 409
            // Conflict from the job server, which cancels _jobCancellationTokensource. Both
            // sources are disposed when a job ends, so an instance serves a single job.
            _linkedCancellationTokensource = CancellationTokenSource.CreateLinkedTokenSource(
                _shutdownTokenProvider.Token,appLifetime.ApplicationStopping, _jobCancellationTokensource.Token);
            _stoppingToken = _linkedCancellationTokensource.Token;
            _s3ParallelDownload = s3ParallelDownload;
            // The part size is read in MB and defaults to 5 when the setting is absent.
            _partSizeForAwsUploadandDownLoadInMB = configuration.GetValue<int>("AppSettings:PartSizeForAwsUploadandDownLoad", 5);
           
        }
        #region Upload operation
        /// <summary>
        /// Uploads a file to AWS S3. Handles both single and segmented uploads, including multipart uploads and integrity validation.
        /// </summary>
        /// <param name="request">The upload request details</param>
        /// <param name="cancellationToken">A token to cancel the operation</param>
        /// <returns>A task representing the asynchronous upload operation</returns>
        public async Task UploadFileToS3Async(FileUploadRequest request, CancellationToken cancellationToken)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Checked before any network call so that a job started during shutdown ends
                // immediately.
                _stoppingToken.ThrowIfCancellationRequested();
                await _jobsInProgressState.OnProgressAsync();

                // Fetch job details from FTKC system
                UploadToAwsS3Parms jobParams = await GetJobDetails(request);
                _isHashVefificationRequired = jobParams.IsHashVerificationRequired;

                // If the job involves segmented or split files, prepare the S3 request accordingly
                if (jobParams.IsASegmentFile)
                {
                    // Segmented jobs must have their segments added to uploadRequestS3 before it
                    // is read below.
                    _segmentFileHandler.AddSegmentsToUploadRequestS3(jobParams);
                }

                await UploadToAws(jobParams, request);
            }
            catch (OperationCanceledException oce)
            {
                _logger.LogError(oce, $"JobID : {request.JobId} -Download with the error {oce}");
                // A cancelled job returns without posting a Failed state, because the job was
                // stopped rather than failed.
                return;
            }
            // If any S3 exception occurs, log the exception and update progress
            catch (AmazonS3Exception s3ex)
            {
                _logger.LogError(s3ex, $"JobID : {request.JobId} - Failed with AmazonS3Exception  {s3ex}");
                _genericJobResult.ErrorCount++;
                await UpdateProgress(request, (int)JobState.Failed, dontCheckTime: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"JobID : {request.JobId} - Failed with Exception  {ex}");
                _genericJobResult.ErrorCount++;
                await UpdateProgress(request, (int)JobState.Failed, dontCheckTime: true);
            }
            finally
            {
                // Remove job details from process level cache
                _jobsInProgressState.RemoveJob(request.JobId);
                _linkedCancellationTokensource?.Dispose();
                _jobCancellationTokensource?.Dispose();
            }
            _logger.LogInformation($" jobid : {request.JobId}  Time taken for upload in mins: {stopwatch.Elapsed.TotalMinutes} ");
        }
        /// <summary>
        /// Handles the actual upload operation to AWS S3, including folder and file uploads and progress updates.
        /// </summary>
        /// <param name="jobParams">Job details including source paths and S3 metadata</param>
        /// <param name="request">Original upload request context</param>
        /// <returns>A task representing the asynchronous AWS S3 upload flow</returns>
        private async Task UploadToAws(UploadToAwsS3Parms jobParams, FileUploadRequest request)
        {
            try
            {
                // Step 1: Extract upload request details and prepare AWS context
                var uploadRequest = jobParams.uploadRequestS3;
                _s3Client = GetAWSClient(uploadRequest.aWSS3Config!);
                // FileName is taken from the first entry, so the job's list must hold at least one
                // item or indexing throws. TotalBytes is measured from local disk before any
                // upload starts.
                _qviewCloudImport.AwsCopyProgress = new AWSProgress()
                {
                    FileName = uploadRequest.listUploadAWSRequest[0].Path,
                    TotalBytes = ObjectSize(uploadRequest),
                    BytesTransferred = 0
                };
                _genericJobResult.TotalDocumentCount = uploadRequest.listUploadAWSRequest.Count;
                await UpdateProgress(request, (int)JobState.InProgress, dontCheckTime: true);
                int numberOfFilesProcessed = 0;

                // Step 2: Iterate through each file or folder to upload
                foreach (UploadAWSRequest uploadParms in uploadRequest.listUploadAWSRequest)
                {
                    _stoppingToken.ThrowIfCancellationRequested();
                    if (uploadParms.IsFolder)
                    {
                        await HandleFolderUpload(uploadParms, request, jobParams.IsRequestFromEDDM);
                    }
                    else
                    {
                        await HandleFileUpload(uploadParms, request);
                    }
                    _logger.LogInformation($"JobID : {request.JobId} Completed one file / folder {uploadParms.Path}");
                    // The index passed is the zero-based position of the item just finished.
                    await ActivityLogCapture(request.FTKCUrl, request.EnterpriseApiKey, request.JobId, numberOfFilesProcessed);
                    numberOfFilesProcessed++;
                }

                // Step 3: Log overall completion or failure based on error count
                _logger.LogInformation($"JobID : {request.JobId} Completed all uploads. Error count {_genericJobResult.ErrorCount}");
                // Checked before reporting success, so a job cancelled after its last item is not
                // posted as Succeeded.
                _stoppingToken.ThrowIfCancellationRequested();
                if (_genericJobResult.ErrorCount > 0)
                {
                    await UpdateProgress(request, (int)JobState.ErrorWhileProcessing, dontCheckTime: true);
                    _jobsInProgressState.RemoveJob(request.JobId);
                    return;
                }

                // Step 4: Finalize progress and clean up
                _qviewCloudImport.AwsCopyProgress.FinalBytesTransferred = _qviewCloudImport.AwsCopyProgress.TotalBytes;
                _qviewCloudImport.AwsCopyProgress.BytesTransferred = _qviewCloudImport.AwsCopyProgress.TotalBytes;
                await UpdateProgress(request, (int)JobState.Succeeded, dontCheckTime: true);
                _jobsInProgressState.RemoveJob(request.JobId);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"JobID : {request.JobId} Error on Upload : {ex}");
                throw;
            }
        }

        /// <summary>
        /// Handles the upload of a folder by uploading all relevant files within it to AWS S3.
        /// </summary>
        /// <param name="uploadParms">The upload request parameters</param>
        /// <param name="request">The file upload request containing job details</param>
        /// <param name="IsRequestFromEDDM">Flag to determine if the request is from EDDM</param>
        private async Task HandleFolderUpload(UploadAWSRequest uploadParms, FileUploadRequest request,  bool IsRequestFromEDDM = false)
        {
            // EDDM requests upload only .ad1 files. Other folders upload every file.
            string fileSearchPattern = IsRequestFromEDDM ? "*.ad1" : "*";

            var files = Directory.GetFiles(
                uploadParms.Path,
                fileSearchPattern, // e.g., "C:/hello/ilose_copy.lpd" for .lpd folders
                uploadParms.SearchInTopDirectory ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

            _qviewCloudImport.AwsCopyProgress.FileCount = files.Count();
            var failedFiles = new List<string>();

            foreach (var filePath in files)
            {
                try
                {
                    // EDDM keys flatten to the bare file name, so files with the same name in
                    // different subfolders map to the same key. Other folders keep their relative
                    // path, with backslashes turned into S3 slashes.
                    string keyName = IsRequestFromEDDM
                        ? Path.GetFileName(filePath)
                        : GetRelativePath(uploadParms.Path, filePath).Replace('\\', '/');

                    keyName = uploadParms.KeyName +"/"+ keyName;

                    _logger.LogInformation($"JobID : {request.JobId} - UploadDocsMultiPartParallel started upload of the key : {keyName}");

                    var s3FileTransferContext = new S3FileTransferContext(
                        filePath,
                        uploadParms.BucketName,
                        keyName, // e.g., "migration/hello/ilose_copy.lpd/Doc/ilose_copy.lpd" only for .lpd folders
                        _qviewCloudImport.AwsCopyProgress,
                        _s3Client,
                        request
                        );

                    await UploadFileParallel(s3FileTransferContext, request);
                    _logger.LogInformation($"JobID : {request.JobId} -UploadDocsMultiPartParallel completed upload of the key :{keyName}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _genericJobResult.ErrorCount++;
                    _logger.LogError(ex, $"JobID : {request.JobId} -Error on UploadDocsMultiPartParallel. Message: {ex.Message}", ex);
                    failedFiles.Add(filePath);
                }
            }
            // A folder counts as one processed document, however many files it holds.
            _genericJobResult.ProcessedDocumentCount++;
        }

        /// <summary>
        /// Handles the upload of a single file to AWS S3 in parallel parts.
        /// </summary>
        /// <param name="uploadParms">File transfer parameters including local file path, S3 bucket, and key.</param>
        /// <param name="request">The file upload request containing job details (e.g., job ID) for tracking.</param>
        private async Task HandleFileUpload(UploadAWSRequest uploadParms, FileUploadRequest request)
        {
            string keyName = uploadParms.KeyName;
            _logger.LogInformation($"JobID : {request.JobId} -UploadDocsMultiPartParallel started upload of the key :{keyName}");
            var s3FileTransferContext = new S3FileTransferContext
                 (uploadParms.Path,
                 uploadParms.BucketName,
                 keyName,
                _qviewCloudImport.AwsCopyProgress,
                _s3Client,
                request
                );
            await UploadFileParallel(s3FileTransferContext, request);
            _genericJobResult.ProcessedDocumentCount++;
            _logger.LogInformation($"JobID : {request.JobId} -UploadDocsMultiPartParallel completed upload of the key :{keyName}");
        }

        /// <summary>
        /// Handles the multipart upload of a single file to AWS S3 in parallel.
        /// </summary>
        /// <param name="s3FileTransferContext">Context containing all metadata required to upload the file.</param>
        /// <param name="request">The file upload request containing job details such as job ID for tracking.</param>
        /// <param name="uploadIdInfo">uploadId</param>
        private async Task UploadFileParallel(S3FileTransferContext s3FileTransferContext, FileUploadRequest request
            , string uploadIdInfo = "")
        {
            var partSizeAndTotalParts = GetPartSizeInBytesAndTotalParts(s3FileTransferContext);
            int partSizeinBytes = partSizeAndTotalParts.Item1;
            int totalParts = partSizeAndTotalParts.Item2;

            // Stays empty until initiation succeeds. AbortMultipartUpload skips an empty ID, so a
            // failure during initiation sends no abort.
            string uploadId = "";
            S3FileTransferState s3FileTransferState = new S3FileTransferState(
                s3FileTransferContext.AWSProgress.BytesTransferred,
                partSizeinBytes,
                totalParts,
                new List<PartETag>());

            try
            {
                // Step 1: Initiate multipart upload or resume existing one
                uploadId = await InitiateMultiPartRequest(uploadIdInfo, s3FileTransferState, s3FileTransferContext);

                // Step 2: Prepare individual part upload requests
                var uploadRequests = CreateMultipartAWSRequests(s3FileTransferContext, s3FileTransferState, uploadId);

                // Step 3: Upload all parts in parallel
                await UploadPartsToAws(uploadRequests, s3FileTransferContext.Client, s3FileTransferState, s3FileTransferContext);

                // Step 4: Complete multipart upload
                CompleteMultipartUpload(s3FileTransferContext, uploadId, s3FileTransferState, request);
                // Checked after completion so that cancellation during the final request still
                // surfaces as a cancellation.
                _stoppingToken.ThrowIfCancellationRequested();
            }
            catch
            {
                // If any error occurs, abort the multipart upload
                AbortMultipartUpload(uploadId, s3FileTransferContext);
                throw;
            }
        }
        /// <summary>
        /// Calculates the appropriate part size in bytes and total number of parts for a multipart upload based on the file size.
        /// </summary>
        /// <param name="s3FileTransferContext"></param>
        private (int,int) GetPartSizeInBytesAndTotalParts(S3FileTransferContext s3FileTransferContext)
        {
            //Get file info from the file path
            FileInfo fileInfo = new FileInfo(s3FileTransferContext.FilePath);
            //Convert MB to bytes (the default part size is 5 MB)
            int partSizeinBytes = (_partSizeForAwsUploadandDownLoadInMB <= 0 ? 5 : _partSizeForAwsUploadandDownLoadInMB) * 1024 * 1024;
            //calculate total parts
            int totalParts = (int)((fileInfo.Length + partSizeinBytes - 1) / partSizeinBytes);
            // make it atleast 1 if the total parts is 0
            totalParts = totalParts == 0 ? 1 : totalParts;
            //call a utility method to dynamically increase the part size when totalParts exceeds AWS limit (10, 000)
            var resultedPartSizeAndParts = CalculatePartSize(partSizeinBytes, fileInfo.Length, totalParts );
            partSizeinBytes = resultedPartSizeAndParts.Item2;
            totalParts = resultedPartSizeAndParts.Item1;
            return (partSizeinBytes, totalParts);
        }

        /// <summary>
        /// Aborts the multipart upload
        /// </summary>
        /// <param name="uploadId"></param>
        /// <param name="s3FileTransferContext"></param>
        private async void AbortMultipartUpload(string uploadId,S3FileTransferContext s3FileTransferContext)
        {
            if (!string.IsNullOrEmpty(uploadId))
            {
                // Nothing awaits this method, so a failed abort is logged here rather than thrown.
                try
                {
                    await s3FileTransferContext.Client.AbortMultipartUploadAsync(
                        new AbortMultipartUploadRequest
                        {
                            BucketName = s3FileTransferContext.BucketName,
                            Key = s3FileTransferContext.KeyName,
                            UploadId = uploadId
                        });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"JobID : {s3FileTransferContext.Request.JobId} Error on aborting the upload of the key :{s3FileTransferContext.KeyName}");
                }
            }
        }
        /// <summary>
        /// completes the multipart upload
        /// Sorts parts in ascending order by part number
        /// Proceeds only if multipart upload is complete
        /// </summary>
        /// <param name="s3FileTransferContext"></param>
        /// <param name="uploadId"></param>
        /// <param name="s3FileTransferState"></param>
        private void CompleteMultipartUpload(S3FileTransferContext s3FileTransferContext, string uploadId, S3FileTransferState s3FileTransferState, FileUploadRequest request)
        {
            // S3 requires the part list in ascending part-number order when completing, and the
            // parallel tasks add parts in finishing order.
            s3FileTransferState.PartETags =
              s3FileTransferState.PartETags.OrderBy(x => x.PartNumber).ToList();

            // With no parts there is nothing to complete, and the method returns without marking
            // the upload complete.
            if (s3FileTransferState.PartETags.Count > 0)
            {
                // Complete the multipart upload by sending the part ETags to S3
                CompleteMultipartUploadRequest newCompleteMPURequest = new CompleteMultipartUploadRequest
                {
                    BucketName = s3FileTransferContext.BucketName,
                    Key = s3FileTransferContext.KeyName,
                    UploadId = uploadId,
                    PartETags = s3FileTransferState.PartETags
                };
                // Blocks on the completion call because this method is synchronous.
                CompleteMultipartUploadResponse completeMultipartUploadResponse = s3FileTransferContext.Client.CompleteMultipartUploadAsync(newCompleteMPURequest).Result;
                // Set before the status check so that progress callbacks still in flight stop
                // overwriting BytesTransferred.
                s3FileTransferState.IsUploadComplete = true;

                if (completeMultipartUploadResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    //do integrity check for the uploaded file comparing md5hash, if enabled and update the same
                    //Add the etags for the uploaded file into the Qview object
                    if (_isHashVefificationRequired)
                    {
                        S3FileIntegrityValidator.VerifyIntegrityForTheObjectsUploaded(s3FileTransferState, s3FileTransferContext, completeMultipartUploadResponse.ETag!);
                    }
                    else
                    {
                        // Without verification, the key is still recorded in ETagForAllFiles, but
                        // marked unverified.
                        TrackUnverifiedETag(s3FileTransferContext);
                    }
                    // Not awaited, so the progress post inside it can run after this method
                    // returns.
                    HandleUploadCompletion(s3FileTransferContext, completeMultipartUploadResponse.ETag!);
                }
                else
                {
                    TrackUnverifiedETag(s3FileTransferContext);
                    // The progress post is not awaited, so the exception below is thrown without
                    // waiting for it.
                    _ = UpdateProgress(s3FileTransferContext.Request, (long)JobState.ErrorWhileProcessing, dontCheckTime: true);
                    throw new Exception($"Multipart upload failed with status code: {completeMultipartUploadResponse.HttpStatusCode}");
                }
            }
        }
        /// <summary>
        /// //Add the etags for the uploaded file into the Qview object and mark unverified
        /// </summary>
        /// <param name="s3FileTransferContext"></param>
        private void TrackUnverifiedETag(S3FileTransferContext s3FileTransferContext)
        {
            // Empty ETags and a false IsHashVerified mark the key as not checked, so it is listed
            // but not verified.
            var etagFortheFile = new ETagForTheFile
            {
                ObjectKey = s3FileTransferContext.KeyName,
                EtagCalculatedForTheFile = string.Empty,
                EtagFromAWSForTheFile = string.Empty,
                IsHashVerified = false,
                IsUploadOrDownloadComplete = false
            };
            s3FileTransferContext.AWSProgress.ETagForAllFiles.Add(etagFortheFile);
        }
        /// <summary>
        /// Retrieves a list of uploaded parts for a multipart upload operation to an S3 bucket.
        /// </summary>
        private List<PartETag> GetUploadedParts(S3FileTransferContext s3FileTransferContext, string uploadId)
        {
            ListPartsRequest listPartsRequest = new ListPartsRequest
            {
                BucketName = s3FileTransferContext.BucketName,
                Key = s3FileTransferContext.KeyName,
                UploadId = uploadId
            };
            ListPartsResponse finalListPartsresponse = new ListPartsResponse();
            ListPartsResponse listPartsresponse = new ListPartsResponse();
            do
            {
                listPartsresponse = s3FileTransferContext.Client.ListPartsAsync(listPartsRequest).Result;
                finalListPartsresponse.Parts.AddRange(listPartsresponse.Parts);
                // ListParts returns a limited page. The marker moves the next request past the
                // parts already read, and the loop ends when the response is no longer truncated.
                listPartsRequest.PartNumberMarker = listPartsresponse.NextPartNumberMarker.ToString();

            } while (listPartsresponse.IsTruncated == true);

            List<PartETag> partETags = new List<PartETag>();
            foreach (PartDetail info in finalListPartsresponse.Parts)
            {
                partETags.Add(new PartETag(info.PartNumber, info.ETag));
            }
            return partETags;
        }

        /// <summary>
        /// This method uploads parts using AWS API, it uploads maximum 10 parts in parallel.
        /// </summary>
        /// <param name="uploadRequests"></param>
        /// <param name="client"></param>
        /// <param name="s3FileTransferState"></param>
        private async Task UploadPartsToAws(List<UploadPartRequest> uploadRequests, AmazonS3Client client, S3FileTransferState s3FileTransferState, S3FileTransferContext s3FileTransferContext)
        {
            try
            {
                _stoppingToken.ThrowIfCancellationRequested();
                var partETags = new List<PartETag>();
                var semaphore = new SemaphoreSlim(10);      //at most 10 parts in parallel
                var uploadTasks = new List<Task>();

                foreach (var request in uploadRequests)
                {
                    uploadTasks.Add(UploadPartAsync(
                        request,
                        client,
                        s3FileTransferState,
                        partETags,
                        semaphore,
                        s3FileTransferContext));
                }

                // Any failed part faults WhenAll. The part list is then not copied into the state,
                // and UploadFileParallel aborts the upload.
                await Task.WhenAll(uploadTasks);
                s3FileTransferState.PartETags = partETags;
            }
            catch (Exception)
            {
                // Turns a failure that happened during cancellation into
                // OperationCanceledException, so callers treat it as a cancellation rather than a
                // job error.
                _stoppingToken.ThrowIfCancellationRequested();
                throw;
            }
        }

        /// <summary>
        /// This method uploads each part using AWS API, it uploads single part.
        /// </summary>
        /// <param name="uploadRequest"></param>
        /// <param name="client"></param>
        /// <param name="state"></param>
        /// <param name="partETags"></param>
        /// <param name="semaphore"></param>
        /// <returns></returns>
        /// <exception cref="AmazonS3Exception"></exception>
        /// <exception cref="Exception"></exception>
        private async Task UploadPartAsync(
                UploadPartRequest uploadRequest,
                AmazonS3Client client,
                S3FileTransferState state,
                List<PartETag> partETags,
                SemaphoreSlim semaphore,
                S3FileTransferContext s3FileTransferContext)
        {

            // Waits on the semaphore with the job token, so cancellation also releases tasks that
            // are still queued. Release happens only in finally, after the wait has succeeded.
            await semaphore.WaitAsync(_stoppingToken);
            try
            {
                var response = await client.UploadPartAsync(uploadRequest, _stoppingToken);
                // The part list and byte counter are shared by up to ten concurrent tasks. The
                // lock uses the same object as UploadProgressHandler and the progress
                // serialization, so those readers never see a half-updated list.
                lock (_qviewCloudImport)
                {
                    partETags.Add(new PartETag(uploadRequest.PartNumber, response.ETag));
                    state.BytesTransferredUptoCurrentPart += uploadRequest.PartSize;
                }
            }
            catch (AmazonS3Exception ex)
            {
                _logger.LogError(ex, $"JobID : {s3FileTransferContext.Request.JobId} Fatal S3 error, cancelling job");

                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"JobID : {s3FileTransferContext.Request.JobId} Transient upload failure");
                throw;
            }

            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// This method creates the number of list of parts requests based on the total size of the file
        /// </summary>
        /// <param name="s3FileTransferContext"></param>
        /// <param name="s3FileTransferState"></param>
        /// <param name="uploadId"></param>
        /// <returns></returns>
        private List<UploadPartRequest> CreateMultipartAWSRequests(S3FileTransferContext s3FileTransferContext, S3FileTransferState s3FileTransferState, string uploadId)
        {
            var uploadRequests = new List<UploadPartRequest>();
            FileInfo fileInfo = new FileInfo(s3FileTransferContext.FilePath);
            long bytesToSkip = 0;
            long totalRestBytesToUpload = 0;
            int partNumber = 1;

            //EX: File size 1GB, part size 5 MB, total parts = 205, loop run 205 times.
            // An empty file still gets one empty part, so that its upload can be completed.
            while (bytesToSkip < fileInfo.Length || partNumber == 1)
            {
                // The last part takes only the bytes that remain. For example, in a 12 MB file
                // with 5 MB parts, part 3 is 2 MB.
                totalRestBytesToUpload = Math.Min(s3FileTransferState.PartSize, fileInfo.Length - bytesToSkip);

                //Calculate part size to upload, It helps avoid uploading bytes beyond the end of the file.
                var uploadRequest = new UploadPartRequest
                {
                    BucketName = s3FileTransferContext.BucketName,
                    Key = s3FileTransferContext.KeyName,
                    UploadId = uploadId,
                    PartNumber = partNumber,
                    PartSize = totalRestBytesToUpload,
                    FilePath = s3FileTransferContext.FilePath,
                    FilePosition = bytesToSkip
                };
                //bytesToSkip will move to the next part to continue uploading
                uploadRequest.StreamTransferProgress += async (obj, e) => await UploadProgressHandler(s3FileTransferState, s3FileTransferContext, e, uploadRequest.PartNumber);
                // Moves the file offset to the start of the next part.
                bytesToSkip += totalRestBytesToUpload;
                uploadRequests.Add(uploadRequest);
                partNumber++;
            }
            return uploadRequests;
        }

        /// <summary>
        /// Handles upload progress updates for a specific file upload context.
        /// Updates the progress based on transferred bytes and part completion status.
        /// Triggers UI progress update if upload is still in progress.
        /// </summary>
        /// <param name="s3FileTransferState">Holds the current upload state including part sizes, ETags, and progress tracking.</param>
        /// <param name="s3FileTransferContext">Contains the overall context and progress reference for the active S3 upload.</param>
        /// <param name="e">Event data representing the current transfer progress, including bytes sent and completion percentage.</param>
        /// <param name="currentPart">The current multipart upload part number at the time of callback.</param>
        private async Task UploadProgressHandler(S3FileTransferState s3FileTransferState, S3FileTransferContext s3FileTransferContext, StreamTransferProgressArgs e, int currentPart)
        {
            // Callbacks can arrive after completion. Ignoring them keeps the final byte count from
            // being overwritten.
            if (s3FileTransferState.IsUploadComplete)
            {
                return;
            }

            bool isExists = false;

            lock (_qviewCloudImport)
            {
                isExists = s3FileTransferState.PartETags.Any(x => x.PartNumber == currentPart);
            }
            // Once a part's ETag is recorded, its bytes are already in
            // BytesTransferredUptoCurrentPart. Adding the event's bytes again would count them
            // twice.
            if (!isExists)
            {
                s3FileTransferContext.AWSProgress.BytesTransferred = s3FileTransferState.BytesTransferredUptoCurrentPart + e.TransferredBytes;

                if (e.PercentDone == 100)
                {
                    s3FileTransferContext.AWSProgress.BytesTransferred = s3FileTransferState.BytesTransferredUptoCurrentPart + e.TotalBytes;
                }
            }
            else
            {
                s3FileTransferContext.AWSProgress.BytesTransferred = s3FileTransferState.BytesTransferredUptoCurrentPart;
            }

            // Triggers UI progress update.
            await UpdateProgress(s3FileTransferContext.Request, (long)JobState.InProgress);
        }

        /// <summary>
        /// Initiates a multipart upload request or resumes an existing one.
        /// If an upload ID is not provided, it triggers initiation of a new multipart upload and updates context and state.
        /// If an upload ID is provided, it retrieves already uploaded parts to continue upload from where it left off.
        /// </summary>
        /// <param name="uploadIdInfo">An existing multipart upload ID, if resuming. Null or empty if initiating a new upload.</param>
        /// <param name="s3FileTransferState">The S3 transfer state containing part size, part ETags, and other multipart upload progress tracking.</param>
        /// <param name="s3FileTransferContext">The context containing file path, S3 bucket, and object key metadata required for upload.</param>
        private async Task<string> InitiateMultiPartRequest(string uploadIdInfo, S3FileTransferState s3FileTransferState, S3FileTransferContext s3FileTransferContext)
        {
            if (string.IsNullOrEmpty(uploadIdInfo))
            {
                var initMPURequest = new InitiateMultipartUploadRequest
                {
                    BucketName = s3FileTransferContext.BucketName,
                    Key = s3FileTransferContext.KeyName
                };
                // The part size is stored as object metadata so a later reader of the object can
                // learn how it was split.
                initMPURequest.Metadata.Add(partSizeMetadataKey, $"{s3FileTransferState.PartSize}");
                InitiateMultipartUploadResponse initResponse = await s3FileTransferContext.Client.InitiateMultipartUploadAsync(initMPURequest);
                var uploadId = initResponse.UploadId;

                //save UploadId & Key info for next restart / resume requests
                s3FileTransferContext.AWSProgress.CurrentUploadID = uploadId;
                s3FileTransferContext.AWSProgress.EtagsForTheCurrentFile = new Dictionary<int, string>();
                s3FileTransferContext.AWSProgress.CurrentKey = s3FileTransferContext.KeyName;
                return uploadId;
            }
            else
            {
                // On resume, the parts already on S3 are loaded so that their ETags are reused.
                s3FileTransferState.PartETags = GetUploadedParts(s3FileTransferContext, uploadIdInfo);
                return uploadIdInfo;
            }
        }
        #endregion

        #region Download operation

        /// <summary>
        /// This method downloads the documents from aws bucket to local path.
        /// - create qviewclient with configuration
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        public async Task DownloadFileFromS3Async(FileUploadRequest request, CancellationToken cancellationToken)
        {
            try
            {
                _stoppingToken.ThrowIfCancellationRequested();
                await _jobsInProgressState.OnProgressAsync();
                UploadToAwsS3Parms jobParams = await GetJobDetails(request);
                var downloadRequest = jobParams.uploadRequestS3;
                // These fields are set per job before FastCopy and GetFolderDownloadPath read
                // them.
                _isBackupRestoreRequest = jobParams.IsBackupRestoreRequest;
                _s3Client = GetAWSClient(downloadRequest.aWSS3Config!);
                _isHashVefificationRequired = jobParams.IsHashVerificationRequired;
                _qviewCloudImport.AwsCopyProgress = new AWSProgress()
                {
                    FileName = downloadRequest.listUploadAWSRequest[0].Path,
                    TotalBytes = await GetTotalBytesFromAWS(downloadRequest.listUploadAWSRequest, _s3Client),
                    BytesTransferred = 0
                };
                //Do Fast Copy only if user's machine has space. 
                ValidateDownloadPath(downloadRequest.FileDownloadPath, _qviewCloudImport.AwsCopyProgress.TotalBytes);
                _genericJobResult.TotalDocumentCount = downloadRequest.listUploadAWSRequest.Count;

                _logger.LogInformation($"Updating Job status to inprogress: {request.JobId}");
                await UpdateProgress(request, (int)JobState.InProgress, dontCheckTime: true);
                int numberOfFilesProcessed = 0;

                foreach (UploadAWSRequest downloadParams in downloadRequest.listUploadAWSRequest)
                {
                    try
                    {
                        _stoppingToken.ThrowIfCancellationRequested();
                        var hasErrors = await FastCopy(downloadParams, downloadRequest.FileDownloadPath, _s3Client, request);
                        _genericJobResult.ProcessedDocumentCount++;
                        await UpdateProgress(request, (int)JobState.InProgress);
                        await ActivityLogCapture(request.FTKCUrl,request.EnterpriseApiKey, request.JobId, numberOfFilesProcessed);
                        _logger.LogInformation($"JobID : {request.JobId} -File downloaded sucessfully {downloadParams.KeyName}");
                        numberOfFilesProcessed++;
                        // FastCopy can report partial errors without throwing. The item still
                        // counts as processed but also adds to the error count.
                        if (hasErrors)
                        {
                            _genericJobResult.ErrorCount++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"JobID : {request.JobId} -Downloading failed for the file : {downloadParams.KeyName} with ther error {ex}");
                        _genericJobResult.ErrorCount++;
                    }
                }
                if (_genericJobResult.ErrorCount > 0)
                {
                    await UpdateProgress(request, (int)JobState.ErrorWhileProcessing, dontCheckTime: true);
                    return;
                }
                _qviewCloudImport.AwsCopyProgress.FinalBytesTransferred = _qviewCloudImport.AwsCopyProgress.TotalBytes;
                await UpdateProgress(request, (int)JobState.Succeeded, dontCheckTime: true);
            }
            catch (OperationCanceledException oce)
            {
                _logger.LogError(oce, $"JobID : {request.JobId} -Download with the error {oce}");
            }
            catch (Exception ex)
            {
                _genericJobResult.ErrorCount++;
                _logger.LogError(ex, $"JobID : {request.JobId} -Download with the error {ex}");
                await UpdateProgress(request, (int)JobState.Failed, dontCheckTime: true);
            }
            finally
            {
                _jobsInProgressState.RemoveJob(request.JobId);
                _linkedCancellationTokensource?.Dispose();
                _jobCancellationTokensource?.Dispose();
            }

        }
        /// <summary>
        /// VEquery for job details FTKC application using Job Id
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private async Task<UploadToAwsS3Parms> GetJobDetails(FileUploadRequest request)
        {
            try
            {
                // Query for Job details
                UploadToAwsS3Parms? result = new();
                var client = GetHttpClient(request.EnterpriseApiKey);
                // Get the details for fileupload request / file download request from OnBase File transfer application using job id
                while (result != null && result.IsReadyforLocalServiceProcess == false)
                {
                    var response = await client.GetAsync(request.FTKCUrl + $"getuploaddetails/{request.JobId}");
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = await response.Content.ReadFromJsonAsync<UploadToAwsS3Parms?>();
                        if (result != null && result.IsReadyforLocalServiceProcess == false)
                        {
                            Thread.Sleep(1000);
                        }

                        if (result?.FileDownloadPath != null)
                        {
                            result!.uploadRequestS3.FileDownloadPath = result.FileDownloadPath;
                        }
                    }
                    // A 409 Conflict while polling cancels the job token. The next line then
                    // throws and ends the loop.
                    CancelJobIfCancelledInFTKC(response);
                    _stoppingToken.ThrowIfCancellationRequested();
                }
                return result ?? new UploadToAwsS3Parms();
            }
            catch (Exception ex)
            {
                // Cancellation is wrapped here as well, so callers receive a plain Exception
                // rather than OperationCanceledException.
                throw new Exception("Get Job Details failed", ex);
            }
        }

        /// <summary>
        /// Gets the drive space for the given download path.
        /// </summary>
        /// <param name="downloadPath">The path of the file or directory to query.</param>
        /// <param name="totalbytes">When this method returns, contains the total number of bytes on the disk.</param>
        /// <param name="totalFreebytes">When this method returns, contains the free space of the disk in bytes.</param>
        /// <returns>true if the operation succeeds; otherwise, false.</returns>
        private bool GetDriveSpace(string downloadPath, out double totalbytes, out double totalFreebytes)
        {
            // The native call fills three values: bytes available to the caller, total bytes, and
            // total free bytes on the volume.
            var retVal = GetDiskFreeSpaceEx(downloadPath, out ulong freeb, out ulong totalb, out ulong totalfreeb);
            if (retVal)
            {
                totalbytes = totalb;
                totalFreebytes = totalfreeb;
                // Reports failure when the caller has no available bytes, even though the call
                // itself succeeded.
                return freeb != 0;
            }
            totalbytes = 0;
            totalFreebytes = 0;
            return false;
        }

        /// <summary>
        /// Handles download progress updates from S3ParallelDownloadService and triggers progress reporting.
        /// </summary>
        /// <param name="fileTransferProgress">Contains details about the ongoing file transfer</param>
        public void OnProgress(FileTransferProgress fileTransferProgress)
        {
            // Not awaited. Failures are caught and logged inside UpdateProgress.
            UpdateProgress(fileTransferProgress.Request, (long)fileTransferProgress.JobState);
        }

        /// <summary>
        /// Utility method 
        /// </summary>
        /// <param name="downloadParams"></param>
        /// <param name="localDir"></param>
        /// <param name="client"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        private async Task<bool> FastCopy(UploadAWSRequest downloadParams, string localDir, IAmazonS3 client, FileUploadRequest request)
        {
            _logger.LogInformation($"JobID : {request.JobId} -Downloading file : {downloadParams.KeyName}");
            var s3FileTransferContext = new S3FileTransferContext
                 (localDir,
                 downloadParams.BucketName,
                 downloadParams.KeyName,
                 _qviewCloudImport.AwsCopyProgress,
                 _s3Client,
                 request,
                 _isBackupRestoreRequest
                 );
            _s3ParallelDownload.Init(s3FileTransferContext);
            bool hasErrors = await _s3ParallelDownload.DownloadFromS3Async(_stoppingToken, OnProgress);
            // The download service updates FinalBytesTransferred, and BytesTransferred is aligned
            // to it after each item.
            _qviewCloudImport.AwsCopyProgress.BytesTransferred = _qviewCloudImport.AwsCopyProgress.FinalBytesTransferred;
            LogDownloadProgress(request);
            _stoppingToken.ThrowIfCancellationRequested();
            await UpdateProgress(request, (int)JobState.InProgress, dontCheckTime: true);

            // run integrity check
            if (_isHashVefificationRequired)
            {
                _stoppingToken.ThrowIfCancellationRequested();
                // Lists everything under the key prefix so that every downloaded object is
                // checked, not only the top-level key.
                var downloadedS3Objects = ListObject(downloadParams.BucketName, downloadParams.KeyName, client).GetAwaiter().GetResult();
                S3FileIntegrityValidator.ValidateAllDownloadedS3Files(downloadedS3Objects, downloadParams.BucketName, localDir, downloadParams.KeyName, _isBackupRestoreRequest,
                    _qviewCloudImport.AwsCopyProgress, client, _logger);
            }
            return hasErrors;
        }

        /// <summary>
        /// This is not copying properly when there is folder under the folder
        /// </summary>
        /// <param name="downloadParams"></param>
        /// <param name="localDir"></param>
        /// <param name="client"></param>
        /// <param name="_request"></param>
        private void DownloadDirectoy(UploadAWSRequest downloadParams, string localDir, IAmazonS3 client, FileUploadRequest _request)
        {
            _stoppingToken.ThrowIfCancellationRequested();
            bool isDownloadComplete = false;
            TransferUtility directoryTransferUtility = new TransferUtility(client);
            // For directory downloads, you specify a local directory and an S3 prefix (object key prefix). 
            // Files are written to the local file system directory only if an object with the specified prefix exists in the bucket.
            var downloadDirectoryRequest = new TransferUtilityDownloadDirectoryRequest
            {
                BucketName = downloadParams.BucketName,
                LocalDirectory = GetFolderDownloadPath(downloadParams.KeyName, localDir),
                S3Directory = downloadParams.KeyName
            };

            DateTime lastEventTime = DateTime.Now;
            downloadDirectoryRequest.DownloadedDirectoryProgressEvent += (obj, e) =>
            {
                // Throttled to one update every five seconds. The completion flag stops late
                // events from reporting after the download returns.
                if (DateTime.Now.Subtract(lastEventTime).TotalSeconds > 5 && !isDownloadComplete)
                {
                    _qviewCloudImport.AwsCopyProgress.FileName = e.CurrentFile;
                    _qviewCloudImport.AwsCopyProgress.FileCount = e.TotalNumberOfFiles;
                    _qviewCloudImport.AwsCopyProgress.BytesTransferred = _qviewCloudImport.AwsCopyProgress.FinalBytesTransferred + e.TransferredBytes;
                    lastEventTime = DateTime.Now;
                    LogDownloadProgress(_request);
                    UpdateProgress(_request, (int)JobState.InProgress).GetAwaiter().GetResult();
                }
            };
            directoryTransferUtility.DownloadDirectoryAsync(downloadDirectoryRequest, _stoppingToken).GetAwaiter().GetResult();
            isDownloadComplete = true;
        }

        /// <summary>
        /// This is not using in this implementation, but is working properly
        /// </summary>
        /// <param name="downloadParams"></param>
        /// <param name="localDir"></param>
        /// <param name="client"></param>
        /// <param name="_request"></param>
        private void DownloadFile(UploadAWSRequest downloadParams, string localDir, IAmazonS3 client, FileUploadRequest _request)
        {
            TransferUtility fileTransferUtility = new TransferUtility(client);
            bool isDownloadComplete = false;
            // For file downloads, you specify a local directory and an S3 object key.
            // The code downloads the object to the specified directory.
            var downloadRequest = new TransferUtilityDownloadRequest()
            {
                BucketName = downloadParams.BucketName,
                FilePath = Path.Combine(localDir, Path.GetFileName(downloadParams.KeyName)),
                Key = downloadParams.KeyName
            };
            DateTime lastEventTime = DateTime.Now;
            downloadRequest.WriteObjectProgressEvent += (obj, e) =>
            {
                if (DateTime.Now.Subtract(lastEventTime).TotalSeconds > 5 && !isDownloadComplete)
                {
                    _qviewCloudImport.AwsCopyProgress.BytesTransferred = _qviewCloudImport.AwsCopyProgress.FinalBytesTransferred + e.TransferredBytes;
                    lastEventTime = DateTime.Now;
                    _qviewCloudImport.AwsCopyProgress.FileName = e.Key;
                    LogDownloadProgress(_request);
                    UpdateProgress(_request, (int)JobState.InProgress).GetAwaiter().GetResult();
                }
            };
            fileTransferUtility.DownloadAsync(downloadRequest, _stoppingToken).GetAwaiter().GetResult();
            isDownloadComplete = true;
            LogDownloadProgress(_request);
        }

        /// <summary>
        /// Not able to download directly a folder during restore. So, created a folder with backup folder name and downloads into it and merges the result with the existing path
        /// given by user in the xml property
        /// </summary>
        /// <param name="key">//ex: key: Cloud_Migration/BackupConfigurationTest/</param>
        /// <param name="localDir">//ex: localdir: D:/Restore</param>
        /// <returns></returns>
        private string GetFolderDownloadPath(string key, string localDir)
        {
            string path;
            if (_isBackupRestoreRequest)
            {
                // Backup restores write directly into the given path so the result merges with the
                // existing tree.
                path = localDir;
            }
            else
            {
                // Uses the last segment of the key as the local folder name. For example,
                // "Cloud_Migration/BackupConfigurationTest/" under "D:/Restore" gives
                // "D:/Restore/BackupConfigurationTest". A key with no slash after the first
                // character is used whole.
                var folderName = key.TrimEnd('/');
                int lastSlashIndex = folderName.LastIndexOf("/");
                if (lastSlashIndex > 0)
                {
                    folderName = folderName.Substring(lastSlashIndex + 1);
                }
                path = Path.Combine(localDir, folderName);
            }
            return path;
        }

        /// <summary>
        /// Utility method
        /// </summary>
        /// <param name="_request"></param>
        private void LogDownloadProgress(FileUploadRequest _request)
        {
            _logger.LogInformation($"JobID : {_request.JobId} , CurrentFilr :{_qviewCloudImport.AwsCopyProgress.FileName} , TotalBytes : {_qviewCloudImport.AwsCopyProgress.TotalBytes} " +
                $",BytesTransfered: {_qviewCloudImport.AwsCopyProgress.BytesTransferred} , Percent : {_qviewCloudImport.AwsCopyProgress.BytesTransferred / _qviewCloudImport.AwsCopyProgress.TotalBytes}");

        }

        /// <summary>
        /// Utility method, lists the objects found in AWS s3 bucket
        /// </summary>
        /// <param name="bucketName"></param>
        /// <param name="prefix"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        private async Task<List<S3Object>> ListObject(string bucketName, string prefix, IAmazonS3 client)
        {
            var listRequest = new ListObjectsV2Request
            {
                BucketName = bucketName,
                Prefix = prefix
            };

            var s3Objects = new List<S3Object>();
            ListObjectsV2Response response;
            do
            {
                response = await client.ListObjectsV2Async(listRequest);
                // Zero-size keys ending in "/" are folder placeholders and are excluded. Empty
                // files with other names are kept.
                s3Objects.AddRange(response.S3Objects.Where(x => (x.Size > 0 || (!x.Key.EndsWith("/")))));
                // Pages through the listing with the continuation token until the response is no
                // longer truncated.
                listRequest.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);

            return s3Objects;
        }

        /// <summary>
        /// Validtes the path before download.
        /// </summary>
        /// <param name="fileDownloadPath"></param>
        /// <param name="totalBytes"></param>
        /// <exception cref="ApplicationException"></exception>
        private void ValidateDownloadPath(string? fileDownloadPath, double totalBytes)
        {
            double driveSpaceAvailable;
            double totalBytesOfTheDrive = 0;
            if (!string.IsNullOrEmpty(fileDownloadPath))
            {
                // Creates the folder first, so a missing path is created rather than rejected.
                Directory.CreateDirectory(fileDownloadPath);
                if (!HasWriteAccess(fileDownloadPath))
                {
                    throw new ApplicationException("The path is not accessible.");
                }
                GetDriveSpace(fileDownloadPath, out totalBytesOfTheDrive, out driveSpaceAvailable);
                // Compares against the volume's total free bytes. If the drive query fails, this
                // value is zero and any nonzero total is rejected.
                if (driveSpaceAvailable < totalBytes)
                {
                    throw new ApplicationException("There is not enough space on the disk. Please free up some space and try again.");
                }
            }
            else
            {
                throw new ApplicationException("Unable to get drive space. path is empty.");
            }
        }

        /// <summary>
        /// Utility method
        /// </summary>
        /// <param name="uploadAWSRequest"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        private async Task<double> GetTotalBytesFromAWS(List<UploadAWSRequest> uploadAWSRequest, IAmazonS3 client)
        {
            var TotalBytes = 0L;
            foreach (var item in uploadAWSRequest)
            {
                try
                {
                    var listRequest = new ListObjectsV2Request
                    {
                        BucketName = item.BucketName,
                        Prefix = item.KeyName
                    };
                    var sizeOfCurrentItem = 0L;

                    var s3Objects = new List<S3Object>();
                    ListObjectsV2Response response;
                    do
                    {
                        response = await client.ListObjectsV2Async(listRequest);
                        s3Objects.AddRange(response.S3Objects.Where(x => (x.Size > 0 || (!x.Key.EndsWith("/")))));
                        listRequest.ContinuationToken = response.NextContinuationToken;
                    } while (response.IsTruncated);

                    // The same placeholder filter as ListObject, so folder markers add nothing to
                    // the total.
                    sizeOfCurrentItem += s3Objects.Sum(x => x.Size);
                    item.Size = sizeOfCurrentItem;
                    TotalBytes += sizeOfCurrentItem;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return TotalBytes;
        }

        /// <summary>
        /// utility method
        /// To check whether write permissions are available for the given directory path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool HasWriteAccess(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // Writes and deletes a file named test.txt, which replaces and then removes
                    // any existing file of that name in the folder.
                    var testFilePath = Path.Combine(path, "test.txt");
                    File.WriteAllText(testFilePath, "test");
                    File.Delete(testFilePath);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Progress reporting to FTKC
        /// <summary>
        /// Updates progress either immediately or after 2 minutes based on the dontCheckTime flag.
        /// Further calls occur only after 2-minute interval.
        /// </summary>
        /// <param name="fileUploadRequest">Contains EnterpriseApiKey and FTKCUrl for update</param>
        /// <param name="jobStatus">Current job status like InProgress, Success, Failed</param>
        /// <param name="dontCheckTime">Immediately send updates to FTKC (true for Success/Failed)</param>
        private async Task UpdateProgress(FileUploadRequest fileUploadRequest, long jobStatus, bool dontCheckTime = false)
        {
            try
            {
                if (!ShouldSendProgress(dontCheckTime))
                    return;

                _logger.LogDebug($"_shutdownTokenProvider.Token.IsCancellationRequested {_shutdownTokenProvider.Token.IsCancellationRequested}");
                // Posts are skipped once service shutdown is requested, though the method still
                // returns normally.
                if (!_shutdownTokenProvider.Token.IsCancellationRequested)
                {
                    var client = GetHttpClient(fileUploadRequest.EnterpriseApiKey);
                    // Allows a slow server up to two minutes before the post times out.
                    client.Timeout = new TimeSpan(0, 2, 0);

                    lock (_qviewCloudImport)
                    {
                        // Serialized under the lock so that part tasks cannot change the progress
                        // object halfway through.
                        _genericJobResult.RealData = JsonConvert.SerializeObject(_qviewCloudImport);
                    }
                    var response = await client.PostAsJsonAsync(
                        $"{fileUploadRequest.FTKCUrl}uploadprogress/" + fileUploadRequest.JobId + "/" + jobStatus,
                        _genericJobResult);

                    // Every progress post doubles as a cancellation check: a 409 Conflict reply
                    // stops the local job.
                    CancelJobIfCancelledInFTKC(response);

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Update Progress failed !!!!, {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // All errors are logged and swallowed, so a failed progress post never fails the
                // transfer.
                _logger.LogError(ex, $"JobID : {fileUploadRequest.JobId}" + "Error in update progress");
            }
        }
        /// <summary>
        /// Determines whether a progress update should be sent based on time interval.
        /// Uses atomic compare and swap (CAS) to ensure only one thread triggers update per 2 minutes.
        /// </summary>
        /// <param name="dontCheckTime">If true, always allow sending progress</param>
        /// <returns>True if allowed to send progress, false if within wait time</returns>
        private bool ShouldSendProgress(bool dontCheckTime)
        {
            // Always allow progress if flag is true
            if (dontCheckTime)
                return true;

            // _lastUpdateTicks starts at zero, so the first timed call always passes the
            // two-minute check.
            long now = DateTime.UtcNow.Ticks;

            // Read previous timestamp atomically
            long lastTicks = Interlocked.Read(ref _lastUpdateTicks);

            // Check if 2 minutes have passed since last update
            if (TimeSpan.FromTicks(now - lastTicks).TotalMinutes < 2)
                return false; // Not enough time, skip update

            // Only the thread that wins the CAS comparison should send update
            return Interlocked.CompareExchange(ref _lastUpdateTicks, now, lastTicks) == lastTicks;
        }
        /// <summary>
        /// Checks if the HTTP response indicates that the job was cancelled in FTKC.
        /// If cancelled, triggers local cancellation using the job cancellation token.
        /// </summary>
        /// <param name="response">HTTP response received from FTKC after a status update</param>
        private void CancelJobIfCancelledInFTKC(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _jobCancellationTokensource.Cancel();
            }
        }
        /// <summary>
        /// do activity log capture for this file transfer.
        /// </summary>
        /// <param name="progressApiUrl"></param>
        /// <param name="enterpriseApiKey"></param>
        /// <param name="jobId"></param>
        /// <param name="index"></param>
        private async Task ActivityLogCapture(string progressApiUrl, string enterpriseApiKey, long jobId, int index)
        {
            var client = GetHttpClient(enterpriseApiKey);
            client.Timeout = new TimeSpan(0, 2, 0);

            lock (_qviewCloudImport)
            {
                _genericJobResult.RealData = JsonConvert.SerializeObject(_qviewCloudImport);
            }

            // a failed capture is ignored
            await client.PostAsJsonAsync(
                progressApiUrl + $"activitylogcapture/{jobId}/{index}",
                _genericJobResult);
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// this method provides aws s3 client
        /// profile is creted, then region and credentials are passed to create the s3 client.
        /// </summary>
        /// <param name="config"></param>
        /// <returns>returns s3 client</returns>
        private AmazonS3Client GetAWSClient(AWSS3Config config)
        {
            AmazonS3Client? s3Client = null;
            CredentialProfileOptions options = new CredentialProfileOptions()
            {
                AccessKey = config.ClientKey,
                SecretKey = config.ClientSecret
            };
            CredentialProfile basicProfile = new CredentialProfile("basic_profile", options);
            // For private cloud, Region carries the service URL rather than a region name, so it
            // is not parsed as a region.
            if (!config.IsPrivateCloud)
            {
                // for private cloud we should not be setting the region
                basicProfile.Region = RegionEndpoint.GetBySystemName(config.Region);
            }

            // The credentials come from this job's profile in memory: it is not registered in the
            // SDK credential store, which every job would share under the same name.
            if (AWSCredentialsFactory.TryGetAWSCredentials(basicProfile, null, out var credentials))
            {
                if (config.IsPrivateCloud)
                {
                    var s3Config = new AmazonS3Config
                    {
                        ServiceURL = config.Region,
                        ForcePathStyle = config.ForcePathStyle,
                    };

                    s3Client = new AmazonS3Client(credentials, s3Config);
                }
                else
                {
                    s3Client = new AmazonS3Client(credentials, RegionEndpoint.GetBySystemName(config.Region));
                }
            }
            // Returns null when the profile or its credentials cannot be resolved.
            return s3Client!;
        }

        /// <summary>
        /// Method to get the httpclient
        /// </summary>
        /// <returns></returns>
        private HttpClient GetHttpClient(string enterpriseApiKey)
        {
            HttpClient client = _httpClientFactory.CreateClient();
            // Clears all default headers so that only this request's API key is sent.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.TryAddWithoutValidation("EnterpriseApiKey", enterpriseApiKey);
            return client;
        }

        /// <summary>
        /// method to get relative path,
        /// it will be used to create keyname
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="fullPath"></param>
        /// <returns>returns relative path</returns>
        private string GetRelativePath(string basePath, string fullPath)
        {
            // Uri treats a base without a trailing separator as a file and drops its last folder
            // from the relative result.
            if (!basePath.EndsWith("\\") && !basePath.EndsWith("/"))
                basePath += Path.DirectorySeparatorChar;

            Uri baseUri = new Uri(basePath);
            Uri fullUri = new Uri(fullPath);
            // MakeRelativeUri escapes characters such as spaces, so the result is unescaped back
            // into the real file name.
            string relativePath = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar));
            return relativePath;
        }
        /// <summary>
        /// Calculates the optimal part size in bytes and total number of parts for a multipart upload.
        /// Ensures total parts not exceed AWS limt of 10,000 by de=zynamically increasing the part size accordingly.
        /// </summary>
        /// <param name="partSize"></param>
        /// <param name="fileSize"></param>
        /// <param name="totalParts"></param>
        /// <returns></returns>
        private Tuple<int, int> CalculatePartSize(int partSize, long fileSize, int totalParts)
        {
            // Doubles the part size until the part count fits within the 10,000-part multipart
            // limit. For example, a 100 GB file at 5 MB needs 20,480 parts, at 10 MB it needs
            // 10,240, and at 20 MB it needs 5,120, where the loop stops.
            while (totalParts > 10000)
            {
                partSize += partSize;
                // Ceiling division, so a partial last part still counts as a part.
                totalParts = (int)((fileSize + partSize - 1) / partSize);
            }
            return new Tuple<int, int>(totalParts, partSize);
        }

        /// <summary>
        /// Calculates the total size, in bytes, of the files in the list of upload parameters.
        /// </summary>
        /// <param name="parms"></param>
        /// <returns>size of all files</returns>
        private double ObjectSize(UploadRequestS3? parms)
        {
            double totalSize = 0;
            // Folders are sized recursively and files by their length. A missing file or folder
            // throws before any upload starts.
            foreach (UploadAWSRequest request in parms?.listUploadAWSRequest!)
            {
                if (request.IsFolder)
                {
                    totalSize += GetFolderSize(request.Path);
                    continue;
                }
                totalSize += new FileInfo(request.Path).Length;
            }
            return totalSize;
        }
        /// <summary>
        /// Calculates the total size, in bytes, of all files within a directory, including files in subdirectories.
        /// </summary>
        /// <param name="folderPath">folderpath</param>
        /// <returns>size of all files including subdirectories</returns>
        /// <exception cref="DirectoryNotFoundException"></exception>
        private static long GetFolderSize(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"The directory '{folderPath}' does not exist.");
            }

            long totalSize = 0;

            // Enumerate all files in the directory and subdirectories
            foreach (var filePath in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Use FileInfo to get file size
                    var fileInfo = new FileInfo(filePath);
                    totalSize += fileInfo.Length;
                }
                catch (Exception)
                {
                    // Skip the file if it is inaccessible (e.g., locked or permission denied)
                }
            }
            return totalSize;
        }
        /// <summary>
        /// utility method to calculate the MD5 Hash
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static string CalculateMD5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(data);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds the ETag S3 reports for a multipart object: the MD5 of the concatenated binary
        /// part MD5s, in hex, with "-" and the part count appended, all in quotes. For example,
        /// three parts give a value ending in "-3". Parts are hashed in part-number order because
        /// the dictionary order is not guaranteed.
        /// </summary>
        internal static string CalculateExpectedETag(Dictionary<int, string> partMD5s)
        {
            // Sort parts by part number
            var sortedPartMD5s = partMD5s.OrderBy(p => p.Key).Select(part =>
            {
                return HexStringToByteArray(part.Value);
            }).ToList();

            // Combine part MD5s into a single byte array
            using (var combinedHashStream = new MemoryStream())
            {
                foreach (var partHash in sortedPartMD5s)
                {
                    combinedHashStream.Write(partHash, 0, partHash.Length);
                }

                // Hash the combined byte array
                using (var md5 = MD5.Create())
                {
                    var combinedHash = md5.ComputeHash(combinedHashStream.ToArray());
                    var finalETag = BitConverter.ToString(combinedHash).Replace("-", "").ToLowerInvariant();
                    return $"\"{finalETag}-{sortedPartMD5s.Count}\"";
                }
            }
        }
        /// <summary>
        /// Expects an even-length hex string. With odd input the last Substring call runs past the
        /// end and throws.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            int numberChars = hex.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        private async Task HandleUploadCompletion(
            S3FileTransferContext s3FileTransferContext,
            string responseETag)
        {
            // Update progress tracking after successful upload
            FileInfo fileinfo = new FileInfo(s3FileTransferContext.FilePath);
            // Adds the finished file's full length to the running total that later progress
            // reports build on.
            s3FileTransferContext.AWSProgress.FinalBytesTransferred += fileinfo.Length;
            // Clears the resume data, because a completed file must not be resumed.
            s3FileTransferContext.AWSProgress.CurrentKey = null;
            s3FileTransferContext.AWSProgress.CurrentUploadID = null;
            s3FileTransferContext.AWSProgress.EtagsForTheCurrentFile = new();

            await UpdateProgress(s3FileTransferContext.Request, (long)JobState.InProgress);
        }

        #endregion
    }
}
