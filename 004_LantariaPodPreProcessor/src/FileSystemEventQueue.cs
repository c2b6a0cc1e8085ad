/*
 * Holds file paths that wait for processing and hands out only those that can be opened for
 * exclusive write. That open fails while another process holds the file. Producers call Enqueue
 * from any thread. The consumer blocks in Dequeue on the same lock. It wakes through PulseAll when
 * a path arrives, or after a 100 ms poll while only files that are not ready are queued. Dequeue
 * returns null when its wait is interrupted, and the caller's loop stops on that.
 */
using System;
using System.Collections;
using System.Threading;
using log4net;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
    /// <summary>
    /// Used to sort out valid and/or incomplete files submitted to our processing queues.
    /// </summary>
    internal class FileSystemEventQueue
    {
        private ILog logger;
        /// <summary>
        /// Paths in arrival order; the list is also the monitor object that Enqueue and Dequeue
        /// lock and wait on.
        /// </summary>
        private ArrayList theQueue;

        public FileSystemEventQueue(ILog logger)
        {
            this.theQueue = new ArrayList();
            this.logger = logger;
        }

        public void Enqueue(String filePath)
        {
            lock (this.theQueue)
            {
                // Duplicate paths are ignored, so a file found by a directory scan and reported
                // again by a watcher is queued only once while it is still waiting.
                if (theQueue.Contains(filePath))
                {
                    this.logger.Debug("FileSystemEventQueue::Enqueue(), File: " + filePath + " is already in the Queue!");
                    return;
                }
                this.theQueue.Add(filePath);

                this.logger.Info("-------------------------- New job added --------------------------");
                this.logger.Debug("FileSystemEventQueue::Enqueue(), new file enqueued: " + filePath +
                    ", Queue size is now: " + this.theQueue.Count);

                // Wakes a Dequeue blocked in either of its waits so that it rescans at once.
                Monitor.PulseAll(this.theQueue);
            }
        }

        public String Dequeue()
        {
            lock (this.theQueue)
            {
                try
                {
                    do
                    {
                        if (this.theQueue.Count > 0)
                        {
                            this.logger.Debug("FileSystemEventQueue::Dequeue(), Jobs in the queue - Checking them out!");
                            // Scans from the head, so the oldest ready file wins: with [a, b]
                            // where a is still locked, b is returned and a stays first.
                            for (int i = 0; i < theQueue.Count; i++)
                            {
                                String s = (String) theQueue[i];
                                if (isProcessable(s))
                                {
                                    this.theQueue.RemoveAt(i);
                                    return s;
                                }
                            }

                            // There were files in the queue, but non which was processable.
                            // Wait for a while and then try again

                            int waitTime = 100;

                            this.logger.Debug("FileSystemEventQueue::Dequeue(), No processable job at the moment. Will wait "
                                + waitTime + " millis!");
                            // Wait releases the lock for up to 100 ms so Enqueue can add paths
                            // meanwhile; the loop then rechecks every queued path.
                            Monitor.Wait(this.theQueue, waitTime);

                        }
                        else
                        {
                            this.logger.Debug("FileSystemEventQueue::Dequeue(), No job at the moment.");
                            // Queue is empty, we have to wait for someone to call enqueue
                            System.Threading.Monitor.Wait(this.theQueue);
                            this.logger.Debug("FileSystemEventQueue::Dequeue(), Interrupted from wait!");

                        }
                    } while (this.theQueue.Count > 0);

                    //Queue is empty, and next event is Enqueue
                }
                catch (ThreadInterruptedException ie)
                {
                    // Thread.Interrupt on the consumer thread raises this inside Monitor.Wait; it
                    // is caught so that Dequeue returns null.
                    this.logger.Debug("FileSystemEventQueue::Dequeue(), ThreadInterruptedException: " + ie.Message);
                    // We got interrupted from waiting on new messages/jobs 
                }
            }

            // Reached after an interrupt or when the queue is empty as a pass ends.
            this.logger.Debug("FileSystemEventQueue::Dequeue(), returning null!");
            return null; //shuts down
        }

        private bool isProcessable(String filePath)
        {

            long start = DateTime.Now.Ticks;
            // A path whose file has been deleted stays in the queue and is checked again on every
            // pass.
            if (!File.Exists(filePath))
            {
                this.logger.Warn("FileSystemEventQueue::isProcessable, File does not exist: " + filePath);
                return false;
            }

            FileStream stream = null;
            try
            {
                // Opening for write with FileShare.None fails with IOException while any other
                // handle to the file is open, and with UnauthorizedAccessException on a read-only
                // file; both keep the path queued.
                stream = File.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.None);
            }
            catch (Exception e)
            {
                this.logger.Warn("FileSystemEventQueue::isProcessable, " + e.GetType() + ": " + e.Message);
                return false;
            }
            finally
            {
                // The stream is closed at once; opening with FileMode.Open only tests access and
                // leaves the file's contents unchanged.
                if (stream != null)
                    stream.Close();
            }

            return true; // We were able to open the file exclusively
        }

        private long MillisToTicks(int millis)
        {
            return millis * TimeSpan.TicksPerMillisecond;
        }
    }
}
