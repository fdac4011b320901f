/*
 * Recomputes S3 ETags from local files after an upload or a download and records each comparison
 * in the job's progress. A single-part object is checked against the MD5 of the whole file. A
 * multipart one is checked by hashing the file in parts of the stored part size and then combining
 * the part hashes through FileUploadRepository.CalculateExpectedETag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;
using CloudFileTransferService.Model;
using CloudFileTransferService.Repositories;
using Microsoft.Extensions.Logging;

namespace CloudFileTransferService.Services
{
    /// <summary>
    /// Compares the ETag that S3 holds for an object with the one computed from the local file, and
    /// records both in ETagForAllFiles. A mismatch is recorded as unverified, not thrown.
    /// </summary>
    public static class S3FileIntegrityValidator
    {
        public static void VerifyIntegrityForTheObjectsUploaded(S3FileTransferState state, S3FileTransferContext context, string eTagFromAws)
        {
            // The upload's own part size has to be used, because the same bytes split at another
            // size give a different multipart ETag.
            string calculatedETag = CalculateMultipartETag(context.FilePath, state.PartSize);
            RecordETag(context.AWSProgress, context.KeyName, calculatedETag, eTagFromAws);
        }

        public static void ValidateAllDownloadedS3Files(List<S3Object> s3Objects, string bucketName, string localDir, string keyName,
            bool isBackupRestoreRequest, AWSProgress progress, IAmazonS3 client, ILogger logger)
        {
            foreach (var s3Object in s3Objects)
            {
                string filePath = S3ParallelDownloadService.GetLocalFilePath(localDir, keyName, s3Object.Key, isBackupRestoreRequest);
                string calculatedETag;
                // S3 writes a multipart ETag as a hash, a dash and the part count, and a plain
                // ETag as the quoted MD5 of the whole body.
                if (s3Object.ETag.Contains('-'))
                {
                    // A multipart ETag: the part size is the one that the upload wrote into the metadata.
                    var metadata = client.GetObjectMetadataAsync(bucketName, s3Object.Key).GetAwaiter().GetResult();
                    // This blocks on one metadata request for each multipart object. If the
                    // part-size entry is missing or is not a number, the exception leaves the
                    // loop, and the objects after this one go unchecked.
                    calculatedETag = CalculateMultipartETag(filePath, int.Parse(metadata.Metadata[FileUploadRepository.partSizeMetadataKey]));
                }
                else
                {
                    calculatedETag = $"\"{FileUploadRepository.CalculateMD5(File.ReadAllBytes(filePath))}\"";
                }
                if (!RecordETag(progress, s3Object.Key, calculatedETag, s3Object.ETag))
                {
                    logger.LogError($"ETag mismatch for the object {s3Object.Key}: calculated {calculatedETag}, from AWS {s3Object.ETag}");
                }
            }
        }

        private static string CalculateMultipartETag(string filePath, int partSize)
        {
            var partMD5s = new Dictionary<int, string>();
            var buffer = new byte[partSize];
            using var file = File.OpenRead(filePath);
            int bytesRead;
            // An empty file was uploaded as one empty part.
            while ((bytesRead = file.ReadAtLeast(buffer, partSize, throwOnEndOfStream: false)) > 0 || partMD5s.Count == 0)
            {
                // Parts are numbered from 1, and the slice holds only the bytes read, so a short
                // last part is hashed at its real length: a 12 MB file with 5 MB parts gives parts
                // of 5, 5 and 2 MB.
                partMD5s[partMD5s.Count + 1] = FileUploadRepository.CalculateMD5(buffer[..bytesRead]);
            }
            return FileUploadRepository.CalculateExpectedETag(partMD5s);
        }

        private static bool RecordETag(AWSProgress progress, string objectKey, string calculatedETag, string eTagFromAws)
        {
            // Surrounding quotes and letter case are ignored, so "AB12" and ab12 match.
            bool isHashVerified = string.Equals(calculatedETag.Trim('"'), eTagFromAws.Trim('"'), StringComparison.OrdinalIgnoreCase);
            progress.ETagForAllFiles.Add(new ETagForTheFile
            {
                ObjectKey = objectKey,
                EtagCalculatedForTheFile = calculatedETag,
                EtagFromAWSForTheFile = eTagFromAws,
                IsHashVerified = isHashVerified,
                IsUploadOrDownloadComplete = true
            });
            return isHashVerified;
        }
    }
}
