/*
 * Polls the cut-file output folder on a timer and hands each file, oldest first, to
 * OnProcessedFolderChanged. A .plt file is uploaded when the storage location is "aws" and is
 * otherwise moved to the printer hot folder. Files ending in .png, .xml or .pdf are also moved
 * there, and any other file is deleted. The timer is paused for the whole pass, and a file that a
 * move or a failed upload leaves in place is seen again on the next pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using log4net;
using Services;

namespace Turbine_Printer
{
    class BulkFileWatcher
    {
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Timer fileCheckTimer;
        /// <summary>
        /// Read once, when the watcher is constructed, so later config changes don't reach it.
        /// </summary>
        private string RipHotFolder = ConfigurationService.CutFileOutputPath;
        private int errorCountToReport = 1000000;
        private int numberOfChecks = 0;
        private int numberOfEmptyChecks = 0;
        private int numberOfEmptyChecksToThrowError = 0;
        DateTime lastRead = DateTime.MinValue;
        public void Start()
        {
            log.DebugFormat("Starting the BulkFileWatcher watcher.");
            SetFileTimer();
            fileCheckTimer.Start();
        }
        private void SetFileTimer()
        {
            // The interval is in milliseconds. An empty or non-numeric setting makes
            // Convert.ToInt32 throw, so Start fails before the timer ever runs.
            int interval = Convert.ToInt32(ConfigurationService.FileCheckInterval);
            fileCheckTimer = new System.Timers.Timer(interval);
            fileCheckTimer.Elapsed += CheckForRipFiles;
            fileCheckTimer.Enabled = true;
        }
        private void CreateRipDirectory(string RipHotFolder)
        {
            if (!Directory.Exists(RipHotFolder))
            {
                Directory.CreateDirectory(RipHotFolder);
            }
        }
        private void CheckForRipFiles(Object source, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads. Stopping first keeps a
            // slow pass, such as one with a blocking upload, from running alongside the next tick.
            fileCheckTimer.Stop();
            numberOfChecks++;
            log.DebugFormat("Checking the output folder for the " + AddOrdinal(numberOfChecks) + " time.");
            // The folder is recreated on each pass in case it was removed, so that GetFiles has a
            // folder to read.
            CreateRipDirectory(RipHotFolder);
            DirectoryInfo hotFolder = new DirectoryInfo(RipHotFolder);
            // Files are taken oldest creation time first. ToArray takes a fixed list before any
            // file is moved or deleted.
            foreach (FileInfo file in hotFolder.GetFiles().OrderBy(p => p.CreationTime).ToArray())
            {
                string file_name = Path.GetFileName(file.FullName);
                log.DebugFormat("Found files in Caldera hotfolder: {0}.", file_name);
                try
                {
                    OnProcessedFolderChanged(file.FullName);
                }
                catch (Exception ex)
                {
                    // A failed upload or move leaves the file for the next pass, and the timer
                    // below still restarts.
                    log.ErrorFormat("Caught error, retrying later: {0}", ex);
                }
            }
            numberOfEmptyChecks++;
            numberOfEmptyChecksToThrowError++;
            fileCheckTimer.Start();
            if (numberOfEmptyChecksToThrowError > errorCountToReport)
            {
                numberOfEmptyChecksToThrowError = 0;
            }
            else if (numberOfEmptyChecks > 10)
            {
                numberOfEmptyChecks = 0;
            }
        }
        private string AddOrdinal(int num)
        {
            if (num <= 0) return num.ToString();
            switch (num % 100)
            {
                case 11:
                case 12:
                case 13:
                    return num + "th";
            }
            switch (num % 10)
            {
                case 1:
                    return num + "st";
                case 2:
                    return num + "nd";
                case 3:
                    return num + "rd";
                default:
                    return num + "th";
            }
        }
        private void OnProcessedFolderChanged(string changed_file_path)
        {
            // A .plt file is also in the delete list, so it reaches the move branch below only
            // when its write time equals lastRead.
            string[] fileExtensionTypeToPrint = { ".plt" };
            string[] fileExtensionTypeToDelete = { ".plt", ".png", ".xml", ".pdf" };
            // Lower-cased, so "file.PLT" is handled as "file.plt".
            var extension = Path.GetExtension(changed_file_path).ToLowerInvariant();
            DateTime last_write = File.GetLastWriteTime(changed_file_path);

            if (fileExtensionTypeToPrint.Any(extension.Equals) && last_write != lastRead && changed_file_path.Length > 0)
            {
                log.DebugFormat("Found supported file format: " + changed_file_path + ", moving or uploading.");
                numberOfEmptyChecks = 0;
                numberOfEmptyChecksToThrowError = 0;
                if (ConfigurationService.StorageLocation == "aws")
                {
                    FileUploader uploader = new FileUploader();
                    // Wait blocks this timer thread until the upload finishes, and the paused
                    // timer stays off until then.
                    uploader.StartUpload(changed_file_path).Wait();
                }
                else
                {
                    FileMover file_mover = new FileMover();
                    file_mover.Start(changed_file_path, ConfigurationService.PrinterHotFolderPath, true);
                }
                return;
            }
            else
            {
                try
                {
                    // A file whose extension is not in the list is deleted outright, and so is a
                    // file with no extension.
                    if (!fileExtensionTypeToDelete.Any(extension.Equals))
                    {
                        log.DebugFormat("Found unsupported file format: " + changed_file_path + ", deleting to cleanup the hotfolder.");
                        File.Delete(changed_file_path);
                    }
                    else
                    {
                        log.DebugFormat("Found file that doesn't meet naming convention: " + changed_file_path + ", Moving to output folder: " + ConfigurationService.PrinterHotFolderPath);
                        FileMover file_mover = new FileMover();
                        file_mover.Start(changed_file_path, ConfigurationService.PrinterHotFolderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    // An error here, such as one for a file the writer still has locked, leaves
                    // the file in place for the next pass.
                    log.DebugFormat("Caught error, retrying move later: {0}", ex.Message);
                }
            }
        }
    }
}
