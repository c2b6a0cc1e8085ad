/*
 * Feeds job files dropped into a watched folder to a consumer. Startup checks the folder and
 * starts a worker thread that drains a FileSystemEventQueue. It then queues the files already
 * present and starts a FileSystemWatcher whose Created events queue new files. The worker opens
 * each ready file, passes a reader over it to the consumer, and deletes the file afterwards; a
 * failure puts the path back after a pause. Folder, filter, logger, name and consumer must be set
 * before Startup. Shutdown stops the watcher and interrupts the worker.
 */
using System;
using System.IO;
using System.Diagnostics;
using log4net;
using System.Threading;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Summary description for FsWatcherProcessingJobDataProvider.
    /// </summary>
    internal class FsWatcherProcessingJobDataProvider : IProcessingJobDataProvider {
        private ILog logger;
        private FileSystemWatcher watcher;
        private IProcessingJobDataConsumer consumer;
        private string strWatchedFolder;
        private string strCfgName;
        private string strProviderName;
        private FileSystemEventQueue eventQueue;
        private Thread worker;
        private string strWatchFilter;
        /// <summary>
        /// Pause before a failed file is queued again, so a file that keeps failing is retried
        /// about once a second instead of in a tight loop.
        /// </summary>
        private const int RETRY_WAIT_MILLIS = 1000;

        public FsWatcherProcessingJobDataProvider() {
        }

        public void SetConfigName(string name) {
            this.strCfgName = name;
        }

        public string WatchedFolder {
            get { return this.strWatchedFolder; }
            set { this.strWatchedFolder = value; }
        }

        public string Name {
            set { this.strProviderName = value; }
        }

        public ILog Logger {
            get {
                return this.logger;
            }
            set {
                this.logger = value;
            }
        }

        public string WatchFilter {
            get { return this.strWatchFilter; }
            set { this.strWatchFilter = value; }
        }

        public void SetProcessingJobDataConsumer(IProcessingJobDataConsumer aConsumer) {
            this.consumer = aConsumer;
        }

        public void Startup() {
            this.logger.Debug("FsWatcherProcessingJobDataProvider::Startup(), [" + this.strCfgName + "] starting...");

            // Fails with DirectoryNotFoundException before any thread or watcher is created.
            if (!Directory.Exists(this.strWatchedFolder)) {
                throw new DirectoryNotFoundException("Folder " + this.strWatchedFolder + " can not be found!");
            }

            this.eventQueue = new FileSystemEventQueue(this.Logger);
            this.worker = new Thread(this.Run);
            this.worker.Name = this.strProviderName + "_buf";


            // The worker starts before the scan, so files found at startup can be consumed while
            // the scan continues.
            this.worker.Start();

            // Get list of files at startup 

            DirectoryInfo dir = new DirectoryInfo(this.strWatchedFolder);
            // Files that arrived before Startup are matched with the same filter the watcher uses
            // and queued first.
            FileInfo[] fileInfo = dir.GetFiles(this.WatchFilter); // GetFiles gives the files in a seemingly first in - first out

            foreach (FileInfo f in fileInfo) {
                this.eventQueue.Enqueue(f.FullName);
            }

            // The watcher starts after the scan; a file reported by both is queued once because
            // Enqueue drops duplicates.
            this.StartWatching();

            this.logger.Debug("FsWatcherProcessingJobDataProvider::Startup(), [" + this.strCfgName + "] started!");
        }

        private void Run() {
            string strFileName;
            // Loops until Dequeue returns null, which happens once Shutdown interrupts this
            // thread.
            while ((strFileName = this.eventQueue.Dequeue()) != null) {
                try {
                    // File.Open with only a mode opens the file for read and write without
                    // sharing, so the file stays locked while the consumer reads it.
                    using (BinaryReader inStream = new BinaryReader(File.Open(strFileName, FileMode.Open))) {
                        consumer.OnProcessingJobDataAvailable(inStream, this.strCfgName, strFileName);
                    }

                    // An exception from the consumer or from this delete sends the path back to
                    // the queue, so the consumer can be offered the same file again.
                    File.Delete(strFileName);
                }
                catch (Exception e) {
                    logger.Warn("FsWatcherProcessingJobDataProvider::Run, " + e.GetType() + ": " + e.Message);
                    // the file is offered again after a while, not at once
                    try {
                        Thread.Sleep(RETRY_WAIT_MILLIS);
                    }
                    catch (ThreadInterruptedException) {
                        // An interrupt during the pause is taken as shutdown: the thread ends and
                        // the path is not queued again.
                        return;
                    }
                    eventQueue.Enqueue(strFileName);
                }
            }
        }

        private void OnFileCreation(object source, FileSystemEventArgs fsea) {
            // A thread's name can be set only once, hence the null check before the callback
            // thread is named.
            if (Thread.CurrentThread.Name == null) {
                // This is the first time we get called
                Thread.CurrentThread.Name = this.strProviderName;
            }

            this.eventQueue.Enqueue(fsea.FullPath);
        }

        private void OnError(object source, ErrorEventArgs eeh) {
            // Raised for any watcher error, for example when more changes arrive than the internal
            // buffer holds; nothing here rescans the folder for events lost that way.
            this.logger.Error("FsWatcherProcessingJobDataProvider::OnWatcherError, Internal buffer overflow! " + eeh.ToString());
        }


        public void Shutdown() {

            if (this.watcher != null) {
                this.watcher.EnableRaisingEvents = false;
                this.watcher.Dispose();
                this.watcher = null;
            }

            if (this.worker != null) {
                // Interrupt wakes the worker from Monitor.Wait or Thread.Sleep; if the worker is
                // busy in the consumer, the interrupt takes effect at its next blocking call.
                this.worker.Interrupt();
            }

            this.logger.Debug("FsWatcherProcessingJobDataProvider::Shutdown(), shutting down...");
        }

        private void StartWatching() {
            // A previous watcher stops raising events before it is replaced.
            if (this.watcher != null) {
                this.watcher.EnableRaisingEvents = false;
            }

            this.watcher = new FileSystemWatcher(this.strWatchedFolder);

            this.watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                NotifyFilters.LastWrite | NotifyFilters.LastAccess;

            this.watcher.Filter = this.WatchFilter;

            // 1048576 bytes, which is 1 MiB, so bursts of new files are less likely to overflow
            // the buffer and trigger OnError.
            this.watcher.InternalBufferSize = 1048576;
            this.watcher.Created += new FileSystemEventHandler(OnFileCreation);
            this.watcher.Error += new ErrorEventHandler(OnError);

            // Events flow only from here on, after both handlers are attached.
            this.watcher.EnableRaisingEvents = true;
        }
    }
}
