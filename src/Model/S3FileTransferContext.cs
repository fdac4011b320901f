/*
 * Two primary-constructor classes. The first carries the inputs of a single S3 object transfer:
 * path, bucket, key, client, progress and request. The second holds the part bookkeeping for that
 * transfer.
 */
using System.Collections.Generic;
using Amazon.S3;
using Amazon.S3.Model;

namespace CloudFileTransferService.Model
{
    public class S3FileTransferContext(string filePath, string bucketName, string keyName, AWSProgress aWSProgress, AmazonS3Client client, FileUploadRequest request, bool isBackupRestoreRequest = false)
    {
        public string FilePath { get; set; } = filePath;
        public string BucketName {  get; set; } = bucketName;
        public string KeyName {  get; set; } = keyName;
        public AWSProgress AWSProgress {  get; set; } = aWSProgress;
        public AmazonS3Client Client {  get; set; } = client;
        public FileUploadRequest Request {  get; set; } = request;
        public bool IsBackupRestoreRequest {  get; set; } = isBackupRestoreRequest;
    }

    /// <summary>
    /// The running byte count starts from initialBytesTransfered, so passing 5000000 starts
    /// BytesTransferredUptoCurrentPart at 5000000 while IsUploadComplete starts false. PartETags is
    /// the caller's own list instance, so additions made through it are seen by the caller.
    /// </summary>
    public class S3FileTransferState(double initialBytesTransfered, int partSize, int totalParts, List<PartETag> partETags)
    {
        public bool IsUploadComplete { get; set; } = false;
        public double BytesTransferredUptoCurrentPart { get; set; } = initialBytesTransfered;
        public int PartSize {  get; set; } = partSize;
        public int TotalParts { get; set; } = totalParts;
        public List<PartETag> PartETags { get; set; } = partETags;
    }
}
