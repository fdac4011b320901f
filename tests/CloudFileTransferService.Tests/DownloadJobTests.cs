/*
 * End-to-end tests of download jobs against the S3 and job-server stubs. Each test seeds a fresh
 * bucket, submits a job through the service's HTTP API and waits for the end state that the job
 * posts. It then checks the files on disk and, where needed, the ETag records in the last progress
 * post. All tests in the class share one service through the class fixture.
 */
using Amazon.S3.Model;
using CloudFileTransferService.Model;
using static CloudFileTransferService.Tests.StandIns;

namespace CloudFileTransferService.Tests
{
    public class DownloadJobTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
    {
        private readonly HttpClient _service = factory.CreateClient();

        [Fact]
        public async Task A_download_job_brings_back_every_object_under_its_prefixes_verified()
        {
            var (bucket, objects) = await SeedBucket();
            string downloadFolder = NewFolder();
            long jobId = NewJobId();

            // One job carries both a folder prefix, which ends in a slash, and the key of a single
            // object.
            await Submit(_service, "api/StartAWSDownload", jobId, new UploadToAwsS3Parms { FileDownloadPath = downloadFolder },
                new UploadAWSRequest { BucketName = bucket, KeyName = "case/folder/" },
                new UploadAWSRequest { BucketName = bucket, KeyName = "case/single.txt" });

            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            Assert.Equal(objects["case/folder/top.txt"], File.ReadAllBytes(Path.Combine(downloadFolder, @"folder\top.txt")));
            Assert.Equal(objects["case/folder/sub/big.bin"], File.ReadAllBytes(Path.Combine(downloadFolder, @"folder\sub\big.bin")));
            Assert.Equal(objects["case/single.txt"], File.ReadAllBytes(Path.Combine(downloadFolder, "single.txt")));
            Assert.Equal(3, Directory.GetFiles(downloadFolder).Length);
            var eTags = LastProgress(jobId).ETagForAllFiles;
            // Comparing the sorted key lists shows that each seeded object gets exactly one ETag
            // record, whatever order the parallel downloads finish in.
            Assert.Equal(objects.Keys.Order(), eTags.Select(eTag => eTag.ObjectKey).Order());
            Assert.All(eTags, eTag => Assert.True(eTag.IsHashVerified));
        }

        [Fact]
        public async Task A_backup_restore_lays_the_objects_out_by_their_keys_less_the_prefix()
        {
            var (bucket, objects) = await SeedBucket();
            string downloadFolder = NewFolder();
            long jobId = NewJobId();

            // With IsBackupRestoreRequest the whole prefix is dropped, so the objects land
            // relative to case/folder/ and no folder directory is added.
            await Submit(_service, "api/StartAWSDownload", jobId, new UploadToAwsS3Parms { FileDownloadPath = downloadFolder, IsBackupRestoreRequest = true },
                new UploadAWSRequest { BucketName = bucket, KeyName = "case/folder/" });

            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            Assert.Equal(objects["case/folder/top.txt"], File.ReadAllBytes(Path.Combine(downloadFolder, "top.txt")));
            Assert.Equal(objects["case/folder/sub/big.bin"], File.ReadAllBytes(Path.Combine(downloadFolder, @"sub\big.bin")));
        }

        [Fact]
        public async Task A_download_into_a_folder_that_cannot_be_written_fails()
        {
            string bucket = await NewBucket();
            await S3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "case/single.txt", ContentBody = "single" });
            long jobId = NewJobId();

            // Nothing can be written under /proc, so the download cannot save the file, and the
            // job has to post Failed rather than hang.
            await Submit(_service, "api/StartAWSDownload", jobId, new UploadToAwsS3Parms { FileDownloadPath = "/proc" },
                new UploadAWSRequest { BucketName = bucket, KeyName = "case/single.txt" });

            Assert.Equal(JobState.Failed, await FinalState(jobId));
        }

        [Fact]
        public async Task A_download_resumes_from_the_parts_that_its_progress_file_records()
        {
            string bucket = await NewBucket(), downloadFolder = NewFolder();
            // 6 MB is one full 5 MB part plus a 1 MB remainder, so the object has two parts.
            var bytes = WriteFile(Path.Combine(NewFolder(), "resume.bin"), 6 * 1024 * 1024);
            await S3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "case/resume.bin", InputStream = new MemoryStream(bytes) });
            // An interrupted run left part 1 done: its bytes (here zeros) are kept, not fetched again.
            File.WriteAllBytes(Path.Combine(downloadFolder, "resume.bin.tmp"), new byte[bytes.Length]);
            File.WriteAllText(Path.Combine(downloadFolder, "resume.bin.progress"), "1");
            long jobId = NewJobId();

            // Hash checking is switched off here, because the kept zeros make the local file
            // differ from the object and its ETag could not match.
            await Submit(_service, "api/StartAWSDownload", jobId, new UploadToAwsS3Parms { FileDownloadPath = downloadFolder, IsHashVerificationRequired = false },
                new UploadAWSRequest { BucketName = bucket, KeyName = "case/resume.bin" });

            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            int partSize = 5 * 1024 * 1024;
            // The first 5 MB are still zeros, which shows that part 1 was not fetched again. The
            // last 1 MB matches the object, which shows that part 2 was fetched.
            Assert.Equal(new byte[partSize].Concat(bytes[partSize..]), File.ReadAllBytes(Path.Combine(downloadFolder, "resume.bin")));
            // A finished download removes its progress file.
            Assert.False(File.Exists(Path.Combine(downloadFolder, "resume.bin.progress")));
        }

        /// <summary>
        /// A folder put in the bucket by the service's own upload, with a file larger than one part,
        /// and a single object put there directly.
        /// </summary>
        private async Task<(string, Dictionary<string, byte[]>)> SeedBucket()
        {
            string bucket = await NewBucket(), local = NewFolder();
            long jobId = NewJobId();
            var objects = new Dictionary<string, byte[]>
            {
                ["case/folder/top.txt"] = WriteFile(Path.Combine(local, "folder", "top.txt"), 10),
                ["case/folder/sub/big.bin"] = WriteFile(Path.Combine(local, "folder", "sub", "big.bin"), 6 * 1024 * 1024 + 100),
                ["case/single.txt"] = WriteFile(Path.Combine(local, "single.txt"), 30)
            };
            // The folder goes in through the service's own upload, so its objects carry whatever
            // metadata the service writes, such as the part size that the download check reads for
            // a multipart object. The key case/folder gives keys such as case/folder/top.txt.
            await Submit(_service, "api/StartAWSUpload", jobId, new UploadToAwsS3Parms(),
                new UploadAWSRequest { BucketName = bucket, Path = Path.Combine(local, "folder"), KeyName = "case/folder", IsFolder = true });
            Assert.Equal(JobState.Succeeded, await FinalState(jobId));
            // single.txt is put into the bucket directly as a small single-part object, without
            // the service's metadata.
            await S3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "case/single.txt", FilePath = Path.Combine(local, "single.txt") });
            return (bucket, objects);
        }
    }
}
