/*
 * Writes timestamped messages tagged with a level to the Trace listeners; test emits only a start
 * and a stop debug line.
 */
using System;
using System.Diagnostics;

using System.ServiceProcess;

namespace Lantaria.Pod.PreProcessor
{
	class Program
	{
		#region ServiceController test

		private void test()
		{
			dbg("*** Starting ***");
			
			dbg("*** Stopping ***");
		}

		private void info(string str)
		{
			// The INFO tag carries an extra space so that all three level tags have the same width
			// and the messages line up.
			Trace.WriteLine(DateTime.Now + " INFO  " + str);
		}

		private void dbg(string str)
		{
			Trace.WriteLine(DateTime.Now + " DEBUG " + str);
		}

		private void err(string str)
		{
			Trace.WriteLine(DateTime.Now + " ERROR " + str);
		}
	}
		#endregion

}
