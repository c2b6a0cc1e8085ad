/*
 * Holds jobs waiting to run and hands them to a consumer thread, blocking until one is due.
 * Enqueue adds a job under the list's lock and pulses any waiters. Dequeue, under the same lock,
 * returns the first job in insertion order that isProcessable accepts. Otherwise it sleeps until
 * the earliest retry time or the next Enqueue. Interrupting a thread blocked in Dequeue makes it
 * return null.
 */
using System;
using System.Collections;
using System.Threading;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for JobQueue.
	/// </summary>
	internal class JobQueue
	{
		private log4net.ILog logger;

		private ArrayList theQueue;

		public JobQueue()
		{
			theQueue = new ArrayList();
		}

		public int Count
		{
			get { return theQueue.Count; }
		}

		public log4net.ILog Logger
		{
			set { logger = value; }
		}

		public void Enqueue(ProcessingJob aJob)
		{
			lock(theQueue)
			{
				theQueue.Add(aJob);
				logger.Debug("JobQueue::Enqueue(), new job added, jobId: " + aJob.JobId +
					", Queue size is now: " + theQueue.Count);
				Monitor.PulseAll(theQueue);
			}
		}

		public ProcessingJob Dequeue()
		{
			lock(theQueue)
			{
				try
				{
					// If the thread is woken while the queue is still empty, the loop condition
					// fails and Dequeue returns null.
					do
					{
						if (theQueue.Count > 0)
						{
							logger.Debug("JobQueue::Dequeue(), Jobs in the queue - Checking them out!");
							for (int i = 0; i < theQueue.Count; i++)
							{
								ProcessingJob job = (ProcessingJob)theQueue[i];
								if (isProcessable(job))
								{
									theQueue.RemoveAt(i);
									// A job taken from retry is reset to NEW, so it leaves the
									// queue in the same state as a newly added one.
									job.Status = ProcessingJob.JobStatus.NEW;
									job.SetProperty("StartTime", DateTime.Now);
									return job;
								}
							}

							// Got here? No processable job in queue...
							// Get Wait-time, until the earliest retry
							ProcessingJob first = (ProcessingJob)theQueue[0];
							foreach (ProcessingJob queued in theQueue)
								if (queued.RetryTicksTimestamp < first.RetryTicksTimestamp) first = queued;
							// This is the earliest retry time minus now, in milliseconds. A
							// timestamp already past gives a negative value, and the loop rescans
							// without waiting.
							int waitMillis = TicksToMillis(first.RetryTicksTimestamp - DateTime.Now.Ticks);
							logger.Debug("JobQueue::Dequeue(), No processable job at the moment. Will wait " + waitMillis + " millis!");
							if (waitMillis >= 0)
							{
								// Wait releases the lock, so Enqueue can add a job and pulse
								// meanwhile. Either the pulse or the timeout resumes the scan.
								Monitor.Wait(theQueue, waitMillis);
							}
						}
						else
						{
							logger.Info("JobQueue::Dequeue(), No job at the moment.");
							// No job at all, sits and wait!
							Monitor.Wait(theQueue);
							logger.Debug("JobQueue::Dequeue(), Interrupted from wait!");
						}
					}
					while (theQueue.Count > 0);
				}
				catch (ThreadInterruptedException e)
				{
					logger.Info("JobQueue::Dequeue, ThreadInterruptedException: " + e.Message);
				}
			}

			// Interrupted.
			logger.Info("JobQueue::Dequeue, returning null!");
			return null;
		}

		private bool isProcessable(ProcessingJob aJob)
		{
			// The 100000-tick (10 ms) margin means a job whose retry time is less than 10 ms away
			// is already taken.
			long tick = DateTime.Now.Ticks + 100000;

			if (aJob.Status == ProcessingJob.JobStatus.NEW)
			{
				return true;
			}
			
			// Only NEW, RETRY_LATER and UPDATE_REQUIRED jobs can be processable. Jobs with other
			// statuses are never returned by Dequeue.
			if (aJob.Status == ProcessingJob.JobStatus.RETRY_LATER || aJob.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
			{
				if (aJob.RetryTicksTimestamp < tick)
				{
					return true;
				}
			}

			return false;
		}

		private int TicksToMillis(long ticks)
		{
			// The division truncates toward zero: 25,000 ticks gives 2 ms, and -25,000 gives -2.
			return (int)(ticks / TimeSpan.TicksPerMillisecond);
		}

	}
}
