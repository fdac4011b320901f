using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloudFileTransferService.Model;
using CloudFileTransferService.Repositories;

namespace CloudFileTransferService.Services
{
    /// <summary>
    /// Finds the segments of a split image: a file whose extension is one of FileUploadRepository's
    /// segment extensions followed by digits (image.E01, image.ad1), and its siblings of the same
    /// name and extension with other numbers (image.E02, image.E03 ...).
    /// </summary>
    public class SegmentFileHandler : ISegmentFileHandler
    {
        public bool IsSegmentFile(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            return FileUploadRepository.extensionList.Any(segmentExtension =>
                extension.Length > segmentExtension.Length
                && extension.StartsWith(segmentExtension, StringComparison.Ordinal)
                && extension.Substring(segmentExtension.Length).All(char.IsAsciiDigit));
        }

        public bool HasAnySegmentFile(List<string> filePathList)
        {
            return filePathList.Any(IsSegmentFile);
        }

        /// <summary>
        /// The segments that belong with the given one, itself included. A folder is uploaded whole,
        /// so it has none.
        /// </summary>
        public List<string> GetAssociatedSegmentFiles(string filePath, bool isFolder)
        {
            if (isFolder || !IsSegmentFile(filePath))
            {
                return new List<string>();
            }
            string fullPath = Path.GetFullPath(filePath);
            string segmentStem = TrimSegmentNumber(fullPath);
            return Directory.GetFiles(Path.GetDirectoryName(fullPath)!)
                .Where(sibling => IsSegmentFile(sibling) && TrimSegmentNumber(sibling) == segmentStem)
                .OrderBy(sibling => sibling, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Adds an upload of every sibling segment of each listed segment file that the job does not
        /// list yet, in the same bucket and under the same key folder as the listed one.
        /// </summary>
        public void AddSegmentsToUploadRequestS3(UploadToAwsS3Parms options)
        {
            var uploadRequests = options.uploadRequestS3.listUploadAWSRequest;
            foreach (var segmentRequest in uploadRequests.Where(item => !item.IsFolder && IsSegmentFile(item.Path)).ToList())
            {
                string keyFolder = segmentRequest.KeyName.Substring(0, segmentRequest.KeyName.LastIndexOf('/') + 1);
                foreach (string segment in GetAssociatedSegmentFiles(segmentRequest.Path, false))
                {
                    if (!uploadRequests.Any(item => Path.GetFullPath(item.Path) == segment))
                    {
                        uploadRequests.Add(new UploadAWSRequest
                        {
                            BucketName = segmentRequest.BucketName,
                            Path = segment,
                            KeyName = keyFolder + Path.GetFileName(segment)
                        });
                    }
                }
            }
        }

        private static string TrimSegmentNumber(string filePath)
        {
            return filePath.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        }
    }
}
