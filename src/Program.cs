using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Diagnostics;

namespace SWSPDWN
{
    static class Program
    {
        static object lockObject = new object();
        static StreamWriter responseFile = null;

        static frmProgress frmProgress = null;

        static List<FileDownload> fileDownloads = null;

        static Dictionary<FileDownload, Thread> downloadThreads = null;

        // the progress form is completely separate to ensure it 
        static Thread progressFormThread = null;
        // set by the form thread once the progress form is shown and ready for Invoke
        static volatile bool progressFormShown = false;

        /// <summary>
        /// Volatile because the UI thread sets it while the download threads and the main thread
        /// read it.
        /// </summary>
        static volatile bool aborted = false;
        static bool success = false;

        // used to determine if the application is running
        static Mutex running = null;
        static ProxyDetails proxy = null;

        // static constructor 
        static Program()
        {

            // Applies to every web request this process makes, and only TLS 1.2 is enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            try
            {
                // This runs first, so a second instance exits before it touches the log or the
                // current directory.
                CheckSingleInstance();
                // Relative paths resolve against the program folder from here on, whatever
                // directory it was started from.
                Environment.CurrentDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;

                // create our own private trace shared by all aspects of the program

                // get the log file, since it is shared, create the file if needed (Directory.Create will return without errors if the directory does already exist)
                FileInfo log = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"EvviRio" , "SWSPDWN.log"));
                if ( !log.Directory.Exists )
                {
                    log.Directory.Create();
                }

                // add it to the current trace listener
                TextWriterTraceListener writerTraceListener = new TextWriterTraceListener(log.FullName);
                Trace.AutoFlush = true;
                Trace.Listeners.Add(writerTraceListener);

