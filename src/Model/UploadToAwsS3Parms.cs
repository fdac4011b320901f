/*
 * Request models for S3 upload work. UploadAWSRequest describes one path or folder to send,
 * UploadRequestS3 groups such entries with the S3 config, and UploadToAwsS3Parms wraps that with
 * job-level flags.
 */
using System.Collections.Generic;

namespace CloudFileTransferService.Model
{
    public class UploadAWSRequest
    {
        public string BucketName { get; set; }
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public string SearchPattern { get; set; }
        public string KeyName { get; set; }
        public double Size { get; set; }
        /// <summary>
        /// Defaults to "Upload" when the sender does not set it.
        /// </summary>
        public string Type { get; set; } = "Upload";
        public long WrapperCaseId { get; set; }
        public bool SearchInTopDirectory { get; set; }
        public bool IsArchiveAfterUpload { get; set; }
    }

    public class UploadRequestS3
    {
        public UploadRequestS3()
        {
            // Only the list is created here; aWSS3Config and uploadAWSRequest stay null until they
            // are assigned.
            listUploadAWSRequest = new List<UploadAWSRequest>();
        }
        public AWSS3Config aWSS3Config { get; set; }
        public UploadAWSRequest uploadAWSRequest { get; set; }
        public List<UploadAWSRequest> listUploadAWSRequest { get; set; }
        public string FileDownloadPath { get; set; }
    }

    public class UploadToAwsS3Parms
    {
        public UploadRequestS3 uploadRequestS3 { get; set; }
        public bool IsASegmentFile { get; set; }
        public bool IsChildJob { get; set; }
        public string ChildJobIds { get; set; }
        public string PathToCopy { get; set; }
        public string UploadFileType { get; set; }
        public bool UseJsonConfig { get; set; }
        public bool ProcessbyLocalService { get; set; }
        public bool IsReadyforLocalServiceProcess { get; set; }
        public bool IsBackupRestoreRequest {  get; set; } 
        /// <summary>
        /// Independent of UploadRequestS3.FileDownloadPath; setting one does not set the other.
        /// </summary>
        public string FileDownloadPath { get; set; }
        /// <summary>
        /// The only flag here that defaults to true; every other bool in this class starts false.
        /// </summary>
        public bool IsHashVerificationRequired { get; set; } = true;
        public bool IsRequestFromEDDM {  get; set; }
    }
}
