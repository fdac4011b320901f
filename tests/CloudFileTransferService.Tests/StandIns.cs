/*
 * Shared helpers for the integration tests. A factory points the service at a state file of its
 * own, and a static class reaches the S3 and job-server stubs through environment settings. A test
 * writes a job's details into the job server's data folder, submits the job over HTTP, and then
 * reads what the service posted from the posts.jsonl log that the stub keeps.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudFileTransferService.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudFileTransferService.Tests
{
    /// <summary>
    /// The service as Program joins it, with a state file of its own.
    /// </summary>
    public class ServiceFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A new GUID name for each factory keeps the state files of separate services apart.
        /// </summary>
        public string StateFile { get; } = Path.Combine(Path.GetTempPath(), $"JobsInProgress-{Guid.NewGuid()}.json");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Sets the key that JobsInProgressState reads, so this service writes its state file
            // here.
            builder.UseSetting("AppSettings:JobsInProgressStateFile", StateFile);
        }
    }

    /// <summary>
    /// The S3 and job-server stand-ins that stubs/run-with-stubs.sh starts.
    /// </summary>
    public static class StandIns
    {
        public static readonly string S3Url = Setting("S3_URL");
        public static readonly string JobServerUrl = Setting("JOBSERVER_URL");
        public static readonly string JobServerData = Setting("JOBSERVER_DATA");
        /// <summary>
        /// The stub accepts any credentials. Path-style addressing puts the bucket in the URL path
        /// rather than in the host name.
        /// </summary>
        public static readonly AmazonS3Client S3 = new(new BasicAWSCredentials("any", "any"),
            new AmazonS3Config { ServiceURL = S3Url, ForcePathStyle = true });
        /// <summary>
        /// Ids start from the current Unix time in milliseconds, and Interlocked.Increment makes
        /// each call unique within the run, so ids are unlikely to meet files that an earlier run
        /// left in the job server's data.
        /// </summary>
        private static long _lastJobId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static long NewJobId() => Interlocked.Increment(ref _lastJobId);

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "transfer-" + Guid.NewGuid())).FullName;
        }

        public static async Task<string> NewBucket()
        {
            // Twelve hex characters of a GUID keep the name short and lower-case.
            string bucket = "bucket-" + Guid.NewGuid().ToString("N")[..12];
            await S3.PutBucketAsync(bucket);
            return bucket;
        }

        public static byte[] WriteFile(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = new byte[size];
            // Random content means a part fetched twice or written out of place shows up in the
            // bytes.
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>
        /// Writes the job's details for the job server stand-in and submits the job to the service.
        /// </summary>
        public static async Task<HttpResponseMessage> Submit(HttpClient service, string route, long jobId, UploadToAwsS3Parms? jobParams,
            params UploadAWSRequest[] items)
        {
            // A null jobParams writes no details file, so the job server has no details to give
            // for this job.
            if (jobParams != null)
            {
                jobParams.IsReadyforLocalServiceProcess = true;
                jobParams.uploadRequestS3 = new UploadRequestS3
                {
                    aWSS3Config = new AWSS3Config { IsPrivateCloud = true, Region = S3Url, ForcePathStyle = true, ClientKey = "any", ClientSecret = $"secret-{jobId}" },
                    listUploadAWSRequest = items.ToList()
                };
                File.WriteAllText(Path.Combine(JobServerData, $"{jobId}.json"), JsonConvert.SerializeObject(jobParams));
            }
            // The service receives only the job id, the key and the job-server URL.
            return await service.PostAsJsonAsync(route,
                new FileUploadRequest { JobId = jobId, EnterpriseApiKey = "key", FTKCUrl = JobServerUrl });
        }

        public static List<JsonNode> Posts(string pathPart)
        {
            string postsFile = Path.Combine(JobServerData, "posts.jsonl");
            // Each line of the log is one JSON post with a path. A missing log means nothing has
            // been posted yet.
            return !File.Exists(postsFile) ? new() : File.ReadAllLines(postsFile)
                .Select(line => JsonNode.Parse(line)!)
                .Where(post => ((string)post["path"]!).Contains(pathPart))
                .ToList();
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 200 ms up to 300 times, about a minute, then checks once more so that
            // the assertion reports a timeout.
            for (int attempt = 0; attempt < 300 && !condition(); attempt++)
            {
                await Task.Delay(200);
            }
            Assert.True(condition(), "Timed out waiting.");
        }

        /// <summary>
        /// Waits for the job's end state, the first state other than InProgress that it posts.
        /// </summary>
        public static async Task<JobState> FinalState(long jobId)
        {
            var final = JobState.Unknown;
            // The state is the last path segment, so /uploadprogress/42/2 gives state 2. The
            // assignment inside the lambda keeps the value that was found, so it can be returned.
            await WaitUntil(() => (final = Posts($"/uploadprogress/{jobId}/")
                .Select(post => (JobState)long.Parse(((string)post["path"]!).Split('/')[^1]))
                .FirstOrDefault(state => state != JobState.InProgress)) != JobState.Unknown);
            return final;
        }

        /// <summary>
        /// The progress that the job posted last.
        /// </summary>
        public static AWSProgress LastProgress(long jobId)
        {
            var lastPost = Posts($"/uploadprogress/{jobId}/").Last();
            // The body's realData field is itself a JSON string, so it is deserialized a second
            // time to reach the progress.
            return JsonConvert.DeserializeObject<QviewCloudImportProcessingOutput>((string)lastPost["body"]!["realData"]!)!.AwsCopyProgress;
        }

        public static async Task<Dictionary<string, byte[]>> Objects(string bucket)
        {
            var objects = new Dictionary<string, byte[]>();
            // Reads each listed object into memory, keyed by its object key, so the test can
            // compare it with what was uploaded.
            foreach (var s3Object in (await S3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket })).S3Objects)
            {
                using var response = await S3.GetObjectAsync(bucket, s3Object.Key);
                using var bytes = new MemoryStream();
                await response.ResponseStream.CopyToAsync(bytes);
                objects[s3Object.Key] = bytes.ToArray();
            }
            return objects;
        }

        private static string Setting(string name)
        {
            // When a stub setting is missing, this fails at once with a message that names the
            // script that sets it.
            return Environment.GetEnvironmentVariable(name)
                ?? throw new InvalidOperationException($"{name} is not set: run the tests through stubs/run-with-stubs.sh.");
        }
    }
}
