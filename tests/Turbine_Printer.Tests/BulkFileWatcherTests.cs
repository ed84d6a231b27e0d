/*
 * Drives a BulkFileWatcher end to end through the real cut-file and printer folders and the
 * configured bucket. It seeds the cut folder, starts the watcher, and polls the file system until
 * the watcher has acted. With local storage, every seeded file but the .tmp one reaches the
 * printer folder. After storageLocation is switched to aws, a .plt file with a numeric job id is
 * uploaded under cuts/<id>/ and removed, and a failed upload leaves the file for a later pass. The
 * finally block sets storageLocation back to local.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Services;
using Xunit;

namespace Turbine_Printer.Tests
{
    /// <summary>
    /// BulkFileWatcher with FileMover and FileUploader on the folders of App.config, uploading to
    /// s3rver, which AWS_ENDPOINT_URL_S3 points the SDK at.
    /// </summary>
    public class BulkFileWatcherTests
    {
        static string Cut => ConfigurationService.CutFileOutputPath;
        static string Printer => ConfigurationService.PrinterHotFolderPath;

        /// <summary>
        /// Polls up to 100 times at 200 ms, about 20 seconds in all, then asserts once more so that
        /// a timeout fails the test instead of passing silently.
        /// </summary>
        static void WaitUntil(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            Assert.True(done());
        }

        /// <summary>
        /// Each file's content is its own name, which the bucket download below compares against.
        /// </summary>
        static void Write(string name) => File.WriteAllText(Path.Combine(Cut, name), name);

        [Fact]
        public async Task CutFilesAreMovedUploadedOrDeleted()
        {
            Directory.CreateDirectory(Cut);
            // Deleting the printer folder first keeps the exact listing below free of files left
            // by earlier runs.
            if (Directory.Exists(Printer)) Directory.Delete(Printer, true);
            foreach (var name in new[] { "cut-551_front.plt", "cut-553_side.PLT", "proof.png", "layout.xml", "sheet.pdf", "scratch.tmp" }) Write(name);
            new BulkFileWatcher().Start();
            try
            {
                WaitUntil(() => !Directory.EnumerateFiles(Cut).Any());
                Assert.Equal(new[] { "cut-551_front.plt", "cut-553_side.PLT", "layout.xml", "proof.png", "sheet.pdf" },
                    Directory.GetFiles(Printer).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));

                Settings.Set("storageLocation", "aws");
                Write("cut-abc_back.plt");
                Write("cut-552_back.plt");
                WaitUntil(() => !File.Exists(Path.Combine(Cut, "cut-552_back.plt")));
                // cut-abc_back.plt is expected to stay, so there is nothing to poll for; the fixed
                // sleep gives the watcher time to act on it before the checks.
                Thread.Sleep(1000);
                // A job id without digits is neither uploaded nor moved.
                Assert.True(File.Exists(Path.Combine(Cut, "cut-abc_back.plt")));
                Assert.False(File.Exists(Path.Combine(Printer, "cut-552_back.plt")));

                var s3 = new AmazonS3Client(ConfigurationService.BucketAccessKey, ConfigurationService.BucketSecretToken, Amazon.RegionEndpoint.USEast1);
                using (var body = new StreamReader((await s3.GetObjectAsync(ConfigurationService.BucketName, "cuts/552/cut-552_back.plt")).ResponseStream))
                    Assert.Equal("cut-552_back.plt", body.ReadToEnd());

                // A failed upload keeps the file, and the watcher uploads it on a later pass.
                Settings.Set("bucketName", "no-such-bucket");
                Write("cut-554_back.plt");
                // The file must still be there after several watcher passes while the bucket name
                // is wrong.
                Thread.Sleep(3000);
                Assert.True(File.Exists(Path.Combine(Cut, "cut-554_back.plt")));
                Settings.Set("bucketName", "cut-files");
                WaitUntil(() => !File.Exists(Path.Combine(Cut, "cut-554_back.plt")));
                await s3.GetObjectAsync(ConfigurationService.BucketName, "cuts/554/cut-554_back.plt");
            }
            finally
            {
                File.Delete(Path.Combine(Cut, "cut-abc_back.plt"));
                Settings.Set("storageLocation", "local");
            }
        }
    }
}
