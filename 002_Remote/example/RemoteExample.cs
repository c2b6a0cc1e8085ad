/*
 * A command-line client for a .NET Remoting service. It registers a TCP client channel and gets a
 * proxy for the cTransfer object published as PrintProcessorService on localhost. It then runs the
 * one operation named by the first remaining argument and prints the result. Operations that
 * return a bResponse print it through Print. Arguments left off the command line fall back to
 * defaults picked per operation.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Remote;

namespace RemoteExample
{
	/// <summary>
	/// Calls one operation of the PreProcessor service's cTransfer and prints the answer:
	/// RemoteExample [--port N] Operation [arguments]
	/// </summary>
	internal class Program
	{
		private static int Main(string[] args)
		{
			int port = 4711;
			// The --port option only counts as the very first argument, followed by its value;
			// both are removed so args[0] becomes the operation. For example, "--port 5000
			// GetAppList" gives port 5000 and args {GetAppList}. A value that is not a number
			// throws FormatException.
			if (args.Length > 1 && args[0] == "--port")
			{
				port = int.Parse(args[1]);
				string[] rest = new string[args.Length - 2];
				Array.Copy(args, 2, rest, 0, rest.Length);
				args = rest;
			}
			if (args.Length == 0)
			{
				Console.WriteLine("RemoteExample [--port N] CallSlave message | GetAppList | GetRegistrySettings | GetDefaultPrinter"
					+ " | SetDefaultPrinter name | SetRegistrySettings host user password proxyAddress proxyUser proxyPassword proxyDomain proxyMode"
					+ " | TestConnection address | PrintForm appId printer|pdf|ps [destination] [copies] | DownloadApps [deleteApplications] | ReloadConfig");
				return 2;
			}
			ChannelServices.RegisterChannel(new TcpClientChannel(), false);
			// Activator.GetObject only builds a proxy and makes no connection, so an unreachable
			// service shows up as an exception on the first call inside the switch.
			cTransfer transfer = (cTransfer)Activator.GetObject(typeof(cTransfer), "tcp://localhost:" + port + "/PrintProcessorService");
			// Returns argument i, or the given fallback when the command line is shorter. For
			// example, "PrintForm app1" yields target "pdf", destination "form.pdf" and 1 copy.
			string Arg(int i, string otherwise) => args.Length > i ? args[i] : otherwise;

			switch (args[0])
			{
				case "CallSlave":
					Console.Write(transfer.CallSlave(new kAction { s_Command = Arg(1, "hello"), s_Computer = Environment.MachineName }).s_Result);
					break;
				case "GetAppList":
					foreach (FormApp app in transfer.GetAppList().appList)
						Console.WriteLine("{0}\t{1}\tversion {2}\t{3} pages\t{4}\t{5} x {6}\t{7}\t{8}",
							app.Name, app.Description, app.Version, app.Pages, app.PatternType, app.Width, app.Height, app.PageSize, app.Modified);
					break;
				case "GetRegistrySettings":
					Hashtable settings = transfer.GetRegistrySettings().hashTable;
					foreach (DictionaryEntry entry in settings)
						Console.WriteLine("{0}={1}", entry.Key, entry.Value);
					break;
				case "GetDefaultPrinter":
					Console.WriteLine(transfer.GetDefaultPrinter().s_Result);
					break;
				case "SetDefaultPrinter":
					Print(transfer.SetDefaultPrinter(Arg(1, "")));
					break;
				case "SetRegistrySettings":
					// All eight settings are positional; the last one, the proxy mode, defaults to
					// NONE and the rest to "".
					Print(transfer.SetRegistrySettings(Arg(1, ""), Arg(2, ""), Arg(3, ""), Arg(4, ""), Arg(5, ""), Arg(6, ""), Arg(7, ""), Arg(8, "NONE")));
					break;
				case "TestConnection":
					Print(transfer.TestConnection(Arg(1, "")));
					break;
				case "PrintForm":
					// "printer" sends the job to the printer, with destination "default". Any
					// other target writes a file, and the pdf flag is set only for "pdf". For
					// example, "PrintForm a ps" gives toFile true, pdf false and destination
					// form.ps.
					string target = Arg(2, "pdf");
					transfer.PrintForm(new PrintJob
					{
						appId = Arg(1, ""),
						toFile = target != "printer",
						pdf = target == "pdf",
						destination = Arg(3, target == "printer" ? "default" : "form." + target),
						numCopies = int.Parse(Arg(4, "1")),
						paperPrintCodeSize = 1.0f
					});
					Console.WriteLine("print job sent");
					break;
				case "DownloadApps":
					// bool.Parse accepts only true or false, in any letter case; any other value
					// throws FormatException.
					Print(transfer.DownloadApps(bool.Parse(Arg(1, "false"))));
					break;
				case "ReloadConfig":
					Print(transfer.ReloadConfig());
					break;
				default:
					Console.WriteLine("unknown operation " + args[0]);
					// An unknown operation exits with 2, the same code as the usage message.
					return 2;
			}
			return 0;
		}

		private static void Print(bResponse response)
		{
			// The message is appended after a space only when it is not null.
			Console.WriteLine("success={0}{1}", response.success, response.message != null ? " " + response.message : "");
		}
	}
}
