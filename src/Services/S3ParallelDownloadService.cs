/*
 * Downloads every object under an S3 key prefix into a local folder, fetching each object as
 * fixed-size byte ranges in parallel and recording finished ranges so an interrupted file can
 * resume. Init must run first, because it loads the client, bucket, prefix, target folder and
 * shared progress objects that every other method reads. DownloadFromS3Async lists the objects
 * page by page, drops keys the shared AWSProgress already marks complete, and downloads the rest
 * one file at a time. Each file is built in a ".tmp" file with a ".progress" sidecar of finished
 * part numbers, then moved to its final path, which gains a copy suffix if the name is taken. A
 * failure on one file sets the returned retry flag and the loop continues, while cancellation
 * propagates.
 */
using Amazon.S3;
using Amazon.S3.Model;
using CloudFileTransferService.Model;
using System.Collections.Concurrent;

namespace CloudFileTransferService.Services
{
    public class S3ParallelDownloadService
    {
        private IAmazonS3 _client;
        private string _bucketName;
        private AWSProgress _aWSProgress;
        /// <summary>
        /// One instance serves the whole run: Init fills its request and state, and it is the
        /// object handed to every progress callback.
        /// </summary>
        private FileTransferProgress _fileTransferProgress = new FileTransferProgress();
        private string _downloadPath;
        private string _key;
        private bool _isBackupRestoreRequest = false;
        private readonly ILogger<S3ParallelDownloadService> _logger;
        private readonly int _partSizeForAwsUploadandDownLoadInMB;

        private readonly int MaxDegreeOfParallelism = 10;//assigning the maximum degree of parallelism for the downloading operation


