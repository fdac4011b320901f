/*
 * Drives the transfer service's HTTP routes through one shared in-process factory and checks the
 * results in a test bucket, the in-progress job state and the recorded outgoing posts. Each upload
 * test builds its own bucket, local folder and job id, writes files, submits a job through the
 * Submit helper and waits for FinalState. It then compares the bucket's keys and contents with
 * what was written locally.
 */
using System.Net;
using System.Net.Http.Json;
using Amazon.Runtime.CredentialManagement;
using CloudFileTransferService.Model;
using CloudFileTransferService.State;
using Microsoft.Extensions.DependencyInjection;
using static CloudFileTransferService.Tests.StandIns;

namespace CloudFileTransferService.Tests
{
    /// <summary>
    /// IClassFixture gives every test in the class the same ServiceFactory, so all tests share one
    /// service and its singleton state. That sharing is why each test draws a fresh job id and
    /// bucket instead of reusing fixed ones.
    /// </summary>
    public class UploadJobTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
    {
        private readonly HttpClient _service = factory.CreateClient();

        /// <summary>
        /// Each row breaks a single parameter: an empty key, an empty URL, or job id 0 on the
        /// download route.
        /// </summary>
        [Theory]
        [InlineData("api/StartAWSUpload", 1, "", "http://127.0.0.1/")]
        [InlineData("api/StartAWSUpload", 1, "key", "")]
        [InlineData("api/StartAWSDownload", 0, "key", "http://127.0.0.1/")]
        public async Task A_request_with_an_invalid_parameter_is_refused_and_queues_nothing(string route, long jobId, string key, string url)
        {
            var response = await _service.PostAsJsonAsync(route, new FileUploadRequest { JobId = jobId, EnterpriseApiKey = key, FTKCUrl = url });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Request contains Invalid Parameters.", await response.Content.ReadAsStringAsync());
            // The refused job id must not be recorded in JobsInProgressState, so validation
            // happens before any job is queued.
            Assert.DoesNotContain(jobId, factory.Services.GetRequiredService<JobsInProgressState>().JobsInProgress);
        }

        [Fact]
        public async Task An_upload_job_puts_its_file_and_folder_in_the_bucket_with_verified_etags_and_keeps_no_credentials()
        {
            string bucket = await NewBucket(), local = NewFolder();
            long jobId = NewJobId();
            // The size is 6,291,556 bytes, which is 100 bytes over 6 MiB.
            var big = WriteFile(Path.Combine(local, "big.bin"), 6 * 1024 * 1024 + 100);
            var top = WriteFile(Path.Combine(local, "folder", "top.txt"), 10);
            var nested = WriteFile(Path.Combine(local, "folder", "sub", "nested.txt"), 20);
            // A zero-length file is included so the folder walk must still upload an empty object.
            WriteFile(Path.Combine(local, "folder", "empty.txt"), 0);

            var response = await Submit(_service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms(),
                new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "big.bin"), KeyName = "case/big.bin" },
                new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "folder"), KeyName = "case/folder", IsFolder = true });

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            var objects = await Objects(bucket);
            // Folder files keep their relative paths under the folder's key, so sub/nested.txt
            // becomes case/folder/sub/nested.txt.
            Assert.Equal(new[] { "case/big.bin", "case/folder/empty.txt", "case/folder/sub/nested.txt", "case/folder/top.txt" }, objects.Keys.Order());
            Assert.Equal(big, objects["case/big.bin"]);
            Assert.Equal(top, objects["case/folder/top.txt"]);
            Assert.Equal(nested, objects["case/folder/sub/nested.txt"]);
            Assert.Empty(objects["case/folder/empty.txt"]);
            var eTags = LastProgress(jobId).ETagForAllFiles;
            Assert.Equal(4, eTags.Count);
            // One ETag entry is expected per uploaded object, which is four here, and each must be
            // hash-verified with the calculated and returned tags equal.
            Assert.All(eTags, eTag => Assert.True(eTag.IsHashVerified && eTag.EtagCalculatedForTheFile == eTag.EtagFromAWSForTheFile));
            // Exactly two posts are expected under this job's activity log path.
            Assert.Equal(2, Posts($"/activitylogcapture/{jobId}/").Count);
            // No stored SDK credential profile may still hold this job's secret once the job has
            // ended.
            Assert.DoesNotContain(new NetSDKCredentialsFile().ListProfiles(), profile => profile.Options.SecretKey == $"secret-{jobId}");
        }

        [Fact]
        public async Task A_segmented_upload_brings_the_sibling_segments_of_its_image()
        {
            string bucket = await NewBucket(), local = NewFolder();
            long jobId = NewJobId();
            foreach (string name in new[] { "image.E01", "image.E02", "image.E03", "notes.txt" })
            {
                WriteFile(Path.Combine(local, name), 100);
            }

            await Submit(_service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms { IsASegmentFile = true },
                new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "image.E01"), KeyName = "case/evidence/image.E01" });

            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            // Only E01 was named, yet E02 and E03 arrive beside it under the same key prefix,
            // while notes.txt, which shares the folder, is left out.
            Assert.Equal(new[] { "case/evidence/image.E01", "case/evidence/image.E02", "case/evidence/image.E03" }, (await Objects(bucket)).Keys.Order());
        }

        [Fact]
        public async Task An_eddm_folder_upload_takes_only_its_ad1_files_under_their_names()
        {
            string bucket = await NewBucket(), local = NewFolder();
            long jobId = NewJobId();
            WriteFile(Path.Combine(local, "export.ad1"), 10);
            WriteFile(Path.Combine(local, "more", "second.ad1"), 10);
            WriteFile(Path.Combine(local, "more", "report.txt"), 10);

            await Submit(_service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms { IsRequestFromEDDM = true, IsHashVerificationRequired = false },
                new UploadAWSRequest { BucketName = bucket, Path = local, KeyName = "eddm", IsFolder = true });

            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            // Only .ad1 files are taken, and they are flattened to their file names:
            // more/second.ad1 lands at eddm/second.ad1 and report.txt is skipped.
            Assert.Equal(new[] { "eddm/export.ad1", "eddm/second.ad1" }, (await Objects(bucket)).Keys.Order());
            // With hash verification turned off, no ETag entry may be marked as verified.
            Assert.All(LastProgress(jobId).ETagForAllFiles, eTag => Assert.False(eTag.IsHashVerified));
        }

        [Fact]
        public async Task An_upload_of_a_missing_local_file_fails()
        {
            long jobId = NewJobId();

            await Submit(_service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms(),
                new UploadAWSRequest { BucketName = await NewBucket(), Path = Path.Combine(NewFolder(), "absent.bin"), KeyName = "absent.bin" });

            // A local path that does not exist ends the job as Failed and does not leave it
            // running.
            Assert.Equal(JobState.Failed, await FinalState(jobId));
        }
    }
}
