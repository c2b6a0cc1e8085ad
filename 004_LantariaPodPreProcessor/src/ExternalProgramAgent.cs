/*
 * Runs a configured external program for a processing job and judges the run by its exit code.
 * Process expands the argument template with the job's properties and hands it to Execute. It
 * marks the job FAILURE when the returned code differs from SuccessExitCode. Execute starts the
 * program without a window and captures standard output and standard error. It waits either
 * without limit or up to the time-out, kills the program if it overruns, and logs what the program
 * printed. Logger must be set before Process is called, because both methods log on every path.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Threading.Tasks;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Is used for example to convert .ps (PostScript) to .pdf (PDF) using ps2pdf program or an .eps to 
	/// .ps (PostScript) using eps2ps. This agent runs external programs and passes messages from its
	/// standard out to the log.
	/// </summary>
	internal class ExternalProgramAgent : IProcessor
	{
		private ILog logger;
		private string strExternalProgram;
		private string strExternalProgramArguments = "";
		/// <summary>
		/// Exit code that counts as success; when it is never set it stays 0.
		/// </summary>
		private int successExitCode;
		/// <summary>
		/// Time-out in milliseconds, as WaitForExit takes it; 0 means wait for the program however
		/// long it runs.
		/// </summary>
		private int timeOut;
		

		// Constructor

		public ExternalProgramAgent() : base()
		{
		}

		// Properties


		public ILog Logger
		{
			set {logger = value;}
		}

		public string ExternalProgram
		{
			get {return strExternalProgram;}
			set {strExternalProgram = value;}
		}

		public string ExternalProgramArguments
		{
			get {return strExternalProgramArguments;}
			set {strExternalProgramArguments = value;}
		}

		public int SuccessExitCode
		{
			get { return successExitCode; }
			set { successExitCode = value; }
		}
	
		public int ExternalProgramTimeOut 
		{
			get { return timeOut; }
			set { timeOut = value; }
		}

		public void Process(ProcessingJob job)
		{
			this.logger.Debug("ExternalProgramAgent::Process(), using program: " +
				strExternalProgram+ " with arguments: " + strExternalProgramArguments);

			// The template is expanded for each job, so one configured agent can pass every job
			// its own values.
			string cmdLineArgs = job.SubstituteWithProperties(strExternalProgramArguments);
			this.logger.Debug("ExternalProgramAgent::Process(), program arguments are: '" + cmdLineArgs + "'");

			int exitCode = Execute(strExternalProgram, cmdLineArgs);
			// Execute returns -1 when the program could not be started or had not exited, so with
			// a success code of 0 those cases are reported as failures too.
			if (exitCode != this.SuccessExitCode)
			{
				this.logger.Error("ExternalProgramAgent::Process, process FAILED with exit code: " + exitCode);
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			this.logger.Debug("ExternalProgramAgent::Process(), process ended with exit code: " + exitCode);
		}

		int Execute(string program, string arguments)
		{
			Process p = new Process();
			try {
				p.StartInfo.FileName = program;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.Arguments = arguments;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.RedirectStandardError = true;
				p.EnableRaisingEvents = true;
				p.StartInfo.UseShellExecute = false;

				p.Start();
				logger.Debug("ExternalProgramAgent::Execute(), process started with id " + p.Id);
				// Both streams are read while the process runs, so that neither pipe fills up and the time-out is kept
				Task<string> output = p.StandardOutput.ReadToEndAsync();
				Task<string> error = p.StandardError.ReadToEndAsync();

				// A zero time-out takes the unbounded wait; any other value is a limit, e.g. 60000
				// gives the program one minute.
				if (timeOut == 0)
				{
					p.WaitForExit();
				} else
				{
					if (!p.WaitForExit(timeOut))
					{
						logger.Debug("ExternalProgramAgent::Execute(), process " + 
									  p.Id + " did not quit within the timeOut period.");
						// HasExited is checked next to tell a completed kill from one that left
						// the process running.
						p.Kill();

						if (!p.HasExited)
						{
							logger.Error("ExternalProgramAgent::Execute, process " + 
									  p.Id + " did not quit within the timeOut period, and refuses to be killed!");
						} else {
							logger.Debug("ExternalProgramAgent::Execute(), process " + 
								p.Id + " was successfully killed.");
						}

					}
				}

				// Stays -1 while the process is still alive, so a program that survives Kill is
				// reported as -1 and its output is not waited for.
				int exitCode = -1;

				if (p.HasExited)
				{
					// Result blocks until the reader task has drained the stream, which ends once
					// the program has closed it.
					if(output.Result.Length > 0) {
						logger.Debug("ExternalProgramAgent::Execute(), standard ouput: " + output.Result);
					}

					if(error.Result.Length > 0) {
						logger.Debug("ExternalProgramAgent::Execute(), standard error: " + error.Result);
					}

					logger.Debug("ExternalProgramAgent::Execute(), Processing started at: " + p.StartTime + 
						" and ended at: " + p.ExitTime);
					exitCode = p.ExitCode;
				}

				return exitCode;
			}
			catch(Win32Exception w) 
			{
				// Start throws this before any process exists; native code 2 is reported when the
				// program file is not found and 5 when access is denied.
				if (w.NativeErrorCode == 2)
					logger.Error("ExternalProgramAgent::Execute, " + w.Message + ". Check the path.");
				else if (w.NativeErrorCode == 5)
					logger.Error("ExternalProgramAgent::Execute, " + w.Message + ". Permission denied executing this command: " + 
						program + " " + arguments);
				else
					logger.Error("ExternalProgramAgent::Execute, " + w.Message);
				return -1;
			}
			finally
			{
				// Runs on every path, including both returns, and releases the Process object's
				// resources; it does not stop a program that is still running.
				p.Close();
			}
		}
	}
}