        public S3ParallelDownloadService(ILogger<S3ParallelDownloadService> logger, IConfiguration configuration)
        {
            _logger = logger;
            // The setting is in megabytes and defaults to 5 when absent, so each range request
            // asks for 5 * 1024 * 1024 = 5,242,880 bytes.
            _partSizeForAwsUploadandDownLoadInMB = configuration.GetValue<int>("AppSettings:PartSizeForAwsUploadandDownLoad", 5);

        }
        /// <summary>
        /// Must be called before DownloadFromS3Async, which reads only these fields and takes no
        /// request of its own.
        /// </summary>
        public void Init(S3FileTransferContext aWSS3DownloadRequest)
        {
            _client = aWSS3DownloadRequest.Client;
            _bucketName = aWSS3DownloadRequest.BucketName;
            _aWSProgress = aWSS3DownloadRequest.AWSProgress;
            _downloadPath = aWSS3DownloadRequest.FilePath;
            _key = aWSS3DownloadRequest.KeyName;
            _isBackupRestoreRequest = aWSS3DownloadRequest.IsBackupRestoreRequest;
            _fileTransferProgress.Request = aWSS3DownloadRequest.Request;
            _fileTransferProgress.JobState = JobState.InProgress;
            

        }
        /// <summary>
        /// Returns true when at least one file failed with a non-cancellation error, so the caller
        /// can run it again. Files already marked complete in AWSProgress are skipped on that run.
        /// Listing errors are logged and rethrown rather than returned as a flag.
        /// </summary>
        public async Task<bool> DownloadFromS3Async(CancellationToken cancellationToken, Action<FileTransferProgress> progress)
        {
            bool isDownloadRetry = false;

            try
            {
                var listRequest = new ListObjectsV2Request
                {
                    BucketName = _bucketName,
                    Prefix = _key,//It holds the folder structure need to be downloaded.
                };
                // Get all the S3 objects in the list with the prefix includes all the subfolders objects
                var objectList = new List<S3Object>();
                // S3 returns listings in pages; each response's continuation token goes into the
                // next request until it comes back null.
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var response = await _client.ListObjectsV2Async(listRequest, cancellationToken);
                    // Any zero-size key ending in "/" is a folder marker with no content, so
                    // subfolder markers are dropped as well as the prefix itself.
                    objectList.AddRange(response.S3Objects.Where(x => x.Size > 0 || !x.Key.EndsWith("/"))); //This filters out the very first folder, which is the prefix itself. 
                    listRequest.ContinuationToken = response.NextContinuationToken;
                }
                while (listRequest.ContinuationToken != null);

                #region remove sucess
                var sucessfulyProcessedFiles = new List<string>();
                // The completed keys are copied out under the shared object's lock, and only that
                // copy is used after the lock is released.
                lock (_aWSProgress)
                {
                    sucessfulyProcessedFiles = _aWSProgress?.ETagForAllFiles?.ToList()
                                          .Where(x => x.IsUploadOrDownloadComplete)
                                          .Select(x => x.ObjectKey)
                                          .ToList();
                }
                // Example: if the listing returns a, b and c and a is already complete, only b and
                // c are downloaded.
                objectList.RemoveAll(x => sucessfulyProcessedFiles.Contains(x.Key));
                #endregion
                #region parallel
                // Files run one after another; the parallelism is only across the parts of a
                // single file.
                foreach (S3Object s3Object in objectList)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        string localFilePath = GetLocalFilePath(_downloadPath, _key, s3Object.Key, _isBackupRestoreRequest);
                        string myFolder = Path.GetDirectoryName(localFilePath);
                        // Create directory for files if it doesnot exists
                        if (!Directory.Exists(myFolder))
                        {
                            Directory.CreateDirectory(myFolder);
                        }

                        progress(_fileTransferProgress);
                        _logger.LogInformation($"DownloadFileParallelWithResume: Download started for the file {s3Object.Key}");
                        await DownloadFileParallelWithResume(s3Object, localFilePath, progress, cancellationToken);
                        _logger.LogInformation($"DownloadFileParallelWithResume: Download completed for the file {s3Object.Key}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation stops the whole run instead of being counted as a failed
                        // file.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The error is logged, and the loop goes on to the next object.
                        isDownloadRetry = true;
                        _logger.LogError(ex, $"JobID : {_fileTransferProgress.Request.JobId} getRequest.Key {s3Object.Key} Error on downloading the file : {s3Object.Key}. Message: {ex.Message}");
                    }
                }
                #endregion

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"JobID : {_fileTransferProgress.Request.JobId} DownloadFolderWithResume(){ex} ");
                throw;
            }
            return isDownloadRetry;
        }
      
        /// <summary>
        /// Reads the object's size, splits it into parts, preallocates a temp file, and fetches the
        /// parts with up to MaxDegreeOfParallelism workers. Parts listed in the progress file are
        /// skipped, and each new part is written at its offset before being recorded.
        /// </summary>
        private async Task DownloadFileParallelWithResume(S3Object s3Object, string filePath, Action<FileTransferProgress> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int partSize = _partSizeForAwsUploadandDownLoadInMB * 1024 * 1024;

            string keyName = s3Object.Key;
            string tempFile = filePath + ".tmp";
            string progressFilePath = filePath + ".progress";

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var metadataResponse = await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = _bucketName,
                    Key = keyName,
                });

                long totalFileSize = metadataResponse.ContentLength;
                // Ceiling division: a 12,582,912-byte file with 5,242,880-byte parts gives
                // (12,582,912 + 5,242,879) / 5,242,880 = 3 parts; an empty object gives 0.
                long totalParts = (totalFileSize + partSize - 1) / partSize;



                // The progress file stores part numbers counting from 1, while the loop index
                // below counts from 0.
                HashSet<int> completedParts = LoadProgress(progressFilePath);

                // OpenOrCreate keeps the bytes of an earlier partial temp file, so the parts
                // recorded in the progress file stay valid on resume.
                using (var fileStream = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, partSize))
                {
                    try
                    {
                        // Preallocating the full length lets each part be written at its own
                        // offset in any order.
                        fileStream.SetLength(totalFileSize);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Error setting file length: {ex.Message}");
                        // The stream holds the file without sharing: it is closed before the delete.
                        fileStream.Dispose();
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                        throw;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    var parallelOptions = new ParallelOptions
                    {
                        CancellationToken = cancellationToken,
                        MaxDegreeOfParallelism = this.MaxDegreeOfParallelism 
                    };

                    // Parallel.For blocks until every part is finished or the loop stops; an
                    // exception thrown in a part surfaces after the loop as an AggregateException.
                    Parallel.For(0, totalParts, parallelOptions, partNumber =>
                    {
                        try
                        {
                            parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                            lock (completedParts)
                            {
                                // Index 0 is part 1, so the check adds one.
                                if (completedParts.Contains((int)(partNumber + 1)))
                                    return;
                            }
                            // Example with the 12,582,912-byte file: index 2 gives offset
                            // 10,485,760, remaining 2,097,152, and bytesToRead = min(5,242,880,
                            // 2,097,152) = 2,097,152.
                            long offset = partNumber * partSize;

                            long remainingBytes = totalFileSize - offset;
                            long bytesToRead = Math.Min(partSize, remainingBytes);


                            var getRequest = new GetObjectRequest
                            {
                                BucketName = _bucketName,
                                Key = keyName,
                                ByteRange = new ByteRange(offset, offset + bytesToRead - 1)
                            };

                            // The loop body is a synchronous delegate, so the async call is waited
                            // on here.
                            using (var getResponse = _client.GetObjectAsync(getRequest, parallelOptions.CancellationToken).GetAwaiter().GetResult())
                            {
                                using (var stream = getResponse.ResponseStream)
                                {
                                    byte[] buffer = new byte[bytesToRead];
                                    int totalBytesRead = 0;
                                    int bytesRead = 0;
                                    // A single Read may return fewer bytes than asked, so reading
                                    // repeats until the buffer is full or the stream ends.
                                    while (totalBytesRead < bytesToRead)
                                    {
                                        parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                                        int bytesToReadRemaining = (int)(bytesToRead - totalBytesRead);
                                        bytesRead = stream.Read(buffer, totalBytesRead, bytesToReadRemaining);

                                        if (bytesRead == 0)
                                            break;

                                        totalBytesRead += bytesRead;
                                    }
                                    // A short read is accepted only when it reaches the end of the
                                    // object; otherwise the part fails.
                                    if (totalBytesRead != bytesToRead && (offset + totalBytesRead) != totalFileSize)
                                    {
                                        throw new Exception($"Expected to read {bytesToRead} bytes but got {totalBytesRead} bytes for part {partNumber}.");
                                    }
                                    // All workers share one FileStream, so the seek and write must
                                    // happen together; otherwise another thread could move the
                                    // position between them.
                                    lock (fileStream)
                                    {
                                        if (offset >= 0 && offset < fileStream.Length)
                                        {
                                            fileStream.Seek(offset, SeekOrigin.Begin);
                                            fileStream.Write(buffer, 0, totalBytesRead);
                                        }
                                        
                                    }
                                    parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                                    // The counters, the callback, the part set and its file are
                                    // updated under one lock, and a part is recorded only after
                                    // its bytes have been passed to the stream.
                                    lock (completedParts)
                                    {
                                        _aWSProgress.BytesTransferred += bytesToRead;
                                        progress(_fileTransferProgress);
                                        completedParts.Add((int)partNumber + 1);
                                        SaveProgress(progressFilePath, completedParts);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Error JobID : {_fileTransferProgress.Request.JobId} getRequest.Key {keyName} ", ex);
                            throw;
                        }
                    });
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The per-part byte counts are replaced by the running total of whole finished
                // objects.
                _aWSProgress.FinalBytesTransferred += s3Object.Size;
                _aWSProgress.BytesTransferred = _aWSProgress.FinalBytesTransferred;
                progress(_fileTransferProgress);

                // An existing file at the target is not overwritten; the download takes the next
                // free copy name.
                filePath = UpdateFilePathIfAlreadyExists(filePath);
                File.Move(tempFile, filePath);
                if (File.Exists(progressFilePath))
                {
                    // The sidecar is removed only after the move, so a failure before then still
                    // leaves resume data.
                    File.Delete(progressFilePath);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling discards both files, so the next attempt at this object starts again
                // from part one.
                CleanUpFiles(new List<string> { progressFilePath, tempFile });
                throw;
            }
            catch (Exception ex)
            {
                // Other errors leave the temp and progress files in place, so a later run resumes
                // from the recorded parts.
                _logger.LogError($"DownloadFileParallelWithResume() {ex}");
                throw;
            }
        }
        /// <summary>
        /// Where an object under the item's key prefix is written in the download folder.
        /// </summary>
        internal static string GetLocalFilePath(string downloadPath, string prefix, string key, bool isBackupRestoreRequest)
        {
            // Example: prefix "a/b/" and key "a/b/c.txt" give "a\b\c.txt"; GetLastPathFromPrefix
            // drops the leading "a\", so the result is downloadPath\b\c.txt, keeping the prefix's
            // last folder.
            if (!isBackupRestoreRequest)
            {
                var mergedResponse = key.Replace("/", @"\");
                string pathFromS3 = GetLastPathFromPrefix(prefix, mergedResponse);
                return Path.Combine(downloadPath, pathFromS3);
            }
            // Here the whole prefix is removed: prefix "a/b" and key "a/b/c.txt" give "/c.txt",
            // trimmed to "c.txt".
            var s3Path = key.StartsWith(prefix) ? key.Replace(prefix, "").TrimStart('/') : key;
            return Path.Combine(downloadPath, s3Path.Replace("/", @"\"));
        }

        /// <summary>
        /// Keeps the last folder of the prefix and everything below it by removing the earlier
        /// folders from the backslash path.
        /// </summary>
        internal static string GetLastPathFromPrefix(string prefix, string pathFromS3)
        {
            if (string.IsNullOrEmpty(prefix))
                return pathFromS3;

            //If prefix itself a file name (merged bucket case)
            if (Path.HasExtension(prefix))
            {
                // Example: prefix "a/b/file.zip" returns "file.zip" whatever the key is.
                return Path.GetFileName(prefix);
            }


            var cleanedPrefix = prefix.TrimEnd('/');
            int lastSlashIndex = cleanedPrefix.LastIndexOf("/");
            // A prefix with only one folder, such as "b/", has no slash after trimming, so the key
            // path is returned unchanged.
            if (lastSlashIndex > 0)
            {
                var excludePrefix = cleanedPrefix.Substring(0, lastSlashIndex).Replace("/", "\\");
                if (pathFromS3.StartsWith(excludePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return pathFromS3.Substring(excludePrefix.Length + 1); // Remove prefix including leading slash
                }
            }

            return pathFromS3; // Fallback: return original if no matching prefix, added to handle scenarios where like legacy bucket with no or different prefixes for files


        }

        /// <summary>
        /// The whole set is rewritten each time, with one part number per line.
        /// </summary>
        private void SaveProgress(string progressFilePath, HashSet<int> completedParts)
        {
            File.WriteAllLines(progressFilePath, completedParts.Select(x => x.ToString()));
        }

        private void CleanUpFiles(List<string> files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
        /// <summary>
        /// Example: if "report.pdf" exists, it tries "report( copy - 1).pdf", then "report( copy -
        /// 2).pdf", until a free name is found.
        /// </summary>
        private string UpdateFilePathIfAlreadyExists(string filePath)
        {
            string directory = Path.GetDirectoryName(filePath) ?? string.Empty;
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            int copyCount = 1;

            while (File.Exists(filePath))
            {
                filePath = Path.Combine(directory, $"{fileNameWithoutExtension}( copy - {copyCount}){extension}");
                copyCount++;
            }

            return filePath;

        }

        /// <summary>
        /// With no progress file the set is empty, and every part is downloaded.
        /// </summary>
        private HashSet<int> LoadProgress(string progressFilePath)
        {
            if (File.Exists(progressFilePath))
            {
                var progressLines = File.ReadAllLines(progressFilePath);

                return new HashSet<int>(progressLines.Select(int.Parse));
            }
            return new HashSet<int>();
        }
    }
}
