using System;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace SWSPDWN
{
    /// <summary>
    /// One download from one source to one destination, run on its own thread and reporting through
    /// the Completed and Progress events.
    /// </summary>
    class FileDownload
    {
        /// <summary>
        /// Parameter block sent after a file has completed downloading
        /// </summary>
        public class CompletedArgs : EventArgs
        {
            public readonly Exception Error;
            public readonly bool Canceled;
            public readonly int ID;

            protected internal CompletedArgs(int id, Exception error, bool canceled)
            {
                ID = id;
                Canceled = canceled;
                Error = error;
            }
        }

        /// <summary>
        /// Parameter block sent when file progress event occurs
        /// </summary>
        public class ProgressArgs : EventArgs
        {
            public readonly long BytesReceived;
            public readonly int ProgressPercentage;
            public readonly int ID;

            protected internal ProgressArgs(int id, long bytesReceived, int progressPercentage)
            {
                ID = id;
                BytesReceived = bytesReceived;
                ProgressPercentage = progressPercentage;
            }
        }

        public readonly int ID;

        /// <summary>
        /// Source of download
        /// </summary>
        public readonly Uri Source;

        /// <summary>
        /// Destination of download
        /// </summary>
        public readonly FileInfo Destination;

        /// <summary>
        /// Any error during download
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Number of bytes downloaded so far
        /// </summary>
        public long BytesReceived { get; protected set; }

        /// <summary>
        /// Total number of bytes to be downloaded
        /// </summary>
        public long TotalBytesToReceive { get; protected set; }

        /// <summary>
        /// Progress thus far
        /// </summary>
        public int ProgressPercentage { get; protected set; }

        protected WebProxy Proxy { get; set; }

        /// <summary>
        /// Event to signal the completion of the download
        /// </summary>
        public event EventHandler<CompletedArgs> Completed;

        /// <summary>
        /// Event to signal the progress of the download
        /// </summary>
        public event EventHandler<ProgressArgs> Progress;

        /// <summary>
        /// Flag to show, download has finished
        /// </summary>
        public bool Finished { get; protected set; }


        /// <summary>
        /// Locking mechanism for locking this instance when a progress event is being executed
        /// </summary>
        protected object locker = new object();

        /// <summary>
        /// Create a new file download
        /// </summary>
        /// <param name="source">A URI to the file to be downloaded</param>
        /// <param name="destination">Local, fully qualified path, name to where the file is to be saved</param>
        /// <param name="proxy">Proxy server details (or null if no server to be used)</param>
        public FileDownload(Uri source, FileInfo destination, int Id, WebProxy proxy)
        {
            ID = Id;
            Source = source;
            Destination = destination;
            Proxy = proxy;
        }

        /// <summary>
        /// Attempt to download the file
        /// </summary>
        /// <returns>True is successful False for any other reason</returns>
        public bool Download()
        {
            // A plain WebClient is used, so the five second timeout of WebClientWithTimeout does
            // not apply here.
            using (WebClient wc = new WebClient())
            {
                if (Proxy != null)
                {
                    wc.Proxy = Proxy;
                }

                wc.DownloadFileCompleted += OnDownloadFileCompleted;
                wc.DownloadProgressChanged += OnDownloadProgressChanged;
                // The cache is bypassed so every run fetches a fresh copy from the source.
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);

                // Progress state is reset so that a repeated call does not skip progress events
                // below the previous byte count.
                Error = null;

                BytesReceived = 0;
                TotalBytesToReceive = 0;
                ProgressPercentage = 0;

                try
                {
                    // The async download starts inside the lock, and Monitor.Wait releases it, so
                    // the completion handler cannot pulse before this thread is waiting.
                    lock (locker)
                    {
                        wc.DownloadFileAsync(Source, Destination.FullName);
                        Monitor.Wait(locker);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Just take the exit and let it happen    
                }
                catch (Exception ex)
                {
                    Error = ex;
                }

                // Error is set by the completion handler before the pulse, so a failed transfer
                // returns false here.
                return Error == null;
            }
        }

        /// <summary>
        /// Mechanism to pass progress back to the calling forms
        /// </summary>
        protected void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // we were getting progress backwards, so to be sure it is the same, only progress has changed
            lock(this)
            {
                // Events with fewer bytes than the last one are dropped, so the bar never moves
                // backwards.
                if (Progress != null && BytesReceived < e.BytesReceived)
                {
                    Progress.Invoke(this, new ProgressArgs(ID, e.BytesReceived, e.ProgressPercentage));
                }
                if (BytesReceived < e.BytesReceived)
                {
                    ProgressPercentage = e.ProgressPercentage;
                    BytesReceived = e.BytesReceived;
                    TotalBytesToReceive = e.TotalBytesToReceive;
                }
            }
         }

        /// <summary>
        /// Post the completion event, and tell the progress form that download has completed
        /// </summary>
        protected void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Error is stored before the pulse so that Download sees it when it wakes.
            Error = e.Error;

            if (Completed != null)
            {
                Completed.Invoke(this, new CompletedArgs(ID, Error, e.Cancelled));
            }

            Finished = true;

            // Taking the lock waits until Download is inside Monitor.Wait, then wakes it.
            lock(locker)
            {
                Monitor.Pulse(locker);
            }

        }
     }
}