                Trace.TraceInformation(@"**********************");
                Trace.TraceInformation(@"*  SWSPDWN invoked   *");
                Trace.TraceInformation(@"**********************");
            }
            catch (Exception ex)
            {
                // Logging failures are reported but never stop the downloads.
                MessageBox.Show("Failed to create log file, running with on logging" + "\r\n\r\n" + ex.Message, "Log file error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        ///         The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main(string[] args)
        {
            try
            {
                // The order matters: the downloads must exist before the form builds a strip for
                // each one, and the form must be visible before any thread reports progress.
                ExtractDownloads(args);
                CreateProgressForm();
                CreateDownloadThreads();
                RunDownloads();
            }
            catch (Exception ex)
            {
                ProcessUnexpectedError(ex);
             }
            
            // This cleanup runs on both success and failure, and the response file is closed only
            // after any error has been written to it.
            CloseProgressForm();
            CloseResponseFile();

            if (running != null)
            {
                running.Dispose();
                running = null;
            }
        }


        /// <summary>
        /// CheckSingleInstance
        /// </summary>
        static void CheckSingleInstance()
        {
            // only allow one instance of this program to be run at any one time
            bool createNew;
            // Because the name is fixed, it is shared by every instance on the machine session,
            // and this process holds it until Main disposes it.
            running = new Mutex(true, "A10AC6EF-2B83-4EB2-8860-DDF257B60C86", out createNew);

            if (!createNew)
            {
                running.Dispose();
                // An instance that finds another one running quits with exit code -1 and writes no
                // response file.
                Environment.Exit(-1);
            }
        }

        static void CloseResponseFile()
        {
            if (responseFile != null)
            {
                responseFile.Dispose();
                responseFile = null;
            }
        }

        /// <summary>
        /// Obviously all unexpected errors will eventually be caught here, and handled thusly, log it and inform the user
        /// </summary>
        /// <param name="ex"></param>
        static void ProcessUnexpectedError(Exception ex)
        {
            string err = null;
            Trace.TraceError(ex.GetType().Name + ": " + ex.Message);

            if (ex is AbortedException)
            {
                err = ex.Message;
                MessageBox.Show(err, "Download aborted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                err = string.Format("Unexpected error(s) occurred: -\r\n{0}", ex.Message);
                MessageBox.Show(err, "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            if (responseFile != null)
            {
                responseFile.WriteLine(err);
            }
        }

        /// <summary>
        /// Get the input file, and create download instances out of all valid lines
        /// </summary>
        /// <param name="args"></param>
        static void ExtractDownloads(string[] args)
        {
            Trace.TraceInformation("Validating Command Line");

            if (args.Length == 0)
            {
                MessageBox.Show("This utility may only be launched via EvviRio Software", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Started without arguments, the program exits at once and creates no response
                // file.
                Environment.Exit(-1);
            }

            if (args.Length > 1)
            {
                throw new ArgumentException(string.Format("Number of command line arguments expected {0}, number supplied {1} - '{2}'\r\nUsage \"<input file>\"", 1, args.Length, string.Join(" ", args)));
            }

            if (!File.Exists(args[0]))
            {
                throw new FileNotFoundException("Input file not found", args[0]);
            }

            // extract and validate the command line
            FileInfo inputFile = new FileInfo(args[0]);

            // now see if there is a proxy server set up.  
            FileInfo fiproxy = new FileInfo(Path.Combine(inputFile.DirectoryName, "smtproxy.smt"));

            // The proxy file is optional and has to be in the same folder as the input file.
            if ( fiproxy.Exists )
            {
                proxy = ProxyDetails.ProxyDetailsFromFile(fiproxy);
            }

            // The response file is created before the input is parsed, so parse errors can still
            // be written into it.
            CreateResponseFile(inputFile);
            ProcessInputFile(inputFile);
        }

        /// <summary>
        /// Scan the input lines of the input file, and based upon the first word, perform the refered function
        /// </summary>
        /// <param name="inputFile"></param>
        static void ProcessInputFile(FileInfo inputFile)
        {
            CreateDownloadInstances(ReadInputFile(inputFile));                        
        }

        /// <summary>
        /// Scan the input file, and exact details for file download
        /// </summary>
        /// <param name="fileName"></param>
        static void CreateDownloadInstances(List<string> inputItemList)
        {
            Trace.TraceInformation("Creating Download Instances'");

            fileDownloads = new List<FileDownload>();

            // Each line needs two quoted values, first the source and then the destination. The
            // matching is greedy, so extra quotes on a line shift the split.
            string pattern = @"""(?<source>.+)""\s*""(?<destination>.+)""";

            foreach (string item in inputItemList)
            {
                Trace.TraceInformation("Extracting Source and Destination from {0}", item);

                Match m = Regex.Match(item, pattern, RegexOptions.Singleline | RegexOptions.ExplicitCapture);

                // A failed match still reports three groups, so this check never catches a line
                // that does not match. Such a line fails on the URI check instead.
                if (m.Groups.Count != 3)
                {
                    throw new FormatException(string.Format("Source and Destination could not be extracted from '{0}'.\r\nUsing regular expression pattern:- {1}\r\nreturned {2} groups when expected is is 3.", item, pattern, m.Groups.Count));
                }

                string s = m.Groups["source"].Value.Trim();

                if (!Uri.IsWellFormedUriString(s, UriKind.Absolute))
                {
                    throw new UriFormatException(string.Format("Destination URL from '{0}'\r\n is missing or not valid.\r\nValue is '{1}'", item, s));
                }

                FileInfo d = new FileInfo(m.Groups["destination"].Value.Trim());

                if ( !Directory.Exists(d.DirectoryName))
                {
                    throw new DirectoryNotFoundException(string.Format("Destination directory '{0}' does not exist", d.DirectoryName));
                }
                Trace.TraceInformation("Download Instances created for Source ='{0}'\tDestination = '{1}'", s, d);

                // The ID is the line's position among the download lines, so two identical lines
                // still get a strip each.
                fileDownloads.Add(new FileDownload(new Uri(s), d, fileDownloads.Count, proxy == null ? null : proxy.Proxy));
            }
        }

        /// <summary>
        /// If the input file does not exist, create a blank file
        /// </summary>
        /// <param name="inputFile">input file for the download data</param>
        static List<string> ReadInputFile(FileInfo inputFile)
        {
            Trace.TraceInformation("Reading input file '{0}'", inputFile.FullName);

            List<string> results = new List<string>();

            using (StreamReader rdr = new StreamReader(inputFile.FullName))
            {
                while (!rdr.EndOfStream)
                {
                    string item = rdr.ReadLine();

                    // Blank lines are skipped and do not count when IDs are given out.
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        Trace.TraceInformation("Read Download line {0}'", item);
                        results.Add(item);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Create the response file valid only if all files are downloaded correctly
        /// </summary>
        /// <param name="inputFile"></param>
        static void CreateResponseFile(FileInfo inputFile)
        {
            Trace.TraceInformation("Creating Response File");

            // For example, input "C:\x\job.txt" gives the response file "C:\x\smtdownResult.txt".
            FileInfo responseFileName = new FileInfo(Path.Combine(inputFile.DirectoryName, @"smtdownResult") + inputFile.Extension);

            responseFile = responseFileName.CreateText();
            responseFile.AutoFlush = true;
        }

        /// <summary>
        /// Close the form if it is open
        /// </summary>
        static void CloseProgressForm()
        {
            try
            {
                // After an abort the form is already closing on its own thread, so it is left
                // alone here.
                if (frmProgress != null && !aborted)
                {
                    frmProgress.Invoke((MethodInvoker)delegate 
                    {
                        frmProgress.Close();
                        frmProgress.Dispose();
                    });

                    frmProgress = null;
                }
            }
            catch
            {
                // Intentionaly ignore as the form may have been closed already
            }
        }

        /// <summary>
        /// Create the Thread enteries
        /// </summary>
        static void RunDownloads()
        {
            Trace.TraceInformation("running Downloads");

            foreach (KeyValuePair<FileDownload, Thread> pair in downloadThreads)
            {
                pair.Value.Name = string.Format("{0} - {1}", pair.Key.Destination.Name, pair.Value.ManagedThreadId);
                Trace.TraceInformation("Starting thread {0}", pair.Value.Name);
                // Every download starts at once, with no limit on how many run in parallel.
                pair.Value.Start(pair.Key);
            }

            // now wait for all the threads to complete
            Trace.TraceInformation("Waiting for Downloads to complete....");

            foreach (KeyValuePair<FileDownload, Thread> pair in downloadThreads)
            {
                // Join returns once each thread ends, whether it finished normally or was aborted.
                pair.Value.Join();
            }

            Trace.TraceInformation("Downloads Completed");

            CheckOutcome();
        }

        /// <summary>
        /// check if aborted, if not verify all files are downloaded OK.
        /// </summary>
        static void CheckOutcome()
        {
            Trace.TraceInformation("Checking outcome of Downloads");

            // An abort takes precedence, so no per-file results are written to the response file
            // in that case.
            if ( aborted )
            {
                throw new AbortedException("Download aborted at the users' request.");
            }

            StringBuilder errors = new StringBuilder();

            foreach(FileDownload fd in fileDownloads)
            {
                string dataToLog = string.Empty;

                if ( fd.Error != null)
                {
                    success = false;
                    dataToLog = string.Format("Download '{0}' *FAILED*, Reason: {1}", fd.Source.Segments.Last(), fd.Error.Message);
                    errors.AppendLine(dataToLog);
                    Trace.TraceError(dataToLog);
                }
                else
                {
                    dataToLog = string.Format("Download '{0}' Downloaded Successfully to {1}", fd.Source.Segments.Last(), fd.Destination.FullName);
                    Trace.TraceInformation(dataToLog);
                }
                responseFile.WriteLine(dataToLog);
            }

            if (errors.Length > 0)
            {
                // One exception lists every failed file, and ProcessUnexpectedError writes it to
                // the response file as well.
                throw new Exception(errors.ToString());
            }
        }

        /// <summary>
        /// Actual thread entry point
        /// </summary>
        /// <param name="obj"></param>
        static void ThreadProc(Object obj)
        {
            FileDownload fd = obj as FileDownload;
            try
            {
                fd.Completed += OnDownloadCompleted;
                fd.Progress += OnProgressChanged;
                fd.Download();
            }
            catch(ThreadAbortException tae)
            {
                // The abort is recorded as this download's error, so the download counts as
                // failed.
                fd.Error = tae;
            }
        }

        /// <summary>
        /// Create download Threads, but allow to stay in suspended mode awaiting activation.
        /// </summary>
        static void CreateDownloadThreads()
        {
            downloadThreads = new Dictionary<FileDownload, Thread>();

            foreach(FileDownload fd in fileDownloads)
            {
                downloadThreads.Add(fd, new Thread(new ParameterizedThreadStart(ThreadProc)));
            }
        }

        /// <summary>
        /// Create an instance of the progress form
        /// </summary>
        static void CreateProgressForm()
        {
            // The form runs its own message loop on this thread, so the main thread can stay
            // blocked in Join.
            progressFormThread = new System.Threading.Thread(new ThreadStart(delegate() 
            {
                // make it a background thread to ensure the main thread never waits for this form to terminate
                // and actually, it doesn't really matter anyway.
                progressFormThread.IsBackground = true;
                frmProgress = new frmProgress();
                frmProgress.Shown += delegate { progressFormShown = true; };
                StatusStrip strip = null;

                foreach (FileDownload fd in fileDownloads)
                {
                    strip = frmProgress.CreateStrip(fd.ID, fd.Source.Segments.Last(), fd.Destination.FullName);
                }

                // The window height is the command panel plus one strip per download, using the
                // height of the last strip created. With no downloads, strip stays null and only
                // the command panel is shown.
                frmProgress.ClientSize = new System.Drawing.Size(frmProgress.ClientSize.Width, frmProgress.panCommands.Height + (strip == null ? 0 : strip.Height) * fileDownloads.Count);
                frmProgress.MinimumSize = new System.Drawing.Size(0, frmProgress.Height);
                frmProgress.MaximumSize = new System.Drawing.Size(Screen.PrimaryScreen.WorkingArea.Width, frmProgress.Height);

                frmProgress.ShowDialog();
            }));

            progressFormThread.Start();

            // Wait for the progress form to be shown to avoid updating the form before it is available.
            while (!progressFormShown)
            {
                System.Threading.Thread.Sleep(0);
            }

            // The handler is attached from the main thread after the form is shown, and it runs
            // on the form thread.
            frmProgress.FormClosing += OnProgressFormClosing;
        }

        /// <summary>
        /// Determine if we should abort
        /// </summary>
        static void OnProgressFormClosing(object sender, FormClosingEventArgs e)
        {

            // The prompt is skipped when an abort is already in progress or when every download
            // has finished.
            if (aborted || fileDownloads.Count(b => b.Finished) == fileDownloads.Count)
            {
                // we are just going to quit
                return;
            }

            // confirm cancel download
            if ( MessageBox.Show("stop?",
                                    System.Reflection.Assembly.GetEntryAssembly().GetName().Name,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                aborted = true;
                // The short pause gives handlers already running a chance to see the flag before
                // the threads are aborted.
                Thread.Sleep(200);

                foreach( KeyValuePair<FileDownload, Thread> pair in downloadThreads)
                {
                    // Aborting a thread raises ThreadAbortException in ThreadProc, which records
                    // it as that download's error.
                    pair.Value.Abort();
                }                   
            }
            else
            {
                // Cancelling keeps the form open and lets the downloads go on.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Event handler for progress changes
        /// </summary>
        static void OnProgressChanged(object sender, FileDownload.ProgressArgs e)
        {
            // The lock makes progress and completion updates from the many download threads run
            // one at a time.
            lock (lockObject)
            {
                if (aborted)
                {
                    return;
                }
                else
                {
                    // Zero bytes would format as an empty string, but progress is only reported
                    // after bytes have grown.
                    UpdateProgressScreen(e.ID, e.ProgressPercentage, e.BytesReceived.ToString("###,###"));
                }
            }
        }

        /// <summary>
        /// Find the correct progressbar and update it
        /// </summary>
        static void UpdateProgressScreen(int id, int progressPercentage, string bytesReceivedFormatted)
        {
            if (aborted)
            {
                return;
            }

            try
            {
                // Invoke blocks this download thread until the form thread has applied the update.
                frmProgress.Invoke((MethodInvoker)delegate 
                {
                    // The control names have to match the ones frmProgress.CreateStrip gives for
                    // the same ID.
                    StatusStrip strip = frmProgress.Controls["STRIP" + id.ToString()] as StatusStrip;
                    (strip.Items["PB" + id.ToString()] as ToolStripProgressBar).Value = progressPercentage;
                    (strip.Items["BYTES_LAB" + id.ToString()] as ToolStripLabel).Text = bytesReceivedFormatted;
                    frmProgress.Refresh();
                    Application.DoEvents();
                });
            }
            catch
            {
                // Intentionaly ignored catch anything here that could happen i.e form becomes not ready...
            }
        }

        /// <summary>
        /// Called when an individual file has been completed
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        static void OnDownloadCompleted(object s, FileDownload.CompletedArgs e)
        {
            lock (lockObject)
            {
                if (aborted)
                {
                    return;
                }

                if (e.Error != null)
                {
                    // The bar is set to full for a failed download too, and only the label marks
                    // it as failed.
                    UpdateProgressScreen(e.ID, 100, "*ERROR*");
                }
                else
                {
                    UpdateProgressScreen(e.ID, 100, "Finished");
                }
            }
        }
    }
}
