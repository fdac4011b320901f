/*
 * Tests a job's life outside a plain transfer: a cancellation set at the job server, a service
 * stop while a job runs, and ids that an earlier process left in the state file. Each test builds
 * its own service, since two of them stop the service or seed its state file.
 */
using CloudFileTransferService.Model;
using CloudFileTransferService.State;
using Microsoft.Extensions.DependencyInjection;
using static CloudFileTransferService.Tests.StandIns;

namespace CloudFileTransferService.Tests
{
    public class LifecycleTests
    {
        [Fact]
        public async Task A_job_cancelled_at_the_job_server_stops_without_failing()
        {
            await using var factory = new ServiceFactory();
            string bucket = await NewBucket(), local = NewFolder();
            WriteFile(Path.Combine(local, "file.bin"), 100);
            long jobId = NewJobId();
            // The job-server stub reads this marker file as the job's cancellation.
            File.WriteAllText(Path.Combine(JobServerData, $"{jobId}.cancelled"), "");

            await Submit(factory.CreateClient(), "api/StartAWSUpload", jobId, new UploadToAwsS3Parms(),
                new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "file.bin"), KeyName = "file.bin" });
            // The test waits for the job to leave the live job set rather than for an end state.
            await WaitUntil(() => !factory.Services.GetRequiredService<JobsInProgressState>().JobsInProgress.Contains(jobId));

            var post = Assert.Single(Posts($"/uploadprogress/{jobId}/"));
            // The only progress post gets status 409 from the stub and carries state 2 in its
            // path.
            Assert.Equal((409, $"/uploadprogress/{jobId}/2"), ((int)post["status"]!, (string)post["path"]!));
            Assert.Empty(await Objects(bucket));
        }

        [Fact]
        public async Task Stopping_the_service_reports_its_running_job_to_the_job_server()
        {
            var factory = new ServiceFactory();
            long jobId = NewJobId();
            // No details for the job yet: it keeps asking the job server for them.
            await Submit(factory.CreateClient(), "api/StartAWSUpload", jobId, null);
            await Task.Delay(1500);

            // Disposing the factory stops the host, and the stop reports the jobs in progress to
            // FailInProgressAwsJobs.
            await factory.DisposeAsync();

            Assert.Contains(Posts("/FailInProgressAwsJobs"), post => post["body"]!.AsArray().Any(id => (long)id! == jobId));
            Assert.Empty(Posts($"/uploadprogress/{jobId}/"));
        }

        [Fact]
        public async Task A_job_left_in_the_state_file_is_reported_once_when_the_next_job_starts()
        {
            await using var factory = new ServiceFactory();
            long orphanId = NewJobId();
            // Seeds the state file with one id that no live job holds, which is what a process
            // that died leaves behind.
            File.WriteAllText(factory.StateFile, $"[{orphanId}]");
            var service = factory.CreateClient();
            string bucket = await NewBucket(), local = NewFolder();
            WriteFile(Path.Combine(local, "file.bin"), 100);

            foreach (long jobId in new[] { NewJobId(), NewJobId() })
            {
                await Submit(service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms(),
                    new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "file.bin"), KeyName = $"{jobId}.bin" });
                Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            }

            var reports = Posts("/FailInProgressAwsJobs").Select(post => post["body"]!.AsArray().Select(id => (long)id!))
                .Where(ids => ids.Contains(orphanId));
            // Exactly one report names the orphan, and it names no other id, although two jobs
            // started.
            Assert.Equal(new[] { orphanId }, Assert.Single(reports));
            // After both jobs the file holds no ids: neither the orphan nor the two finished jobs.
            Assert.Equal("[]", File.ReadAllText(factory.StateFile));
        }
    }
}
