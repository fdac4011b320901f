/*
 * Contract for finding segment files linked to a path or folder, testing paths for segment files,
 * and adding segments to an UploadToAwsS3Parms request.
 */
using System.Collections.Generic;
using CloudFileTransferService.Model;

namespace CloudFileTransferService.Services
{
    public interface ISegmentFileHandler
    {
        List<string> GetAssociatedSegmentFiles(string filePath, bool isFolder);
        bool IsSegmentFile(string filePath);
        bool HasAnySegmentFile(List<string> filePathList);
        void AddSegmentsToUploadRequestS3(UploadToAwsS3Parms options);
    }
}
