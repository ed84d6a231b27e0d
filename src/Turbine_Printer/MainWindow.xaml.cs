/*
 * Drives a WPF station that turns Turbine batches, orders or jobs into Wasatch RIP layouts, one
 * print cycle at a time. A load fills GangQueue from Turbine and downloads the current cycle's art
 * into the printer hot folder. It then clears the Wasatch print queue and submits the load XML. A
 * polling timer waits for the RIP queue to empty and the print queue to fill, then requests, edits
 * and submits a nested layout; once that layout shows as output, it checks the queue counts and
 * moves to the next cycle. Timer callbacks run on thread-pool threads and reach the controls
 * through Dispatcher.Invoke, and each poll stops its timer before working. Login creates the
 * polling, failure and cutter timers and logout disposes them, while a separate schedule timer
 * outlives logout, can sign in the auto-load employee and chains batches until none remain or
 * Turbine's limit is hit.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Net;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Models;
using Services;
using log4net;

using RestSharp;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Web;
using System.Runtime.InteropServices;

namespace Turbine_Printer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Logger for this class; DisplayStatusMessage also writes every operator status message
        /// here at Debug level.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Polls Wasatch during a load; created by SetTimers at each login, started once a load is
        /// submitted, and stopped by each tick while it works so two polls never overlap.
        /// </summary>
        private static System.Timers.Timer jobQueryInterval;
        /// <summary>
        /// Failure timer created with the others, started with polling at each submission and
        /// stopped when the cycle's layout is output; when it fires it fails the load only if the
        /// RIP queue has drained, otherwise it restarts.
        /// </summary>
        private static System.Timers.Timer jobFailTimeOut;
        /// <summary>
        /// Checks the cutter print unit for items to print; started after each finished or failed
        /// cycle by CompleteJobLoad and stopped once it has sent print commands.
        /// </summary>
        private static System.Timers.Timer fileCheckInterval;
        /// <summary>
        /// Fires once per scheduled slot and is re-armed after each run; unlike the three timers
        /// above it is not disposed by DestroyAllTimers, so scheduled loads go on while nobody is
        /// logged in.
        /// </summary>
        private static System.Timers.Timer autoLoadInterval;
        /// <summary>
        /// The slot autoLoadInterval is armed for; passed back to ArmNextAutoLoad after a run so
        /// the following slot is computed from it rather than from the clock.
        /// </summary>
        private DateTime nextAutoLoadAt;

        /// <summary>
        /// Win32 call that sets the execution state of the calling thread; returns the previous
        /// state, or 0 when it fails.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        // ES_CONTINUOUS keeps the prevention in effect until reset;
        // ES_SYSTEM_REQUIRED blocks idle sleep only, so the display can still power off.
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Machine token from configuration, sent as 'Token token=...' on Turbine requests; null
        /// locks the app at start.
        /// </summary>
        private string ApiKey { get; set; }
        private string MachineName { get; set; }
        private string OperatorName { get; set; }
        /// <summary>
        /// 0 means nobody is logged in; RunScheduledLoad checks this to decide whether to sign in
        /// the auto-load employee.
        /// </summary>
        private int OperatorId { get; set; }
        /// <summary>
        /// Order of the cycle now loading, taken from the front of GangQueue when CompleteJobLoad
        /// moves to the next cycle.
        /// </summary>
        private int OrderId { get; set; }
        /// <summary>
        /// 'batch', 'order', 'job', or null after a failure; chooses the QR code scope, the height
        /// report target and whether a scheduled run chains on.
        /// </summary>
        private string CurrentWorkType { get; set; }
        /// <summary>
        /// True for order loads and for batches Turbine marks print_by_order; the order then drives
        /// the QR code and the height report.
        /// </summary>
        private bool PrintByOrder { get; set; }
        /// <summary>
        /// Gang sheets of the whole load still to print; the front sheets form the current cycle
        /// and ResetCurrentCycle removes each finished one. Null or empty means nothing is loading.
        /// </summary>
        private Queue<GangSheet> GangQueue { get; set; }
        /// <summary>
        /// Batch being printed; null for order and job loads and after a failure.
        /// </summary>
        private Batch CurrentBatch { get; set; }
        /// <summary>
        /// Starts empty so Schedule.Any is false until GetMachineStatus replaces it with Turbine's
        /// times.
        /// </summary>
        private AutoLoadSchedule Schedule { get; set; } = new AutoLoadSchedule(null);
        /// <summary>
        /// Employee Turbine names for scheduled loads when nobody is logged in; null makes those
        /// loads skip.
        /// </summary>
        private AutoLoadEmployee AutoLoadAs { get; set; }
        /// <summary>
        /// Cleaned ID from the Resume After Job field; scheduled loads clear it.
        /// </summary>
        private string ResumeAfterJobId { get; set; }
        /// <summary>
        /// IDs of batches loaded in the current scheduled run; non-null means a run is active and
        /// CompleteJobLoad chains the next batch. A manual load or a refused batch sets it to null.
        /// </summary>
        private List<int> ScheduledRunBatchIds { get; set; }
        /// <summary>
        /// Most batches a scheduled run may load, taken from the run's first batch; null means no
        /// limit.
        /// </summary>
        private int? ScheduledRunLimit { get; set; }
        private bool SessionEnding { get; set; }
        private List<string> jobsScanned = new List<string>();
        /// <summary>
        /// False while a load is on Wasatch: DisableJobEntry clears it and EnableJobEntry sets it.
        /// Scheduled loads and job or order loads are refused while it is false.
        /// </summary>
        private bool JobReady = true;

        // Per-batch validation tracking
        private int BatchExpectedDesignCount { get; set; }
        /// <summary>
        /// Designs Wasatch showed across all cycles so far, summed by
        /// ValidatePrintQueueAgainstDesigns and compared with BatchExpectedDesignCount.
        /// </summary>
        private int BatchConfirmedDesignCount { get; set; }
        /// <summary>
        /// Cycles in the load from PrintCycleService; while it is 0 the final whole-load check
        /// never fires.
        /// </summary>
        private int BatchTotalCycles { get; set; }
        private int BatchCompletedCycles { get; set; }

        /// <summary>
        /// Items in one print unit's Wasatch print queue, split by the layout attribute: layouts
        /// are nested sheets, designs are the ripped art files.
        /// </summary>
        private class PrintQueueCounts
        {
            public int Designs { get; set; }
            public int Layouts { get; set; }
            public int Total { get { return Designs + Layouts; } }
        }

        /// <summary>
        /// Builds the window, then boots on a thread-pool thread so the Turbine request in StartApp
        /// does not hold up the window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.Title = String.Format("Turbine Print - Wasatch v{0}", getRunningVersion());
            // A window cannot veto a logoff or shutdown: Closing is skipped and the timers would freeze.
            Application.Current.SessionEnding += (s, e) => { SessionEnding = true; };
            ThreadPool.QueueUserWorkItem(StartApp);
        }

        private Version getRunningVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Creates the three session timers from configured millisecond intervals; int.Parse throws
        /// if a setting is not a whole number. Called at each login, so a fresh set replaces the
        /// one disposed at logout. None starts here.
        /// </summary>
        private void SetTimers()
        {
            log.DebugFormat("Timers SET.");
            int jobQueryTimeInterval = int.Parse(ConfigurationService.JobQueryTimeInterval);
            int jobFailTimeout = int.Parse(ConfigurationService.JobFailTimeout);
            int fileCheckInt = int.Parse(ConfigurationService.FileCheckInterval);

            jobQueryInterval = new System.Timers.Timer(jobQueryTimeInterval);
            jobFailTimeOut = new System.Timers.Timer(jobFailTimeout);
            fileCheckInterval = new System.Timers.Timer(fileCheckInt);

            jobQueryInterval.Elapsed += new ElapsedEventHandler(QueryQueue);
            jobFailTimeOut.Elapsed += new ElapsedEventHandler(TimeOutCurrentJob);
            fileCheckInterval.Elapsed += new ElapsedEventHandler(CheckCutterForJobs);

            jobQueryInterval.AutoReset = true;
            fileCheckInterval.AutoReset = true;
        }

        /// <summary>
        /// Disposes the session timers at logout and close; autoLoadInterval is left alone so the
        /// schedule outlives a logout.
        /// </summary>
        private void DestroyAllTimers()
        {
            log.DebugFormat("Timers DESTROYED.");
            if (jobQueryInterval != null) { jobQueryInterval.Dispose(); }
            if (jobFailTimeOut != null) { jobFailTimeOut.Dispose(); }
            if (fileCheckInterval != null) { fileCheckInterval.Dispose(); }
        }

        private void StopAllTimers()
        {
            log.DebugFormat("Timers STOPPED.");
            if (jobQueryInterval != null) { jobQueryInterval.Stop(); }
            if (jobFailTimeOut != null) { jobFailTimeOut.Stop(); }
            if (fileCheckInterval != null) { fileCheckInterval.Stop(); }
        }

        private void StartJobQuery()
        {
            log.DebugFormat("Timer for JOB QUERY STARTED.");
            if (jobQueryInterval != null) { jobQueryInterval.Start(); }
            if (jobFailTimeOut != null) { jobFailTimeOut.Start(); }
        }

        /// <summary>
        /// Ends polling for the current load and also stops the failure timer, since nothing is
        /// left to fail.
        /// </summary>
        private void StopJobQuery()
        {
            log.DebugFormat("Timer for JOB QUERY STOPPED.");
            if (jobQueryInterval != null) { jobQueryInterval.Stop(); }
            if (jobFailTimeOut != null) { jobFailTimeOut.Stop(); }
        }

        private void StartBulkFileWatcher()
        {
            BulkFileWatcher watcher = new BulkFileWatcher();
            watcher.Start();
        }

        private void StartCutJobQuery()
        {
            log.DebugFormat("Starting check for cut files after layout printed.");
            fileCheckInterval.Start();
        }

        /// <summary>
        /// Deletes one file if it is there; a missing file is only logged, so a file already gone
        /// does not stop a folder clear.
        /// </summary>
        private void SetFileToDelete(String file_path)
        {
            if (File.Exists(file_path))
            {
                File.Delete(file_path);
            }
            else
            {
                log.DebugFormat("File to delete no longer exists: {0}", file_path);
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing a loader mid-schedule silently stops loads until someone reopens the app.
            if (!SessionEnding && MessageBox.Show(
                    "Close Turbine Print?\n\nScheduled batch loads and cut file uploads stop while it is closed.\n\n" +
                    "Yes = close the app\nNo = minimize and keep it running",
                    "Close Turbine Print", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                // Cancelling the close keeps every timer running; minimizing gets the window out
                // of the way.
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }

            // From here the app really closes; the schedule timer is disposed on its own because
            // DestroyAllTimers leaves it running for logout's sake.
            DestroyAllTimers();

            if (autoLoadInterval != null) { autoLoadInterval.Dispose(); }
        }

        /// <summary>
        /// Runs on a thread-pool thread: asks Turbine for this machine's settings with the
        /// configured token, then either shows the machine name and schedule and goes on to
        /// LoadApp, or locks the window with no way to log in. A missing token and a failed status
        /// request end the same way.
        /// </summary>
        private void StartApp(Object state)
        {
            // Boot the app
            ApiKey = ConfigurationService.MachineToken;


            if (ApiKey != null)
            {
                if (GetMachineStatus())
                {
                    // Schedule summary such as 'Auto-load: <times> (as <employee> when logged
                    // out)'; empty when Turbine set no times.
                    this.Dispatcher.Invoke(() => { DisplayMachineName(MachineName); AutoLoadTextBlock.Text = Schedule.Any ? $"Auto-load: {Schedule}" + (AutoLoadAs != null ? $" (as {AutoLoadAs.name} when logged out)" : " (only while logged in)") : ""; });
                    LoadApp();
                }
                else
                {
                    this.Dispatcher.Invoke(() => { LockDownApp("Error. Couldn't find the machine configuration settings to boot. Please speak to a supervisor."); });
                    // HideAllButtons runs after LockDownApp because LockDownApp shows the login
                    // panel, and here even that must go.
                    this.Dispatcher.Invoke(() => { HideAllButtons(); });
                }


            }
            else
            {
                this.Dispatcher.Invoke(() => { LockDownApp("Error. Couldn't find the machine configuration settings to boot. Please speak to a supervisor."); });
                this.Dispatcher.Invoke(() => { HideAllButtons(); });
            }
        }

        /// <summary>
        /// Handlers are attached once here, the bulk file watcher starts, and the schedule timer is
        /// armed before anyone logs in, so scheduled loads can run as the auto-load employee.
        /// </summary>
        private void LoadApp()
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Please login with your employee access PIN to start loading jobs."); });
            this.Dispatcher.Invoke(() => { AttachEvents(); });
            this.Dispatcher.Invoke(() => { AttachLoadEvents(); });
            StartBulkFileWatcher();
            StartAutoLoadTimer();
        }

        private void KeepSystemAwake()
        {
            // This is an unattended batch loader: a PC asleep at a scheduled time misses the load.
            // GUI-thread executions stay in effect until the process exits; idle sleep stays blocked,
            // but the display is still free to power off.
            this.Dispatcher.Invoke(() =>
            {
                if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0)
                {
                    log.Warn("SetThreadExecutionState failed; the PC may sleep through scheduled loads.");
                    return;
                }
                log.Info("Keeping the PC awake for scheduled loads (idle sleep only; display can still turn off).");
            });
        }

        /// <summary>
        /// Does nothing when Turbine set no times. Otherwise keeps the PC awake and arms a one-shot
        /// timer whose Elapsed handler runs the load on the UI thread and only then arms the next
        /// slot, even when the load throws, so a long load delays the re-arm instead of overlapping it.
        /// </summary>
        private void StartAutoLoadTimer()
        {
            if (!Schedule.Any) { return; }

            log.InfoFormat("Scheduled batch loads at {0}", Schedule);
            KeepSystemAwake();

            autoLoadInterval = new System.Timers.Timer { AutoReset = false };
            autoLoadInterval.Elapsed += (s, e) =>
            {
                try
                {
                    this.Dispatcher.Invoke(() => { RunScheduledLoad(); });
                }
                finally
                {
                    ArmNextAutoLoad(nextAutoLoadAt);
                }
            };
            // The first slot is the next one after the current time.
            ArmNextAutoLoad(DateTime.Now);
        }

        /// <summary>
        /// Computes the wait to the slot and starts the timer. The wait is never under one second:
        /// a slot 300 ms away, or one already past after a long run, becomes 1000 ms, so Interval
        /// never gets a zero or negative value, which Timer rejects.
        /// </summary>
        private void ArmNextAutoLoad(DateTime after)
        {
            nextAutoLoadAt = Schedule.Next(after);
            double waitMs = Math.Max(1000, (nextAutoLoadAt - DateTime.Now).TotalMilliseconds);
            log.InfoFormat("Next scheduled batch load at {0:yyyy-MM-dd HH:mm}", nextAutoLoadAt);
            autoLoadInterval.Interval = waitMs;
            autoLoadInterval.Start();
        }

        /// <summary>
        /// Runs on the UI thread for each slot. It skips while a load is active, signs in the
        /// auto-load employee when nobody is logged in, asks Turbine for the batch to auto-load,
        /// checks Wasatch, and starts a run whose later batches CompleteJobLoad chains through
        /// LoadNextScheduledBatch.
        /// </summary>
        private void RunScheduledLoad()
        {
            string now = DateTime.Now.ToString("HH:mm");

            // A load is active when entry is locked or sheets are still queued.
            if (!JobReady || (GangQueue != null && GangQueue.Count > 0))
            {
                DisplayStatusMessage($"Scheduled load at {now} skipped: a load is already in progress.");
                return;
            }

            if (OperatorId == 0)
            {
                if (AutoLoadAs == null)
                {
                    DisplayStatusMessage($"Scheduled load at {now} skipped: nobody is logged in and this machine has no auto-load employee in Turbine.");
                    return;
                }

                // No PIN or Turbine login request here: the ID and name come from the machine
                // status, and LoginEmployee only sets up the window and timers. The employee stays
                // signed in after the run.
                OperatorId = AutoLoadAs.id;
                OperatorName = AutoLoadAs.name;
                LoginEmployee();
            }

            // With no batch ID, Turbine picks the batch to auto-load.
            Batch next = new JobLoader().GetCurrentBatch(OperatorId, null, null, null, null, forAutoLoad: true);
            if (next == null)
            {
                DisplayStatusMessage($"Scheduled load at {now}: no batch waiting to print.");
                return;
            }

            if (!WasatchIsUp()) { return; }

            DisplayStatusMessage($"Scheduled load at {now}: loading batch {next.id}.");
            // A new run starts with an empty list and this first batch's limit;
            // InitBatchDataRequest adds the batch's ID once it passes its checks.
            ResumeAfterJobId = null;
            ScheduledRunBatchIds = new List<int>();
            ScheduledRunLimit = next.auto_load_batch_limit;
            InitBatchDataRequest(next.id.ToString(), scheduled: true);
        }

        /// <summary>
        /// Shared by PIN login and scheduled login: shows the operator, checks Wasatch only to
        /// warn, and creates fresh session timers. It does not start them; a load does.
        /// </summary>
        private void LoginEmployee()
        {
            this.Dispatcher.Invoke(() => { DisplayOperatorName(OperatorName); });
            this.Dispatcher.Invoke(() => { ShowActionButtons(); });
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Successfully logged in. Please start scanning jobs to load the print queue."); });
            WasatchIsUp(); // warns when the print queue checks below will not work
            SetTimers();
            ClearAndFocusField(JobIdField);
        }

        /// <summary>
        /// Tells Turbine the operator is leaving; only a 200 answer logs out here. OperatorId
        /// returns to 0 so scheduled loads switch to the auto-load employee. Runs on the UI thread
        /// from the Logout button.
        /// </summary>
        private void LogoutEmployee()
        {
            // Build RestClient
            var client = new RestSharp.RestClient(ConfigurationService.ApiEndpoint);

            // Build RestRequest
            var request = GenerateApiRequest("employees/" + OperatorId.ToString() + "/logout", Method.POST);

            IRestResponse response = client.Execute(request);
            int response_code = ReturnNumericStatusCode(response.StatusCode);
            if (response_code == 200)
            {
                HideActionButtons();
                DestroyAllTimers();
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Operator has been logged out. Please login to start printing."); });
                OperatorId = 0;
                PinLoginField.Focus();
            }
            else
            {
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Could not logout the employee. Please try again or restart the application."); });
            }
        }

        /// <summary>
        /// Tick of jobQueryInterval on a pool thread. Stopping the timer first keeps ticks from
        /// overlapping; PollRipProgress restarts it on each path where the load is still waiting,
        /// and the catch restarts it when Wasatch answers badly, e.g. when XDocument.Parse throws
        /// on a body that is not XML.
        /// </summary>
        private void QueryQueue(Object source, ElapsedEventArgs e)
        {
            log.DebugFormat("Timer to check for job queue elapsed.");
            jobQueryInterval.Stop();
            try
            {
                PollRipProgress();
            }
            catch (Exception ex)
            {
                // A missed RIP check must never leave the polling dead, since no other timer polls.
                log.DebugFormat("Checking Wasatch progress failed, checking again: {0}", ex);
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Wasatch did not answer the progress check (" + ex.Message + "). Still waiting for the RIP, checking again."); });
                jobQueryInterval.Start();
            }
        }

        /// <summary>
        /// Decides the next step from separate Wasatch status requests. Ripping is done when the
        /// RIP queue is empty and the print queue has items. Then a layout with output 1 completes
        /// the cycle, a layout with output 0 is still going so the poll repeats, and no layout at
        /// all means none was requested yet, so one is built and submitted. Any other state polls
        /// again.
        /// </summary>
        private void PollRipProgress()
        {

            if (QueryWasatchRipQueue(CurrentPrintUnit()) && QueryWasatchPrintQueue(CurrentPrintUnit()))
            {
                log.DebugFormat("Rip queue is empty and print queue has items. Checking for layout in queue otherwise get layout.");

                if (QueryforLayout(CurrentPrintUnit(), 0) || QueryforLayout(CurrentPrintUnit(), 1))
                {
                    log.DebugFormat("Layout found in print queue.");
                    if (QueryforLayout(CurrentPrintUnit(), 1))
                    {
                        log.DebugFormat("Layout found with output true. Job is complete ripping.");
                        log.DebugFormat("Current job has completed ripping the layout.");

                        jobFailTimeOut.Stop();
                        CompleteJobLoad();
                    }
                    else
                    {
                        log.DebugFormat("No completed layout found, restarting the query to check again.");
                        jobQueryInterval.Start();
                    }
                }
                else
                {
                    XmlDocument wasatch_xml = GetLayoutFromWasatch(CurrentPrintUnit());
                    if (SubmitWasatchXml(wasatch_xml, CurrentPrintUnit()))
                    {
                        jobQueryInterval.Start();
                    }
                    else
                    {
                        // A layout that never reaches Wasatch would leave this poll running forever.
                        CurrentJobFailed("Job submission to Wasatch failed.");
                    }
                }
            }
            else
            {
                jobQueryInterval.Start();
            }
            
        }

        /// <summary>
        /// Tick of fileCheckInterval. Cutter items not yet output each get a print command that
        /// deletes them afterwards; with DeleteFromCutQueue, items already output are deleted while
        /// listing. A failed read or an empty list checks again; after sending commands the checks
        /// stop until the next cycle ends.
        /// </summary>
        private void CheckCutterForJobs(Object source, ElapsedEventArgs e)
        {
            fileCheckInterval.Stop();
            log.DebugFormat("Checking for cut jobs in print queue to print.");


            // check for some item in cutter print queue
            List<string> pq_items;
            try
            {
                pq_items = GetItemsFromPrintQueue(ConfigurationService.CutterPrintUnit, ConfigurationService.DeleteFromCutQueue);
            }
            catch (Exception ex)
            {
                log.DebugFormat("Checking the cutter queue failed, checking again: {0}", ex);
                fileCheckInterval.Start();
                return;
            }

            if (pq_items != null)
            {
                if (pq_items.Count > 0)
                {
                    log.DebugFormat("Jobs found in print queue for cutter. Sending print command for each to print and delete.");
                    foreach (string s in pq_items)
                    {
                        // build xml print command item
                        XmlDocument wasatch_print_command = new XmlDocument();
                        // One JOB command per queue index, printing a single copy.
                        wasatch_print_command.LoadXml(
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<WASATCH ACTION='JOB'><PRINTUNIT>" + ConfigurationService.CutterPrintUnit + "</PRINTUNIT>\r\n" +
                        "\t<PRINTQUEUE>\r\n" +
                        "\t\t<INDEX>" + s + "</INDEX>\r\n" +
                        "\t\t<Copies>1</Copies><DELETEAFTERPRINT />\r\n" +
                        "\t</PRINTQUEUE></WASATCH>");

                        System.Console.WriteLine(wasatch_print_command.ToString());

                        // The result is not checked; a later check sees whatever is still queued.
                        SubmitWasatchXml(wasatch_print_command, ConfigurationService.CutterPrintUnit);
                    }
                    fileCheckInterval.Stop();
                }
                else
                {
                    fileCheckInterval.Start();
                }
            }
            else
            {
                fileCheckInterval.Start();
            }


        }

        /// <summary>
        /// Read through the dispatcher because timer threads call this. A blank Printer field means
        /// print unit 1; the text is not otherwise checked.
        /// </summary>
        private string CurrentPrintUnit()
        {
            var print_unit = "1";
            this.Dispatcher.Invoke(() => { print_unit = String.IsNullOrWhiteSpace(JobPrinterField.Text) ? "1" : JobPrinterField.Text; });
            return print_unit;
        }

        /// <summary>
        /// Tick of the failure timer. QueryWasatchRipQueue returns true when the RIP queue is
        /// empty, so the load is failed only once ripping has stopped; while items remain the timer
        /// restarts.
        /// </summary>
        private void TimeOutCurrentJob(Object source, ElapsedEventArgs e)
        {
            log.DebugFormat("Are there jobs in the rip queue?: {0}", !QueryWasatchRipQueue(CurrentPrintUnit()));
            if (QueryWasatchRipQueue(CurrentPrintUnit()))
            {
                CurrentJobFailed("Timer elapsed for this job and it has failed.");
                jobFailTimeOut.Stop();
            }
            else
            {
                log.DebugFormat("Failure timeout elapsed, but rip jobs are still processing, restarting timer.");
                jobFailTimeOut.Start();
            }
        }

        /// <summary>
        /// Ends the load as failed, skipping validation. With the queue and CurrentWorkType cleared
        /// first, CompleteJobLoad loads no further cycle, does not chain a scheduled batch and drops
        /// the run. The error is shown last so it replaces the status CompleteJobLoad sets. The
        /// body runs on the UI thread, where the nested Dispatcher.Invoke calls run inline.
        /// </summary>
        private void CurrentJobFailed(string error_message)
        {
            this.Dispatcher.Invoke(() =>
            {
                GangQueue = null;
                CurrentWorkType = null;
                CurrentBatch = null;
                PrintByOrder = false;
                CompleteJobLoad(validate: false);
                DisplayStatusMessage(error_message);
            });
        }

        /// <summary>
        /// Re-opens the load controls after a load ends and clears the ID fields, leaving the
        /// cursor in Job ID for the next scan. Touches controls, so pool-thread callers wrap it in
        /// Dispatcher.Invoke.
        /// </summary>
        private void EnableJobEntry()
        {
            JobReady = true;
            OrderIdField.IsEnabled = true;
            ResumeAfterJobField.IsEnabled = true;
            JobPrinterField.IsEnabled = true;
            JobLoadButton.IsEnabled = true;
            ClearField(ResumeAfterJobField);
            ClearField(BatchIdField);
            ClearField(OrderIdField);
            ClearAndFocusField(JobIdField);
        }

        /// <summary>
        /// Locks the load controls while a load is on Wasatch; JobReady false also blocks scheduled
        /// loads.
        /// </summary>
        private void DisableJobEntry()
        {
            JobReady = false;

            OrderIdField.IsEnabled = false;
            ResumeAfterJobField.IsEnabled = false;
            JobPrinterField.IsEnabled = false;
            JobLoadButton.IsEnabled = false;
        }

        /// <summary>
        /// Called when a cycle's layout is output, or with validate false from CurrentJobFailed. It
        /// starts the cutter check and counts the print queue while the finished cycle is still at
        /// the front of GangQueue, then drops that cycle. If sheets remain, the next cycle's art is
        /// fetched; otherwise polling stops, entry reopens, and a scheduled batch run moves on.
        /// </summary>
        private void CompleteJobLoad(bool validate = true)
        {
            StartCutJobQuery();

            // Validate print queue against current cycle before advancing.
            if (validate)
            {
                ValidatePrintQueueAgainstDesigns();
            }

            if (GangQueue != null && GangQueue.Count > 0)
            {
                // The front sheet belongs to the cycle that just finished; its order, job and
                // chunk label the status message.
                var last_item = GangQueue.First();

                var chunk_label = last_item.chunk_count > 1
                    ? $" (chunk {last_item.chunk} of {last_item.chunk_count})" : "";
                this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("Order {0} Job {1}{2} has completed printing, checking for next order in batch.", last_item.order_id, last_item.job_id, chunk_label)); });
                GangQueue = ResetCurrentCycle(last_item);
                if (GangQueue.Count == 0)
                {
                    // An emptied queue becomes null for order and job loads and for single-print
                    // batches not printed by order; other batches keep an empty queue. Both end
                    // the load below.
                    if ((CurrentWorkType != null && CurrentWorkType != "batch")
                        || (CurrentBatch != null && CurrentBatch.print_type == "single_print" && !PrintByOrder))
                    {
                        log.DebugFormat("Work is not a batch, clearing the gangsheet queue. Current work type: {0}, Current batch {1}", CurrentWorkType, CurrentBatch?.id);
                        GangQueue = null;
                    }
                }
            }

            if (GangQueue != null && GangQueue.Count > 0)
            {
                // The new front sheet's order is now processing; FetchOrderXml downloads and
                // submits its cycle.
                OrderId = GangQueue.First().order_id;
                this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("Order {0} is now processing.", OrderId)); });
                FetchOrderXml();
            }
            else
            {
                StopJobQuery();
                this.Dispatcher.Invoke(() => { EnableJobEntry(); });
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("All files printed for this batch. Ready for next batch or order."); });
                // Only batch loads chain; a run that ends on anything else is dropped.
                if (ScheduledRunBatchIds != null && CurrentWorkType == "batch")
                {
                    this.Dispatcher.Invoke(() => { LoadNextScheduledBatch(); });
                }
                else
                {
                    ScheduledRunBatchIds = null;
                }
            }
        }

        /// <summary>
        /// Picks the next batch of a scheduled run on the UI thread. The run ends when the count
        /// loaded reaches the limit (limit 3 with 3 IDs loaded stops), when Turbine has no batch,
        /// or when Turbine returns a batch already loaded in this run. The IDs loaded so far go
        /// with the request.
        /// </summary>
        private void LoadNextScheduledBatch()
        {
            Batch next;

            if (ScheduledRunLimit != null && ScheduledRunBatchIds.Count >= ScheduledRunLimit.Value)
            {
                DisplayStatusMessage($"Scheduled run finished: loaded {ScheduledRunBatchIds.Count} batch(es), the auto-load limit set in Turbine.");
                ScheduledRunBatchIds = null;
                return;
            }

            next = new JobLoader().GetCurrentBatch(OperatorId, null, null, null, ScheduledRunBatchIds, forAutoLoad: true);

            if (next == null)
            {
                DisplayStatusMessage($"Scheduled run finished: loaded {ScheduledRunBatchIds.Count} batch(es), none left waiting.");
                ScheduledRunBatchIds = null;
                return;
            }

            if (ScheduledRunBatchIds.Contains(next.id))
            {
                // Same batch ID twice in a run means Turbine showed the same one back — stop rather than loop.
                DisplayStatusMessage($"Scheduled run finished: loaded {ScheduledRunBatchIds.Count} batch(es), none left waiting.");
                ScheduledRunBatchIds = null;
                return;
            }

            DisplayStatusMessage($"Scheduled run: loading next batch {next.id}.");
            ResumeAfterJobId = null;
            InitBatchDataRequest(next.id.ToString(), scheduled: true);
        }

        /// <summary>
        /// Returns GangQueue without the cycle that holds the finished sheet; PrintCycleService
        /// applies the same work type, print-by-order and print type rules used for the counts.
        /// </summary>
        private Queue<GangSheet> ResetCurrentCycle(GangSheet finished)
        {
            log.DebugFormat("Resetting order {0} job {1} chunk {2}. Count of gangsheets: {3}",
                finished.order_id, finished.job_id, finished.chunk, GangQueue.Count);
            return PrintCycleService.WithoutCycle(GangQueue, finished,
                CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        #region Core Functions
        /// <summary>
        /// Reads the machine's name, auto-load times and auto-load employee from Turbine. Any
        /// answer but 200 returns false and leaves Schedule empty, so no scheduled loads are armed.
        /// </summary>
        private bool GetMachineStatus()
        {
            // Build RestClient
            var client = new RestSharp.RestClient(ConfigurationService.ApiEndpoint);

            // Build RestRequest
            var request = GenerateApiRequest("status/machine");

            var response = client.Execute<MachineStatus>(request);
            int response_code = ReturnNumericStatusCode(response.StatusCode);
            if (response_code == 200)
            {
                MachineName = response.Data.name;
                Schedule = new AutoLoadSchedule(response.Data.auto_load_times);
                AutoLoadAs = response.Data.auto_load_employee;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the login panel and wires login and logout. Called once from LoadApp, so the
        /// handlers are never added twice.
        /// </summary>
        private void AttachEvents()
        {
            LoginDisplay.Visibility = Visibility.Visible;
            PinLoginField.KeyDown += new KeyEventHandler(OnLoginDownHandler);

            LoginButton.Click += new RoutedEventHandler(LoginButton_Click);
            LogoutButton.Click += new RoutedEventHandler(LogoutButton_Click);
            PinLoginField.Focus();
        }

        /// <summary>
        /// Enter in any ID field moves to the Printer field and Enter there loads; the variant
        /// selector is filled here too.
        /// </summary>
        private void AttachLoadEvents()
        {
            BatchIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            OrderIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            JobIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            ResumeAfterJobField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            JobPrinterField.KeyDown += new KeyEventHandler(OnPrinterEnterHandler);

            JobLoadButton.Click += new RoutedEventHandler(JobLoadButton_Click);

            InitVariantTypeSelector();

            OrderIdField.Focus();
        }

        /// <summary>
        /// Lists 'Batch default' first, then the enabled variant types, and selects the saved
        /// choice. A saved value not in the list falls back to 'Batch default'; setting
        /// SelectedItem raises SelectionChanged, which writes that choice back to the
        /// configuration.
        /// </summary>
        private void InitVariantTypeSelector()
        {
            var options = new[]
            {
                new ConfigurationService.VariantOption { Display = "Batch default", Value = "batch", Enabled = true }
            }.Concat(ConfigurationService.EnabledVariantTypes()).ToArray();
            VariantTypeSelector.ItemsSource = options;

            string selected = ConfigurationService.VariantType ?? "";
            var match = options.FirstOrDefault(o => o.Value == selected);
            if (match == null) log.WarnFormat("Saved variant type '{0}' is not in variantTypes; using '{1}'", selected, options[0].Display);
            VariantTypeSelector.SelectedItem = match ?? options[0];
        }

        /// <summary>
        /// Stores the chosen value; '' is the legacy art, which VariantName shows as Legacy.
        /// </summary>
        private void VariantTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string value = (sender as ComboBox)?.SelectedValue?.ToString() ?? "";
            ConfigurationService.VariantType = value;
            log.DebugFormat("Variant type selection changed to '{0}'", string.IsNullOrEmpty(value) ? "(legacy)" : value);
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            AttemptLogin(PinLoginField.Text);
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogoutEmployee();
        }

        /// <summary>
        /// Starts a load from the fields, after a Wasatch check so nothing downloads for a RIP that
        /// is not answering. Batch ID wins over Job ID, which wins over Order ID; with all blank,
        /// Turbine is asked for a batch. Resume After Job is cleaned, e.g. 'J-88 ' becomes 'J88',
        /// and is accepted only with a batch ID.
        /// </summary>
        private void LoadIdByFields()
        {
            if (!WasatchIsUp()) { return; }

            // Resume After Job only applies to batches (Turbine resumes the batch after that job).
            string resume = CleanId(ResumeAfterJobField.Text);
            if (resume.Length > 0 && string.IsNullOrWhiteSpace(BatchIdField.Text))
            {
                DisplayStatusMessage("Enter the Batch ID to resume. Resume After Job only works with a batch.");
                return;
            }
            ResumeAfterJobId = resume.Length > 0 ? resume : null;

            if (!String.IsNullOrWhiteSpace(BatchIdField.Text))
            {
                InitBatchDataRequest(BatchIdField.Text);
            }
            else if (!String.IsNullOrWhiteSpace(JobIdField.Text))
            {
                InitJobDataRequest(JobIdField.Text);
            }
            else if (!String.IsNullOrWhiteSpace(OrderIdField.Text))
            {
                InitOrderDataRequest(OrderIdField.Text);
            }
            else
            {
                InitBatchDataRequest("");
            }
        }


        private void JobLoadButton_Click(object sender, RoutedEventArgs e)
        {
            LoadIdByFields();
        }

        private void OnLoginDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                AttemptLogin(PinLoginField.Text);
            }
        }

        /// <summary>
        /// Enter after scanning an ID clears and focuses the Printer field, so the printer is
        /// entered for each load; left blank it means unit 1.
        /// </summary>
        private void OnJobEnterHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ClearAndFocusField(JobPrinterField);
            }
        }

        private void OnPrinterEnterHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LoadIdByFields();
            }
        }

        /// <summary>
        /// Back to the logged-out view: only the login panel shows beside the machine name.
        /// </summary>
        private void HideActionButtons()
        {
            LoginDisplay.Visibility = Visibility.Visible;
            OperatorDisplay.Visibility = Visibility.Hidden;
            JobCountDisplay.Visibility = Visibility.Hidden;
            PrintFileCountDisplay.Visibility = Visibility.Hidden;
            PrintQueueValidationDisplay.Visibility = Visibility.Hidden;
            PrintQueueBatchDisplay.Visibility = Visibility.Hidden;
            CurrentLoadDisplay.Visibility = Visibility.Hidden;
            JobScanDisplay.Visibility = Visibility.Hidden;
            ResumeDisplay.Visibility = Visibility.Hidden;
            PrintLoadDisplay.Visibility = Visibility.Hidden;
        }

        private void ShowActionButtons()
        {
            LoginDisplay.Visibility = Visibility.Hidden;
            OperatorDisplay.Visibility = Visibility.Visible;
            PrintFileCountDisplay.Visibility = Visibility.Visible;
            PrintQueueValidationDisplay.Visibility = Visibility.Visible;
            PrintQueueBatchDisplay.Visibility = Visibility.Visible;
            CurrentLoadDisplay.Visibility = Visibility.Visible;
            JobScanDisplay.Visibility = Visibility.Visible;
            ResumeDisplay.Visibility = Visibility.Visible;
            PrintLoadDisplay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Like HideActionButtons but also hides the login and machine panels; used when the app
        /// cannot boot.
        /// </summary>
        private void HideAllButtons()
        {
            LoginDisplay.Visibility = Visibility.Hidden;
            OperatorDisplay.Visibility = Visibility.Hidden;
            JobCountDisplay.Visibility = Visibility.Hidden;
            PrintFileCountDisplay.Visibility = Visibility.Hidden;
            PrintQueueValidationDisplay.Visibility = Visibility.Hidden;
            PrintQueueBatchDisplay.Visibility = Visibility.Hidden;
            CurrentLoadDisplay.Visibility = Visibility.Hidden;
            JobScanDisplay.Visibility = Visibility.Hidden;
            ResumeDisplay.Visibility = Visibility.Hidden;
            MachineDisplay.Visibility = Visibility.Hidden;
            PrintLoadDisplay.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sends the PIN to Turbine with the machine token header, built by hand because the PIN
        /// travels as a form parameter. Success needs a 200 answer and an employee_id above 0;
        /// anything else shows the same invalid-PIN message. Runs on the UI thread from the button
        /// or Enter.
        /// </summary>
        private bool AttemptLogin(string access_pin)
        {
            if (!String.IsNullOrWhiteSpace(access_pin))
            {

                // Build RestClient
                var client = new RestSharp.RestClient(ConfigurationService.ApiEndpoint);

                // Build RestRequest
                var request = new RestRequest("employees/login", Method.POST);
                request.AddHeader("Authorization", String.Format("Token token={0}", ApiKey));
                request.AddParameter("access_pin", access_pin);

                var response = client.Execute<EmployeeLogin>(request);
                int response_code = ReturnNumericStatusCode(response.StatusCode);
                if (response_code == 200)
                {
                    // Login the Employee
                    if (response.Data.employee_id > 0)
                    {
                        OperatorName = response.Data.employee_name;
                        OperatorId = response.Data.employee_id;

                        // Remove pin number from GUI
                        this.PinLoginField.Text = "";

                        // ReEnable Job Loading
                        LoginEmployee();
                        return true;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { DisplayStatusMessage("Employee pin number invalid. Please try again"); });
                        return false;
                    }

                }
                else
                {
                    this.Dispatcher.Invoke(() => { DisplayStatusMessage("Employee pin number invalid. Please try again"); });
                    return false;
                }
            }
            else
            {
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Employee pin number blank. Please try again"); });
                return false;
            }
        }

        private void LockDownApp(string lock_reason)
        {
            DisplayOperatorName("Not Found");
            DisplayStatusMessage(lock_reason);
            HideActionButtons();
        }

        /// <summary>
        /// Deletes the files directly in a folder, oldest first; subfolders are left.
        /// DirectoryInfo.GetFiles throws if the folder does not exist.
        /// </summary>
        private void ClearDirectory(string directory_path)
        {
            DirectoryInfo di = new DirectoryInfo(directory_path);

            FileInfo[] files = di.GetFiles()
                     .OrderBy(p => p.CreationTime).ToArray();
            foreach (FileInfo file in files)
            {
                SetFileToDelete(file.FullName);
            }

        }

        private void ClearField(TextBox textBox)
        {
            textBox.Text = "";
        }

        private void ClearAndFocusField(TextBox textBox)
        {
            ClearField(textBox);
            textBox.Focus();
        }

        /// <summary>
        /// Keeps ASCII letters and digits only: 'PB-512 ' becomes 'PB512'. Text of nothing but
        /// symbols becomes '', which callers treat as blank.
        /// </summary>
        string CleanId(string id)
        {
            return System.Text.RegularExpressions.Regex.Replace(id, "[^a-zA-Z0-9]", "");
        }

        /// <summary>
        /// Loads a batch: finds it in Turbine, shows its variant, asks about assignment elsewhere,
        /// refuses a variant whose images are not ready, then fetches its gang sheets and starts
        /// the first cycle. Scheduled loads share this path but ignore the operator's variant,
        /// cannot ask questions, and add their batch to the run.
        /// </summary>
        private void InitBatchDataRequest(String id = "", bool scheduled = false)
        {
            // Clear Temp Hot PrintFolder
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            string clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, CurrentPrintUnit());
            this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("ID clean is {0}.", clean_id)); });

            // Fetch Job Ids and add it to the queue
            var gang_loader = new JobLoader();

            // A blank cleaned ID lets Turbine choose the batch.
            bool idGiven = !String.IsNullOrWhiteSpace(clean_id);
            string operatorVariant = ConfigurationService.VariantType;
            // Scheduled loads print each batch as Turbine set it, so one run can mix art versions.
            string variantOverride = (scheduled || operatorVariant == "batch") ? null : operatorVariant;

            if (!idGiven) { this.Dispatcher.Invoke(() => { DisplayStatusMessage("Batch ID invalid or blank. Checking for batch."); }); }

            // forAutoLoad is false even for scheduled loads; their auto-load lookup already
            // happened in RunScheduledLoad or LoadNextScheduledBatch, which pass the ID in.
            CurrentBatch = gang_loader.GetCurrentBatch(OperatorId, idGiven ? clean_id : null, ResumeAfterJobId, variantOverride, forAutoLoad: false);

            if (CurrentBatch == null)
            {
                if (idGiven)
                {
                    // Specific ID failed (e.g. already printed this run) — do NOT fall through to auto-find,
                    // which could grab an unrelated older batch still sitting in the print_ready pile.
                    // Use the reason Turbine actually reported (already printed, wrong status, etc.).
                    this.Dispatcher.Invoke(() => { DisplayStatusMessage(gang_loader.LastErrorMessage ?? "Batch " + clean_id + " could not be loaded."); });
                    return;
                }
                // Without an ID, finding nothing ends the load through CurrentJobFailed, which
                // also reopens entry.
                CurrentJobFailed("No batch found to print.");
                return;
            }

            string variant = VariantChoice.Effective(operatorVariant, CurrentBatch.variant_type, scheduled);
            ShowBatchVariant(CurrentBatch, variant);

            // Either refusal drops the batch and any scheduled run, leaving GangQueue as it was.
            if (!ConfirmBatchAssignment(CurrentBatch, scheduled))
            {
                CurrentBatch = null;
                ScheduledRunBatchIds = null;
                return;
            }
            if (!BatchVariantReady(CurrentBatch, variant, scheduled))
            {
                CurrentBatch = null;
                ScheduledRunBatchIds = null;
                return;
            }

            // A manual load ends any scheduled run.
            if (scheduled)
            {
                ScheduledRunBatchIds?.Add(CurrentBatch.id);
            }
            else
            {
                ScheduledRunBatchIds = null;
            }

            this.Dispatcher.Invoke(() => { DisplayStatusMessage($"Loading batch {CurrentBatch.id} with {VariantName(variant)} art."); });
            // Sheets for the whole batch in the chosen variant, starting after ResumeAfterJobId
            // when it is set.
            GangQueue = gang_loader.FetchGangSheets(String.Format("print_batches/{0}", CurrentBatch.id), OperatorId, variant, ResumeAfterJobId);
            CurrentWorkType = "batch";
            PrintByOrder = CurrentBatch.print_by_order;
            ProcessGangQueue();
        }

        // Returns false when the operator answers No, or nothing can be asked (scheduled batch).
        private bool ConfirmBatchAssignment(Batch batch, bool scheduled)
        {
            // An empty warning loads without asking; scheduled loads skip any batch that has one.
            string warning = batch.assignment_warning;
            if (String.IsNullOrEmpty(warning)) { return true; }

            if (scheduled)
            {
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Scheduled load skipped: " + warning); });
                return false;
            }

            // No is the default answer; the dialog runs on the UI thread and this call waits for
            // it.
            MessageBoxResult choice = MessageBoxResult.No;
            this.Dispatcher.Invoke(() =>
            {
                choice = MessageBox.Show(
                    warning + "\n\nLoad it on this machine anyway?\n\nYes = load it\nNo = cancel",
                    "Batch Assigned Elsewhere", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No);
            });

            if (choice != MessageBoxResult.Yes)
            {
                this.Dispatcher.Invoke(() => { DisplayStatusMessage($"Batch {batch.id} was not loaded."); });
                return false;
            }
            return true;
        }

        // False when the requested variant has images missing in Turbine, so NO_IMAGE gangsheets
        // would go to Wasatch.
        private bool BatchVariantReady(Batch batch, string variant, bool scheduled)
        {
            VariantStatus status = batch.variant_status;
            // Ready when legacy art ('') is chosen, Turbine sent no status, or every image is
            // ready. Otherwise, e.g. 18 of 20 ready, the message says either that processing is
            // still going or that 2 images are missing with nothing processing them.
            if (variant == "" || status == null || status.ready >= status.total) { return true; }

            string variantName = VariantName(variant);
            string skipped = scheduled ? "Scheduled load skipped: " : "";
            string message = status.processing
                ? $"{skipped}Batch {batch.id} is still processing {variantName} images in Turbine ({status.ready} of {status.total} ready). Check back in a few minutes before loading it."
                : $"{skipped}Batch {batch.id} is missing {status.total - status.ready} of {status.total} {variantName} images and nothing is processing them. Reprocess the batch artwork in Turbine, or pick Legacy to print the original art.";

            log.Warn(message);
            this.Dispatcher.Invoke(() => { DisplayStatusMessage(message); });
            return false;
        }

        private void ShowBatchVariant(Batch batch, string variant)
        {
            // Shows the batch's stored variant and, when the batch has none or the load uses
            // another, which one is loading, e.g. 'Batch 512 variant: none set (loading Legacy)'.
            string stored = batch.variant_type == null ? "none set" : VariantName(VariantChoice.FromTurbine(batch.variant_type));
            string text = $"Batch {batch.id} variant: {stored}";
            if (batch.variant_type == null || VariantChoice.FromTurbine(batch.variant_type) != variant)
            {
                text += " (loading " + VariantName(variant) + ")";
            }
            this.Dispatcher.Invoke(() => { BatchVariantTextBlock.Text = text; });
        }

        // Turbine's stored value, rendered for the operator ("" shows as Legacy)
        private static string VariantName(string variant)
        {
            // Values not among the enabled types are shown as stored.
            if (variant == "") { return "Legacy"; }
            var option = ConfigurationService.EnabledVariantTypes().FirstOrDefault(o => o.Value == variant);
            return option != null ? option.Display : variant;
        }

        /// <summary>
        /// Loads one job's sheets in the variant VariantChoice picks for jobs. The queue is
        /// replaced only when the cleaned ID is not blank and no load is active; ProcessGangQueue
        /// runs either way.
        /// </summary>
        private void InitJobDataRequest(String id)
        {
            // Clear Temp Hot PrintFolder
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            string clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, CurrentPrintUnit());
            this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("ID clean is {0}.", clean_id)); });

            var gang_loader = new JobLoader();
            if (!String.IsNullOrWhiteSpace(clean_id) && JobReady)
            {
                log.DebugFormat("Job ID was not null, loading job data.");
                ScheduledRunBatchIds = null;
                GangQueue = gang_loader.FetchGangSheets("print_jobs/" + clean_id, OperatorId, VariantChoice.ForOrderOrJob(ConfigurationService.VariantType), null);
                CurrentWorkType = "job";
                PrintByOrder = false;

            }
            ProcessGangQueue();
        }

        /// <summary>
        /// Same as a job load but for a whole order; PrintByOrder makes the order the QR code and
        /// height target.
        /// </summary>
        private void InitOrderDataRequest(string id)
        {
            // Clear Temp Hot PrintFolder
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            string clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, CurrentPrintUnit());
            this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("ID clean is {0}.", clean_id)); });

            var gang_loader = new JobLoader();
            if (!String.IsNullOrWhiteSpace(clean_id) && JobReady)
            {
                log.DebugFormat("Order ID was not null, loading order data.");
                ScheduledRunBatchIds = null;
                GangQueue = gang_loader.FetchGangSheets("print_orders/" + clean_id, OperatorId, VariantChoice.ForOrderOrJob(ConfigurationService.VariantType), null);
                CurrentWorkType = "order";
                PrintByOrder = true;

            }
            ProcessGangQueue();
        }

        /// <summary>
        /// Count of gang sheets in the whole load, not of the current cycle.
        /// </summary>
        private void UpdatePrintFileCount(int count)
        {
            this.Dispatcher.Invoke(() => { PrintFileCountTextBlock.Text = count.ToString(); });
        }

        /// <summary>
        /// Label for the load, e.g. 'Batch 512 after J88 — 3 chunks' for a resumed, chunked batch,
        /// or 'Order 1234'; '—' when nothing fits.
        /// </summary>
        private string BuildCurrentLoadLabel()
        {
            string chunks = PrintCycleService.IsChunked(GangQueue)
                ? $" — {GangQueue.First().chunk_count} chunks"
                : "";
            if (CurrentWorkType == "batch" && CurrentBatch != null)
            {
                string after = ResumeAfterJobId != null ? " after " + ResumeAfterJobId : "";
                return String.Format("Batch {0}{1}{2}", CurrentBatch.id, after, chunks);
            }
            else if (GangQueue != null && GangQueue.Count > 0)
            {
                var first = GangQueue.First();
                if (CurrentWorkType == "order")
                {
                    return String.Format("Order {0}{1}", first.order_id, chunks);
                }
                else if (CurrentWorkType == "job")
                {
                    return String.Format("Job {0}{1}", first.job_id, chunks);
                }
            }
            return "—";
        }

        // What the current cycle is called to the operator.
        private string CycleNoun()
        {
            if (PrintCycleService.IsChunked(GangQueue)) { return "chunk"; }
            if (CurrentWorkType == "job") { return "job"; }
            return "order";
        }

        // Return a status label to the theme's normal colour.
        private static void UseThemeForeground(TextBlock textBlock)
        {
            // Clearing the local value, rather than setting a brush, lets the style's colour apply
            // again after green or red.
            textBlock.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>
        /// Designs expected in Wasatch for one cycle: the sheets of the cycle at the front of
        /// GangQueue.
        /// </summary>
        private int ExpectedDesignCountForCurrentCycle()
        {
            return CurrentCycleSheets().Count;
        }

        private List<GangSheet> CurrentCycleSheets()
        {
            return PrintCycleService.CurrentCycleSheets(GangQueue, CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        private int ComputeTotalCycles()
        {
            return PrintCycleService.TotalCycles(GangQueue, CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        /// <summary>
        /// Reads one print unit's status and counts PRINTQUEUE items by their layout attribute. A
        /// non-200 answer or no body gives zero counts, which validation reports as a mismatch.
        /// </summary>
        private PrintQueueCounts CountPrintQueueItems(string PrintUnit)
        {
            var counts = new PrintQueueCounts();

            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Counting print queue items. Response from Wasatch XML: {0}", response.Content);

            if ((int)response.StatusCode == 200 && response.Content != null)
            {
                XDocument xdocument = XDocument.Parse(response.Content);
                var items = xdocument.Descendants("PRINTQUEUE").Descendants("ITEM");
                foreach (var item in items)
                {
                    string islayout = (string)item.Attribute("layout");
                    if (islayout == "true")
                    {
                        counts.Layouts++;
                    }
                    else
                    {
                        counts.Designs++;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// Checks the finished cycle against Wasatch and keeps totals for the load. A cycle is
        /// valid only with exactly its designs plus one layout: expecting 4, Wasatch must show 4
        /// designs and 1 layout. A 12-sheet load in cycles of 4, 3 and 5 that shows 4, 2 and 5
        /// designs warns on cycle 2, then on cycle 3 because 11 is not 12. The dialogs block the
        /// polling thread until closed.
        /// </summary>
        private void ValidatePrintQueueAgainstDesigns()
        {
            int expected = ExpectedDesignCountForCurrentCycle();
            // A cycle with no sheets is neither compared nor counted.
            if (expected == 0) { return; }

            var counts = CountPrintQueueItems(CurrentPrintUnit());
            // Per-cycle: this cycle must match exactly (designs + 1 layout)
            bool cycleValid = (counts.Designs == expected && counts.Layouts == 1);

            // Counted even when invalid, so the whole-load check still comes on the last cycle.
            BatchCompletedCycles++;
            BatchConfirmedDesignCount += counts.Designs;
            bool lastCycle = BatchTotalCycles > 0 && BatchCompletedCycles >= BatchTotalCycles;
            bool batchComplete = (BatchConfirmedDesignCount == BatchExpectedDesignCount);

            log.DebugFormat("Print queue validation: cycle {0}/{1} expected " +
                "{2} design(s) + 1 layout = {3}. Wasatch has {4} design(s) + " +
                "{5} layout(s) = {6}. Cycle valid: {7}. " +
                "Batch confirmed {8}/{9}.",
                BatchCompletedCycles, BatchTotalCycles,
                expected, expected + 1,
                counts.Designs, counts.Layouts, counts.Total,
                cycleValid,
                BatchConfirmedDesignCount, BatchExpectedDesignCount);

            this.Dispatcher.Invoke(() =>
            {
                // Per-cycle status
                string cycleLabel = BatchTotalCycles > 1
                    ? $"{CycleNoun()} {BatchCompletedCycles}/{BatchTotalCycles}: "
                    : "";
                PrintQueueCountTextBlock.Text = $"{cycleLabel}{counts.Designs} design(s) + {counts.Layouts} layout = {counts.Total} (expected {expected + 1})";
                PrintQueueCountTextBlock.Foreground = cycleValid ? Brushes.Green : Brushes.Red;

                // Batch-level status
                PrintQueueBatchTextBlock.Text = $"Batch confirmed: {BatchConfirmedDesignCount} of {BatchExpectedDesignCount} designs ripped" + (lastCycle ? "" : " (in progress)");
                if (lastCycle)
                {
                    PrintQueueBatchTextBlock.Foreground = batchComplete ? Brushes.Green : Brushes.Red;
                }
                else
                {
                    UseThemeForeground(PrintQueueBatchTextBlock); // not the final verdict yet
                }
            });

            if (!cycleValid)
            {
                string warning = $"Print queue mismatch on {CycleNoun()} {BatchCompletedCycles} of {BatchTotalCycles}.\n\n" +
                    $"Expected {expected} design file(s) + 1 layout ({expected + 1} items total).\n" +
                    $"Wasatch reports {counts.Designs} design(s) + {counts.Layouts} layout(s) ({counts.Total} items total).\n\n" +
                    $"Verify every image ripped into the print queue before printing.";
                log.DebugFormat("Print queue cycle validation FAILED: " + warning.Replace("\n", " "));
                this.Dispatcher.Invoke(() =>
                {
                    DisplayStatusMessage("WARNING: " + warning.Replace("\n\n", " ").Replace("\n", " "));
                    MessageBox.Show(warning, "Print Queue Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }

            // Only after the LAST cycle is a shortfall definitive.
            // Earlier cycles are expected to show fewer items as gang sheets are shuffled.
            if (lastCycle && !batchComplete)
            {
                string warning = $"Batch incomplete.\n\n" +
                    $"Expected {BatchExpectedDesignCount} design file(s) across {BatchTotalCycles} order(s)/job(s).\n" +
                    $"Only {BatchConfirmedDesignCount} design(s) were confirmed in the print queue.\n\n" +
                    $"Some images did not reach Wasatch. Verify before printing.";
                log.DebugFormat("Print queue batch validation FAILED: " + warning.Replace("\n", " "));
                this.Dispatcher.Invoke(() =>
                {
                    DisplayStatusMessage("WARNING: " + warning.Replace("\n\n", " ").Replace("\n", " "));
                    MessageBox.Show(warning, "Batch Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
        }

        /// <summary>
        /// Starts a new load: resets the file count and load totals from the whole queue, clears
        /// the validation labels, then fetches the first cycle. A null queue fails the load
        /// instead.
        /// </summary>
        private void ProcessGangQueue()
        {
            UpdatePrintFileCount(GangQueue?.Count ?? 0);

            // Reset batch tracking for the new load
            BatchExpectedDesignCount = GangQueue?.Count ?? 0;
            BatchConfirmedDesignCount = 0;
            BatchCompletedCycles = 0;
            BatchTotalCycles = ComputeTotalCycles();

            this.Dispatcher.Invoke(() =>
            {
                CurrentLoadTextBlock.Text = BuildCurrentLoadLabel();
                PrintQueueCountTextBlock.Text = "—";
                UseThemeForeground(PrintQueueCountTextBlock);
                PrintQueueBatchTextBlock.Text = "";
                UseThemeForeground(PrintQueueBatchTextBlock);
            });
            if (GangQueue != null)
            {
                FetchOrderXml();
            }
            else
            {
                CurrentJobFailed("No gangsheet found to print.");
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("No gangsheet found to print."); });
            }
        }

        /// <summary>
        /// Empties the printer hot folder so only this cycle's art is there, then downloads each
        /// sheet of the cycle one after another. Returns the sheets whose download failed; empty
        /// means all arrived.
        /// </summary>
        private async Task<List<GangSheet>> DownloadCurrentCycleFiles()
        {
            var cycle_sheets = CurrentCycleSheets();
            var failed = new List<GangSheet>();
            ClearDirectory(ConfigurationService.PrinterHotFolderPath);
            foreach (var gs in cycle_sheets)
            {
                string LocalDestination = String.Format("{0}\\{1}", ConfigurationService.PrinterHotFolderPath, gs.filename);
                log.DebugFormat("Download Path: " + LocalDestination + ", URL: " + gs.url);
                var result = await DownloadFileToHotFolder(LocalDestination, gs.url, cycle_sheets.Count).ConfigureAwait(false);
                if (result == null) { failed.Add(gs); }
            }
            return failed;
        }

        /// <summary>
        /// async void, so callers carry on at once. After the downloads it continues on a pool
        /// thread, hence the dispatcher calls. On success it empties the Wasatch print queue so the
        /// later count sees only this cycle, submits the load XML, locks entry and starts polling.
        /// </summary>
        private async void FetchOrderXml()
        {
            var failed = await DownloadCurrentCycleFiles().ConfigureAwait(false);
            if (failed.Count > 0)
            {
                // Submitting the layout anyway would print every design except these art files.
                string failedJobs = String.Join(", ", failed.Select(f => "J" + f.job_id).Distinct().Take(10))
                    + (failed.Count > 10 ? ", ..." : "");
                log.WarnFormat("{0} art file(s) failed to download; not submitting to Wasatch: {1}", failed.Count, failedJobs);
                CurrentJobFailed(String.Format(
                    "Load stopped: {0} of {1} art file(s) could not be downloaded from Turbine ({2}). Nothing was sent to Wasatch. Check the artwork on those jobs, then load again.",
                    failed.Count, CurrentCycleSheets().Count, failedJobs));
                return;
            }

            ClearWasatchPrintQueue(CurrentPrintUnit());
            var wasatch_data = GetWasatchXml();
            if (wasatch_data != null)
            {
                if (SubmitWasatchXml(wasatch_data, CurrentPrintUnit()))
                {
                    this.Dispatcher.Invoke(() => { DisableJobEntry(); StartJobQuery(); });
                }
                else
                {
                    CurrentJobFailed("Could not submit job data to Wasatch RIP API.");
                }
            }
            else
            {
                CurrentJobFailed("Could not get the layout for this load from Turbine.");
            }
        }

        private XmlDocument GetWasatchXml()
        {
            var gang_loader = new JobLoader();
            return gang_loader.FetchWasatchData(GangQueue, CurrentWorkType, PrintByOrder, OperatorId, CurrentBatch, ResumeAfterJobId);
        }

        /// <summary>
        /// Downloads one file on a pool thread; the task yields the destination path, or null when
        /// WebClient throws a WebException. The decoded file name is only logged.
        /// </summary>
        private Task<String> DownloadFileToHotFolder(string LocalDestination, string FileUrl, int FileCount)
        {

            return Task.Run(() =>
            {

                this.Dispatcher.Invoke(() => { DisplayStatusMessage(String.Format("Downloading {0} file(s): {1}", FileCount, FileUrl)); });
                String filenameFromUrl = HttpUtility.UrlDecode(Path.GetFileNameWithoutExtension(FileUrl));
                log.DebugFormat("File without extension from url is: {0}", filenameFromUrl);

                using (WebClient myWebClient = new WebClient())
                {
                    try
                    {
                        myWebClient.DownloadFile(FileUrl, LocalDestination);
                        return LocalDestination;
                    }
                    catch (WebException wex)
                    {
                        log.DebugFormat("Could not download file: {0}", wex);
                        return null;
                    }
                }
            });
        }

        /// <summary>
        /// Empties one print unit's print queue; the unit is escaped because it goes into an XML
        /// attribute. The submission result is not checked.
        /// </summary>
        private void ClearWasatchPrintQueue(String PrintUnit)
        {
            XmlDocument wasatch_print_command = new XmlDocument();
            wasatch_print_command.LoadXml(
                "<WASATCH ACTION='SYSTEM'><CLEARPRINTQUEUE PRINTUNIT='" + System.Security.SecurityElement.Escape(PrintUnit) + "' /></WASATCH>");

            SubmitWasatchXml(wasatch_print_command, PrintUnit);
        }

        /// <summary>
        /// True only when the first RIPQUEUE element has no ITEM children, i.e. ripping is
        /// finished. Items there, no RIPQUEUE element or no body give false; a body that is not XML
        /// throws from XDocument.Parse.
        /// </summary>
        private Boolean QueryWasatchRipQueue(String PrintUnit)
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Querying the Wasatch RIP Queue to check if it has completed."); });
            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", response.Content);

            if (response.Content != null)
            {
                XDocument xdocument = XDocument.Parse(response.Content);
                var rip_queue = xdocument.Descendants("RIPQUEUE");
                foreach (var queue in rip_queue)
                {
                    var queue_items = queue.Elements("ITEM");
                    if (queue_items.Any())
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the first PRINTQUEUE element has at least one ITEM; any other answer gives
        /// false, and parse errors throw as above.
        /// </summary>
        private Boolean QueryWasatchPrintQueue(String PrintUnit)
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Querying the Wasatch Print Queue to check if it has completed."); });
            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", response.Content);

            if (response.Content != null)
            {
                XDocument xdocument = XDocument.Parse(response.Content);
                var print_queue = xdocument.Descendants("PRINTQUEUE");
                foreach (var queue in print_queue)
                {
                    var queue_items = queue.Elements("ITEM");
                    if (queue_items.Any())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// True when any print-queue item is a layout whose output attribute equals output_value as
        /// text; the poller passes 0 for a layout not yet output and 1 for one already output.
        /// </summary>
        private Boolean QueryforLayout(String PrintUnit, int output_value)
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Querying the Wasatch Print Queue to check if a layout is processing."); });
            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Querying for Layout to Print. Response from Wasatch XML Status Code {0}: {1}", ReturnNumericStatusCode(response.StatusCode), response.Content);

            if (response.Content != null)
            {
                XDocument xdocument = XDocument.Parse(response.Content);
                var print_queue = xdocument.Descendants("PRINTQUEUE");
                var layout_item = print_queue.Descendants("ITEM")
                   .Where(i => (String)i.Attribute("layout") == "true")
                    .Where(i => (String)i.Attribute("output") == output_value.ToString())
                    .FirstOrDefault();

                if (layout_item != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;

        }

        /// <summary>
        /// Lists the indexes of items not yet output on one print unit, in document order; null on
        /// any answer but 200. With DeleteItems, items whose output is above 0 get a DELETE command
        /// as they are met. Each ITEM read needs an output attribute holding a whole number, or the
        /// lookup or int.Parse throws.
        /// </summary>
        private List<string> GetItemsFromPrintQueue(String PrintUnit, bool DeleteItems)
        {
            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse response = client.Execute(request);
            var response_code = ReturnNumericStatusCode(response.StatusCode);
            if (response_code == 200)
            {
                log.DebugFormat("Response from Wasatch XML: {0}", response.Content);

                XDocument xdocument = XDocument.Parse(response.Content);
                var items = xdocument.Descendants("ITEM");
                List<string> index_items = new List<string>();
                foreach (var item in items)
                {
                    XAttribute item_index = item.Attribute("index");
                    string output_attribute = item.Attribute("output").Value;

                    log.DebugFormat("Output value " + output_attribute + " for index " + item_index.Value);

                    if (item_index != null && int.Parse(output_attribute) == 0)
                    {
                        index_items.Add(item_index.Value);
                    }
                    else if (int.Parse(output_attribute) > 0 && DeleteItems == true)
                    {
                        XmlDocument wasatch_print_command = new XmlDocument();
                        wasatch_print_command.LoadXml(
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<WASATCH ACTION='JOB'>\r\n" +
                        "    <DELETE printunit=\"" + PrintUnit + "\" index=\"" + item_index.Value + "\" />\r\n" +
                        "</WASATCH> ");

                        log.DebugFormat("Sending delete command for already printed file: {0}", wasatch_print_command.InnerText);

                        SubmitWasatchXml(wasatch_print_command, PrintUnit);
                    }
                }
                return index_items;
            }
            return null;

        }

        /// <summary>
        /// Asks Wasatch to nest the print queue into one layout with one copy and the configured
        /// nest type, then edits it: DTF batches are re-laid in batch order, a QR code with the
        /// load's ID is added, NOTES gets an identifier, and the layout height goes to Turbine. The
        /// height is read after the reorder, so DTF batches report the recomputed height.
        /// </summary>
        private XmlDocument GetLayoutFromWasatch(String PrintUnit)
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Querying Wasatch for Order Nest Layout."); });
            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "printQueueLayout.dyn?PRINTUNIT=" + PrintUnit + "&COPIES=1&NEST=" + ConfigurationService.NestType);
            var request = new RestRequest(Method.GET);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", response.Content);

            if (response != null)
            {
                XmlDocument wasatch_data = new XmlDocument();
                wasatch_data.LoadXml(response.Content);
                
                // DTF batches must print in batch order.
                if (ShouldReorderLayoutInBatchOrder())
                {
                    wasatch_data = ReorderLayoutRowMajor(wasatch_data, PrintUnit);
                }

                // Let's add the QR code to each of the orders being printed
                string scopeId = "";
                if (CurrentWorkType == "order" || PrintByOrder == true)
                {
                    scopeId = String.Format("{0}", GangQueue.First().order_id);
                    wasatch_data = CreateQRCodeElement(wasatch_data, scopeId);
                }
                else if (CurrentWorkType == "job")
                {
                    scopeId = String.Format("J{0}", GangQueue.First().job_id);
                    wasatch_data = CreateQRCodeElement(wasatch_data, scopeId);
                }
                else if (CurrentWorkType == "batch" && CurrentBatch.print_type == "single_print")
                {
                    scopeId = String.Format("PB{0}", CurrentBatch.id);
                    wasatch_data = CreateQRCodeElement(wasatch_data, scopeId);
                }
                else if (CurrentWorkType == "batch")
                {
                    scopeId = String.Format("J{0}", GangQueue.First().job_id);
                    wasatch_data = CreateQRCodeElement(wasatch_data, scopeId);
                }

                // Populate LAYOUT NOTES with a layout identifier. Resume-after batches
                // get a time suffix so each resumed layout has its own identifier.
                var notes_node = wasatch_data.SelectSingleNode("/WASATCH/LAYOUT/@NOTES");
                var height_node = wasatch_data.SelectSingleNode("/WASATCH/LAYOUT/@height");
                if (notes_node != null && GangQueue.Count > 0)
                {
                    double height = Convert.ToDouble(height_node.InnerText);
                    notes_node.InnerText = String.IsNullOrEmpty(ResumeAfterJobId)
                        ? scopeId
                        : String.Format("{0}-{1:MMddHHmmss}", scopeId, DateTime.Now);

                    // Now let's PUT the new Height data into the Order we're printing
                    if (height > 0)
                    {
                        JobLoader job_loader = new JobLoader();
                        if (CurrentWorkType == "order" || PrintByOrder == true)
                        {
                            job_loader.PutOrderHeightInTurbine(height, OperatorId, GangQueue.First().order_id);
                        }
                        else if (CurrentWorkType == "job")
                        {
                            job_loader.PutOrderHeightInTurbine(height, OperatorId, GangQueue.First().order_id, GangQueue.First().job_id);
                        }
                        else if (CurrentWorkType == "batch" && CurrentBatch.print_type == "single_print")
                        {
                            // A single-print batch's height is split evenly: a 60-inch layout with
                            // 4 jobs reports 15 for every sheet in GangQueue.
                            height = height / CurrentBatch.jobs_count;
                            foreach (var job in GangQueue)
                            {
                                job_loader.PutOrderHeightInTurbine(height, OperatorId, job.order_id, job.job_id);
                            }
                        }
                        else if (CurrentWorkType == "batch")
                        {
                            job_loader.PutOrderHeightInTurbine(height, OperatorId, GangQueue.First().order_id, GangQueue.First().job_id);
                        }
                    }
                }

                log.DebugFormat("Generated xml for layout with modifications: {0}", wasatch_data.OuterXml);

                return wasatch_data;
            }
            return null;
        }

        /// <summary>
        /// Appends a QRCODE element holding the ID, with configured height and X position. Y is the
        /// layout height plus the margin, below the art, e.g. 40.5 + 0.5 = 41; with placement TOP
        /// it is just the margin. A height that does not parse counts as 0.
        /// </summary>
        private XmlDocument CreateQRCodeElement(XmlDocument wasatch_layout, String id)
        {
            XmlElement qr_code = wasatch_layout.CreateElement("QRCODE");
            XmlNode layout_height = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT/@height");
            qr_code.InnerText = id;
            qr_code.SetAttribute("HEIGHT", ConfigurationService.QRCodeHeight);
            qr_code.SetAttribute("XPOSITION", ConfigurationService.QRCodeXPosition);
            double temp_height = ParseInvariantDouble(layout_height.InnerText, 0);
            temp_height = Double.IsNaN(temp_height) ? 0 : temp_height;
            double y_position = temp_height + Convert.ToDouble(ConfigurationService.QRCodeMargin, System.Globalization.CultureInfo.InvariantCulture);
            if (ConfigurationService.QRCodePlacement == "TOP")
            {
                y_position = Convert.ToDouble(ConfigurationService.QRCodeMargin, System.Globalization.CultureInfo.InvariantCulture);
            }
            qr_code.SetAttribute("YPOSITION", y_position.ToString(System.Globalization.CultureInfo.InvariantCulture));
            XmlNode layout_element = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT");
            if (layout_element != null) { layout_element.AppendChild(qr_code); }
            return wasatch_layout;
        }

        /// <summary>
        /// Only DTF batches, compared without case, are re-laid in batch order; orders and jobs
        /// keep Wasatch's nesting.
        /// </summary>
        private bool ShouldReorderLayoutInBatchOrder()
        {
            return CurrentWorkType == "batch"
                && CurrentBatch != null
                && String.Equals(CurrentBatch.decoration_type, "dtf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-lays a DTF layout so images follow the batch's gang-sheet order. Each PRT is matched
        /// to a sheet through Wasatch's index-to-file map; sheets are numbered by first appearance
        /// in GangQueue and unmatched PRTs after them. Images are packed left to right into rows
        /// across the roll, then the children and layout height are replaced. Any missing piece
        /// leaves Wasatch's layout as it was.
        /// </summary>
        private XmlDocument ReorderLayoutRowMajor(XmlDocument wasatch_layout, string print_unit)
        {
            var layoutNode = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT");
            if (layoutNode == null) { log.DebugFormat("ReorderLayoutRowMajor: no /WASATCH/LAYOUT in response; skipping reorder."); return wasatch_layout; }

            var prtNodes = layoutNode.SelectNodes("PRT");
            if (prtNodes == null || prtNodes.Count == 0) { log.DebugFormat("ReorderLayoutRowMajor: no <PRT> children to reorder."); return wasatch_layout; }

            // snapshot so we can remove then re-append in sorted order
            var domOrder = new List<XmlElement>();
            foreach (XmlNode n in prtNodes) { if (n is XmlElement e) { domOrder.Add(e); } }

            // map of wasatch index => filename
            var indexToFilename = FetchWasatchIndexToFilenameMap(print_unit);
            if (indexToFilename == null || indexToFilename.Count == 0)
            {
                log.DebugFormat("ReorderLayoutRowMajor: could not build wasatch index->filename map; leaving layout in Wasatch order.");
                return wasatch_layout;
            }

            // Case-insensitive, so file names match however Wasatch cases them; a repeated file
            // name keeps its first position.
            Dictionary<string, int> filenameToSequence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int seq = 0;
            if (GangQueue != null)
            {
                foreach (var gs in GangQueue)
                {
                    if (String.IsNullOrEmpty(gs.filename)) { continue; }
                    if (filenameToSequence.ContainsKey(gs.filename)) { continue; }
                    filenameToSequence[gs.filename] = seq++;
                }
            }
            int unmatchedBase = seq;

            var prtData = new List<Tuple<XmlElement, int, double, double>>();
            foreach (var prt in domOrder)
            {
                string innerRaw = prt.InnerText == null ? "" : prt.InnerText.Trim();
                string wasatchId = innerRaw;
                // wasatch prepends a char to match the queued numbering like w1245296 which matches index 1245296
                if (wasatchId.Length > 0 && (wasatchId[0] == 'w' || wasatchId[0] == 'W'))
                {
                    wasatchId = wasatchId.Substring(1);
                }

                int seqNum;
                string filename;
                int gs_seq;
                if (indexToFilename.TryGetValue(wasatchId, out filename)
                    && filenameToSequence.TryGetValue(filename, out gs_seq))
                {
                    seqNum = gs_seq;
                }
                else
                {
                    // shouldn't happen but don't blow completely
                    seqNum = unmatchedBase++;
                    log.DebugFormat("ReorderLayoutRowMajor: PRT '{0}' (raw '{1}') unmatched to GangQueue; appending at end.", wasatchId, innerRaw);
                }

                double w = ParseInvariantDouble(prt.GetAttribute("WIDTH"), 0);
                double h = ParseInvariantDouble(prt.GetAttribute("HEIGHT"), 0);
                prtData.Add(Tuple.Create(prt, seqNum, w, h));
            }

            // OrderBy is stable, so unmatched PRTs stay in their Wasatch order at the end.
            var sorted = prtData.OrderBy(t => t.Item2).ToList();

            // Necessary for DTF since we print based on the batch order. Wasatch prints layout top to bottom and follow that order. So our 'rows' aren't guaranteed to be ordered by its positional layout. So we need to reorder those based on the order of the gang sheets and update the YPOSITION accordingly.
            double rollWidth = ParseInvariantDouble(ConfigurationService.RollWidth, 22.5);
            double margin = ParseInvariantDouble(ConfigurationService.ImageMargin, 0.25);

            // Packing with roll 22.5 and margin 0.25: widths 10, 10, 5 with heights 8, 6, 4 go to
            // (0,0) and (10.25,0); then 20.5 + 5 > 22.5, so the third starts a row at (0, 8.25)
            // and the height becomes 8.25 + 4 = 12.25.
            double x = 0, y = 0;
            double rowMaxHeight = 0;
            double totalHeight = 0;

            foreach (var t in sorted)
            {
                var prt = t.Item1;
                double w = t.Item3;
                double h = t.Item4;

                // If the next image would overflow the row, start a new one.
                if (x > 0 && (x + w) > rollWidth + 0.0001)
                {
                    // x > 0 keeps the first image of a row there even when it is wider than the
                    // roll; the 0.0001 tolerance keeps rounding error from pushing an exact fit to
                    // a new row. The margin after the row's last image is not counted against the
                    // width.
                    y += rowMaxHeight + margin;
                    x = 0;
                    rowMaxHeight = 0;
                }

                // An image wider than the roll is impossible to place; log it then just lay it on its own row as-is.
                if (w > rollWidth + 0.0001)
                {
                    log.DebugFormat("ReorderLayoutRowMajor: PRT width {0} exceeds rollWidth {1}; placing at X=0 on its own row.", w, rollWidth);
                }

                // XPOSITION and YPOSITION
                prt.SetAttribute("XPOSITION", x.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));
                prt.SetAttribute("YPOSITION", y.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));

                x = x + w + margin;
                if (h > rowMaxHeight) { rowMaxHeight = h; }

                // Track the furthest y + h so the layout height accounts for the last row and we don't cut off other images
                double rowBottom = y + h;
                if (rowBottom > totalHeight) { totalHeight = rowBottom; }
            }

            // Removing and re-appending makes the XML order match the new positions; the same
            // elements move, so their new attributes go with them.
            foreach (var prt in domOrder) { layoutNode.RemoveChild(prt); }
            foreach (var t in sorted) { layoutNode.AppendChild(t.Item1); }

            // LAYOUT ="height" attribute is the layout's overall height. Need to update it so the PDF gets clipped correctly
            if (layoutNode is XmlElement layoutEl && layoutEl.HasAttribute("height"))
            {
                layoutEl.SetAttribute("height", totalHeight.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            }

            log.DebugFormat("ReorderLayoutRowMajor: reordered {0} PRTs row-major; new layout height: {1}", sorted.Count, totalHeight);
            return wasatch_layout;
        }

        // Pull xmlQueueStatus.dyn and build { index => filename }
        private Dictionary<string, string> FetchWasatchIndexToFilenameMap(string print_unit)
        {
            // Uses the same status request; layout items are skipped, the source path is cut to
            // its file name to match GangSheet.filename, and a repeated index keeps the last file.
            // Null on a bad answer or an unparseable body, which makes the reorder give up.
            var client = new RestSharp.RestClient(string.Format("{0}xmlQueueStatus.dyn?PRINTUNIT={1}", ConfigurationService.RipServerUri, print_unit));
            var request = new RestRequest(Method.GET);
            IRestResponse response = client.Execute(request);

            if (response == null || response.Content == null || ReturnNumericStatusCode(response.StatusCode) != 200)
            {
                log.DebugFormat("FetchWasatchIndexToFilenameMap: xmlQueueStatus.dyn returned non-200 or empty body.");
                return null;
            }

            var map = new Dictionary<string, string>();
            try
            {
                XDocument xdocument = XDocument.Parse(response.Content);
                var items = xdocument.Descendants("ITEM");
                foreach (var item in items)
                {
                    string islayout = (string)item.Attribute("layout");
                    if (islayout == "true") { continue; }

                    string indexAttr = (string)item.Attribute("index");
                    string sourcefile = (string)item.Attribute("sourcefile");
                    if (String.IsNullOrEmpty(indexAttr) || String.IsNullOrEmpty(sourcefile)) { continue; }

                    map[indexAttr] = Path.GetFileName(sourcefile);
                }
            }
            catch (Exception ex)
            {
                log.DebugFormat("FetchWasatchIndexToFilenameMap: failed to parse xmlQueueStatus.dyn: {0}", ex);
                return null;
            }

            return map;
        }

        /// <summary>
        /// Parses with the invariant culture, so '22.5' reads the same under any system locale;
        /// null or bad text returns the fallback.
        /// </summary>
        private static double ParseInvariantDouble(string s, double fallback)
        {
            double value;
            if (Double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return fallback;
        }

        // A cheap, unauthenticated GET of the same endpoint the queue checks use. Returns false, and says
        // why, when it fails, so every submission does not have to learn about a dead Wasatch on its own.
        private bool WasatchIsUp()
        {
            // Healthy means a 200 answer within 10 seconds whose body parses as XML; a missing
            // body fails the parse. Used before every manual and scheduled load, and at login only
            // to warn.
            string problem = null;
            try
            {
                var client = new RestSharp.RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + CurrentPrintUnit()) { Timeout = 10000 };
                var response = client.Execute(new RestRequest(Method.GET));
                if (ReturnNumericStatusCode(response.StatusCode) != 200)
                {
                    problem = response.ErrorMessage ?? String.Format("HTTP {0}", (int)response.StatusCode);
                }
                else
                {
                    XDocument.Parse(response.Content ?? "");
                }
            }
            catch (Exception ex)
            {
                problem = ex.Message;
            }

            if (problem == null) { return true; }

            log.DebugFormat("Wasatch health check failed: {0}", problem);
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Wasatch is not responding at " + ConfigurationService.RipServerUri + " (" + problem + "). Check the Wasatch RIP is running, then load again."); });
            return false;
        }

        /// <summary>
        /// Posts the XML to Wasatch; when the POST is not answered with 200 it is retried as a query string.
        /// </summary>
        private bool SubmitWasatchXml(XmlDocument wasatch_data, String print_unit)
        {
            this.Dispatcher.Invoke(() => { DisplayStatusMessage("Sending job data to Wasatch to generate RIP files. Please be patient as it takes a while to process."); });

            // The whole document, declaration included, as one string for the body or the
            // query-string retry.
            string xml = wasatch_data.InnerXml;
            log.DebugFormat("Submitting layout to Wasatch by POST, {0} characters of XML.", xml.Length);

            var client = new RestSharp.RestClient(ConfigurationService.RipServerUri);

            // The XML goes in the body. RestRequest.AddXmlBody declares RequestFormat XML, so RestSharp
            // writes <string>...</string> around it and the Wasatch reads that as an empty layout.
            var request = new RestRequest("xmlSubmission.dyn", Method.POST);
            request.AddParameter("text/xml", xml, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", response.Content);

            // Only 200 counts as accepted; any other code falls through to the query-string retry.
            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                this.Dispatcher.Invoke(() => { DisplayStatusMessage("Wasatch data sent successfully. Print files should start transfer for any print ready art."); });
                return true;
            }

            log.DebugFormat("POST to Wasatch returned {0}, retrying as a query string.", response.StatusCode);
            return SubmitWasatchXmlByQueryString(xml);
        }

        /// <summary>
        /// Fallback: the raw XML is appended after '?' and sent as a GET. Only a 200 answer counts;
        /// any other answer, or a URL System.Uri rejects, shows the transfer error and returns
        /// false.
        /// </summary>
        private bool SubmitWasatchXmlByQueryString(String xml)
        {
            String wasatch_api_endpoint = ConfigurationService.RipServerUri + "xmlSubmission.dyn?";
            wasatch_api_endpoint += xml;

            log.DebugFormat("Generated Query String for Wasatch: {0}", wasatch_api_endpoint);

            // System.Uri throws a UriFormatException when the query string is too long
            try
            {
                var client = new RestSharp.RestClient(wasatch_api_endpoint);
                var request = new RestRequest(Method.GET);

                IRestResponse response = client.Execute(request);
                log.DebugFormat("Response from Wasatch XML: {0}", response.Content);
                if (ReturnNumericStatusCode(response.StatusCode) == 200)
                {
                    this.Dispatcher.Invoke(() => { DisplayStatusMessage("Wasatch data sent successfully. Print files should start transfer for any print ready art."); });
                    return true;
                }
            }
            catch (UriFormatException ex)
            {
                log.DebugFormat("Wasatch query string rejected by System.Uri: {0}", ex.Message);
            }

            this.Dispatcher.Invoke(() => { DisplayStatusMessage("There was an error in Wasatch data transfer."); });
            return false;
        }

        /// <summary>
        /// Logs every message, blank ones included, but shows only non-blank text. Sets a control,
        /// so pool-thread callers go through Dispatcher.Invoke.
        /// </summary>
        private void DisplayStatusMessage(String status_message)
        {
            log.DebugFormat(status_message);
            if (!String.IsNullOrWhiteSpace(status_message))
            {
                this.StatusMessageText.Text = status_message;
            }
        }

        private void DisplayOperatorName(String operator_name)
        {
            if (!String.IsNullOrWhiteSpace(operator_name))
            {
                this.OperatorNameTextBlock.Text = operator_name;
            }
        }

        private void DisplayMachineName(String machine_name)
        {
            if (!String.IsNullOrWhiteSpace(machine_name))
            {
                this.MachineNameTextBlock.Text = machine_name;
            }
        }

        /// <summary>
        /// Status as a number; RestSharp reports 0 when no answer arrived, which never equals 200.
        /// </summary>
        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }

        /// <summary>
        /// Turbine request relative to ApiEndpoint, authorised with the machine token; GET unless a
        /// method is given.
        /// </summary>
        private RestRequest GenerateApiRequest(String api_name, Method api_method = Method.GET)
        {
            var request = new RestRequest(api_name, api_method);
            request.AddHeader("Authorization", String.Format("Token token={0}", ApiKey));
            return request;
        }

        #endregion
    }
}
