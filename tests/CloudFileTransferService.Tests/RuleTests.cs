/*
 * Unit tests of the service's rules, run without the stubs. They cover which names count as
 * segment files, which siblings belong to an image, how a job gains its missing segments, how a
 * download maps keys to local paths, and how downloaded files are checked against their ETags.
 * xUnit makes a new instance for each test, so each test writes into a fresh temp folder.
 */
using System.Security.Cryptography;
using System.Text;
using Amazon.S3.Model;
using CloudFileTransferService.Model;
using CloudFileTransferService.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace CloudFileTransferService.Tests
{
    public class RuleTests
    {
        private readonly SegmentFileHandler _segmentFileHandler = new();
        private readonly string _folder = Directory.CreateTempSubdirectory("rules-").FullName;

        /// <summary>
        /// The match is ordinal, so image.e01 fails on case. image.E fails because no digits follow
        /// the extension.
        /// </summary>
        [Theory]
        [InlineData("image.E01", true)]
        [InlineData("image.ad12", true)]
        [InlineData("image.e01", false)]
        [InlineData("image.exe", false)]
        [InlineData("image.E", false)]
        public void A_segment_file_has_a_segment_extension_followed_by_digits(string fileName, bool isSegmentFile)
        {
            Assert.Equal(isSegmentFile, _segmentFileHandler.IsSegmentFile(fileName));
        }

        [Fact]
        public void The_segments_of_an_image_are_its_siblings_of_the_same_name_and_extension()
        {
            // image.E01.txt has the extension .txt and other.E02 has another stem, so neither
            // joins the image. image.E10 does join, since any number of digits may follow.
            foreach (string name in new[] { "image.E01", "image.E02", "image.E10", "image.ad1", "other.E02", "image.E01.txt", "notes.txt" })
            {
                File.WriteAllText(Path.Combine(_folder, name), name);
            }

            // The result is in ordinal order and includes the file that was asked about.
            Assert.Equal(new[] { "image.E01", "image.E02", "image.E10" },
                _segmentFileHandler.GetAssociatedSegmentFiles(Path.Combine(_folder, "image.E02"), false).Select(Path.GetFileName));
            Assert.Empty(_segmentFileHandler.GetAssociatedSegmentFiles(Path.Combine(_folder, "notes.txt"), false));
            // A folder is never expanded into segments, not even the test folder itself.
            Assert.Empty(_segmentFileHandler.GetAssociatedSegmentFiles(_folder, true));
        }

        [Fact]
        public void A_segmented_job_gets_each_missing_segment_once_under_the_key_folder_of_its_image()
        {
            foreach (string name in new[] { "image.ad1", "image.ad2", "image.ad3" })
            {
                File.WriteAllText(Path.Combine(_folder, name), name);
            }
            var job = new UploadToAwsS3Parms { uploadRequestS3 = new UploadRequestS3() };
            job.uploadRequestS3.listUploadAWSRequest.Add(new UploadAWSRequest { BucketName = "b", Path = Path.Combine(_folder, "image.ad1"), KeyName = "case/image.ad1" });
            job.uploadRequestS3.listUploadAWSRequest.Add(new UploadAWSRequest { BucketName = "b", Path = Path.Combine(_folder, "image.ad2"), KeyName = "case/image.ad2" });

            // image.ad3 is the only missing sibling. The listed ad1 and ad2 are matched by full
            // path and are not added again.
            _segmentFileHandler.AddSegmentsToUploadRequestS3(job);

            // The added request takes the key folder case/ from a listed segment and appends its
            // own file name.
            Assert.Equal(new[] { "case/image.ad1", "case/image.ad2", "case/image.ad3" }, job.uploadRequestS3.listUploadAWSRequest.Select(item => item.KeyName));
            Assert.Equal(Path.Combine(_folder, "image.ad3"), job.uploadRequestS3.listUploadAWSRequest[2].Path);
        }

        /// <summary>
        /// A folder prefix keeps its last folder, and a file prefix keeps only the name. An empty
        /// or single-level prefix keeps the whole path, and a path outside the prefix is kept
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("case/1/folder/", @"case\1\folder\sub\a.txt", @"folder\sub\a.txt")]
        [InlineData("case/1/single.txt", @"case\1\single.txt", "single.txt")]
        [InlineData("", @"case\a.txt", @"case\a.txt")]
        [InlineData("folder/", @"folder\a.txt", @"folder\a.txt")]
        [InlineData("case/1/folder/", @"legacy\a.txt", @"legacy\a.txt")]
        public void A_download_keeps_the_last_folder_of_its_prefix(string prefix, string pathFromS3, string localPath)
        {
            Assert.Equal(localPath, S3ParallelDownloadService.GetLastPathFromPrefix(prefix, pathFromS3));
        }

        [Fact]
        public void The_download_check_verifies_an_unchanged_file_and_records_a_changed_one_unverified()
        {
            File.WriteAllText(Path.Combine(_folder, "same.txt"), "same");
            File.WriteAllText(Path.Combine(_folder, "changed.txt"), "changed");
            // Each ETag is the quoted hex MD5 of some content, which is the single-part form.
            // changed.txt gets the hash of other content, so its check cannot match.
            var s3Objects = new List<S3Object>
            {
                new() { Key = "case/same.txt", ETag = $"\"{Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("same")))}\"" },
                new() { Key = "case/changed.txt", ETag = $"\"{Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("original")))}\"" }
            };
            var progress = new AWSProgress();

            // The S3 client is null, which works because neither ETag has a dash, so no metadata
            // is requested.
            S3FileIntegrityValidator.ValidateAllDownloadedS3Files(s3Objects, "bucket", _folder, "case/", true, progress, null!, NullLogger.Instance);

            // The mismatch is recorded rather than thrown, and the records keep the order of the
            // input list.
            Assert.Equal(new[] { ("case/same.txt", true), ("case/changed.txt", false) },
                progress.ETagForAllFiles.Select(eTag => (eTag.ObjectKey, eTag.IsHashVerified)));
            Assert.All(progress.ETagForAllFiles, eTag => Assert.True(eTag.IsUploadOrDownloadComplete));
        }
    }
}
