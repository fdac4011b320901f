/*
 * Turns a request's key and URL from base64 back into text when they are valid base64. It then
 * registers the job id and stores both values in the shared JobsInProgressState, where the cleanup
 * calls read them.
 */
using System;
using System.Buffers.Text;
using System.Text;
using CloudFileTransferService.Model;
using CloudFileTransferService.State;

namespace CloudFileTransferService.Helpers
{
    public static class DecryptionHelper
    {
        public static void DecryptRequestAndUpdateJobsInProgressState(FileUploadRequest request, JobsInProgressState jobsInProgressState)
        {
            request.EnterpriseApiKey = DecryptString(request.EnterpriseApiKey);
            request.FTKCUrl = DecryptString(request.FTKCUrl);
            jobsInProgressState.AddJob(request.JobId);

            jobsInProgressState.FTKCurl = request.FTKCUrl;
            jobsInProgressState.EnterpriseApiKey = request.EnterpriseApiKey;
        }

        public static string DecryptString(string EncodedAtring)
        {
            // Values that are not valid base64 are returned unchanged, so plain text is accepted
            // as well.
            if (Base64.IsValid(EncodedAtring))
            {
                var DecryptedString = Convert.FromBase64String(EncodedAtring);
                return Encoding.UTF8.GetString(DecryptedString);
            }
            return EncodedAtring;
        }
    }
}
