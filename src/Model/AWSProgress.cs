/*
 * Progress record for an S3 transfer: byte totals, the current object key and upload id, and ETags
 * per part and per file.
 */
using System.Collections.Generic;

namespace CloudFileTransferService.Model
{
    public class AWSProgress
    {
        public double TotalBytes { get; set; }
        public double BytesTransferred { get; set; }
        public double FinalBytesTransferred { get; set; }
        public string FileName { get; set; }
        public long FileCount { get; set; }
        public string CurrentKey { get; set; }
        public string CurrentUploadID { get; set; }
        public bool isEvidenceSentForProcess { get; set; }
        /// <summary>
        /// Both collections start empty rather than null; the dictionary's int keys are unique, so
        /// calling Add twice with the same key throws.
        /// </summary>
        public Dictionary<int, string> EtagsForTheCurrentFile { get; set; } = new Dictionary<int, string>();
        public List<ETagForTheFile> ETagForAllFiles { get; set; } = new List<ETagForTheFile>();
    }

    public class ETagForTheFile
    {
        public string ObjectKey { get; set; }
        public string EtagCalculatedForTheFile { get; set; }
        public string EtagFromAWSForTheFile { get; set; }
        public bool IsHashVerified { get; set; }
        public bool IsUploadOrDownloadComplete { get; set; }
    }
}
