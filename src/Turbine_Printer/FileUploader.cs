/*
 * Uploads one finished print file to S3 and, once it is uploaded, removes the local copy.
 * StartUpload pulls a job id from the file name, skips names whose id has no digit, then calls
 * LoadProfileCredentials, SetJobData and UploadFileToS3Async in that order. SetJobData stores the
 * file path, id and object key in instance fields, and the upload reads them. ClearUploadedFile
 * then deletes the file and resets those fields to empty strings.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using log4net;
using RestSharp;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Models;
using Services;
using Trace = System.Diagnostics.Trace;

namespace Turbine_Printer
{
    class FileUploader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        String s3Bucket = ConfigurationService.BucketName;
        /// <summary>
        /// Resolved once, when the type is first used, so a region changed in configuration later
        /// is not seen until the process restarts.
        /// </summary>
        static readonly RegionEndpoint bucketRegion = ParseRegion(ConfigurationService.BucketRegion);
        Amazon.Runtime.BasicAWSCredentials awsCredentials = new Amazon.Runtime.BasicAWSCredentials(ConfigurationService.BucketAccessKey, ConfigurationService.BucketSecretToken);

        private TransferUtility transferUtility;
        private string uploadFile;
        private string uploadKey;
        private string uploadId;
        /// <summary>
        /// Static, so each LoadProfileCredentials call disposes and replaces the client for every
        /// instance; transferUtility stays per instance and keeps the client its own last call created.
        /// </summary>
        private static IAmazonS3 s3Client;

        public async Task StartUpload(string file_path)
        {
            log.DebugFormat("Starting upload process for file: {0}", file_path);

            var jobId = GetJobIdFromFilePath(file_path);

            // Only upload files whose job id contains at least one digit
            // Do not upload any other files
            if (Regex.Matches(jobId, "[0-9]").Count >= 1)
            {
                if (!string.IsNullOrWhiteSpace(jobId))
                {
                    // The transfer utility and the upload fields must both be set before
                    // UploadFileToS3Async reads them.
                    LoadProfileCredentials();
                    SetJobData(file_path, jobId);
                    await UploadFileToS3Async();
                }
                else
                {
                    log.DebugFormat(
                        "Job account not able to load. Cannot upload file: {0}",
                        file_path
                    );
                }
            }
            else
            {
                log.DebugFormat(
                    "File is the correct format but does not look like a Turbine job id, skipping: {0} - Found characters: {1}",
                    jobId,
                    Regex.Matches(jobId, "[0-9]").Count
                );
            }
        }

        bool LoadProfileCredentials()
        {
            log.DebugFormat("Loding credentials for upload and creating transfer utility.");
            s3Client?.Dispose();
            s3Client = new AmazonS3Client(
                awsCredentials,
                bucketRegion
            );
            transferUtility = new TransferUtility(s3Client);
            return true;
        }

        void SetJobData(string file_path, string id)
        {
            var file_name = RemoveCalderaId(file_path);
            log.DebugFormat("Setting order file to upload: {0}.", file_name);
            this.uploadFile = file_path;
            this.uploadId = id;
            // With prefix "prints/", id "12345" and file "X-12345_01.tif" the key is
            // "prints/12345/X-12345_01.tif"; no separator is added between prefix and id, so the
            // prefix must carry its own.
            this.uploadKey = ConfigurationService.BucketUploadPrefix + this.uploadId + "/" + file_name;
            log.DebugFormat("Upload key: {0}", uploadKey);
        }

        private async Task UploadFileToS3Async()
        {
            try
            {
                log.DebugFormat("Starting file upload!: {0} : {1}/{2}", uploadId, s3Bucket, uploadKey);
                var request = new TransferUtilityUploadRequest
                {
                    BucketName = s3Bucket,
                    FilePath = this.uploadFile,
                    Key = this.uploadKey
                };

                await this.transferUtility.UploadAsync(request);
                log.DebugFormat("Completed file upload!: {0} : {1}/{2}", uploadId, s3Bucket, uploadKey);
                ClearUploadedFile(this.uploadFile);
            }
            catch (Exception e)
            {
                // The local file stays, and the awaiting StartUpload call fails with the error.
                log.ErrorFormat("Upload failed, keeping the file: {0}", e.Message);
                throw;
            }
        }

        void ClearUploadedFile(string file_path)
        {
            // A missing file is skipped. Only IOException, as raised for a file held open
            // elsewhere, is caught, so other errors such as denied access leave this method.
            if (File.Exists(file_path))
            {
                try
                {
                    File.Delete(file_path);
                }
                catch (IOException)
                {
                    log.DebugFormat("File is currently locked: {0}", file_path);
                }
            };

            this.uploadId = "";
            this.uploadFile = "";
            this.uploadKey = "";
        }

        private string GetJobIdFromFilePath(string filePath)
        {
            // Keeps the file name without extension, takes the segment after the first '-' up to
            // the next '-', then the part before the first '_': "X-12345_01.tif" gives "12345". A
            // name with no '-' makes index 1 out of range and throws.
            return Path.GetFileNameWithoutExtension(filePath).Split('-')[1].Split('_')[0];
        }

        private string RemoveCalderaId(string filePath)
        {
            // Returns the file name with extension, or an empty string for null or blank input;
            // SetJobData uses it as the last part of the key.
            if (!string.IsNullOrWhiteSpace(filePath))
                return Path.GetFileName(filePath);
            return string.Empty;
        }

        private string RemoveLeadingString(string text, string stopAt = "_")
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                int charLocation = IndexOfNth(text, stopAt, 0) + 1;

                if (charLocation > 0)
                {
                    return text.Substring(charLocation);
                }
            }

            return string.Empty;
        }

        private string GetMiddleCharacter(string text, string stopAt = "_")
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                int charLocation = IndexOfNth(text, stopAt, 0) + 1;
                int endLocation = IndexOfNth(text, stopAt, 1);

                if (charLocation > 0 && endLocation > 0)
                {
                    return text.Substring(charLocation, endLocation - charLocation);
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the position of the nth zero-based occurrence, or -1 if there are fewer: for
        /// "a_b_c" and "_", nth 0 gives 1 and nth 1 gives 3. Each search restarts one character
        /// past the last match, so overlaps count: "aaa" with "aa" and nth 1 gives 1.
        /// </summary>
        public int IndexOfNth(string str, string value, int nth = 0)
        {
            if (nth < 0)
                throw new ArgumentException("Can not find a negative index of substring in string. Must start with 0");

            int offset = str.IndexOf(value);
            for (int i = 0; i < nth; i++)
            {
                if (offset == -1) return -1;
                offset = str.IndexOf(value, offset + 1);
            }

            return offset;
        }

        private static RegionEndpoint ParseRegion(String region)
        {
            // Matching is exact and case-sensitive against these names; null or unlisted values,
            // such as "USEast2" or "useast1", fall back to USEast1.
            switch (region)
            {
                case "APNortheast1": return RegionEndpoint.APNortheast1;
                case "APSoutheast1": return RegionEndpoint.APSoutheast1;
                case "APSoutheast2": return RegionEndpoint.APSoutheast2;
                case "CNNorth1": return RegionEndpoint.CNNorth1;
                case "EUWest1": return RegionEndpoint.EUWest1;
                case "EUCentral1": return RegionEndpoint.EUCentral1;
                case "SAEast1": return RegionEndpoint.SAEast1;
                case "USEast1": return RegionEndpoint.USEast1;
                case "USGovCloudWest1": return RegionEndpoint.USGovCloudWest1;
                case "USWest1": return RegionEndpoint.USWest1;
                case "USWest2": return RegionEndpoint.USWest2;
            }

            return RegionEndpoint.USEast1;
        }

        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }
    }
}
