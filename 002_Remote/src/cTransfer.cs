/*
 * Remoting facade: a host process attaches handlers to the events, and each public method raises
 * the matching event and returns what the handler gives back. Because cTransfer derives from
 * MarshalByRefObject, remote clients call it through a proxy while the handlers run in the host;
 * the response structs are Serializable so their values travel back to the caller. Every event
 * must have a handler before its method is called, or raising the null event throws
 * NullReferenceException. If several handlers are attached, the caller sees only the last
 * handler's return value.
 */
namespace Remote
{
	using System;

	public class cTransfer : MarshalByRefObject
	{
		public cTransfer()
		{
		}

		public kResponse CallSlave(kAction k_Action)
		{
			return ev_SlaveCall(k_Action);
		}

		public kAppList GetAppList()
		{
			return ev_GetAppList();
		}

		public hashTableResponse GetRegistrySettings()
		{
			return ev_GetRegistrySettings();
		}

		public sResponse GetDefaultPrinter()
		{
			return ev_GetDefaultPrinter();
		}

		/// <summary>
		/// No result comes back, so the caller cannot learn whether printing succeeded.
		/// </summary>
		public void PrintForm( PrintJob printJob )
		{
			ev_PrintForm( printJob );
		}

		public bResponse DownloadApps( bool deleteApplications )
		{
			return ev_DownloadApps( deleteApplications );
		}
		
		public bResponse TestConnection( string address )
		{
			return ev_TestConnection( address );
		}
		
		/// <param name="printer">The system name of the desired printer.</param>
		/// <returns>The success/failure state of the operation and an error string, if any.</returns>
		public bResponse SetDefaultPrinter( string printer )
		{
			return ev_SetDefaultPrinter( printer );
		}

		/// <summary>
		/// The argument order must match del_SetRegistrySettings exactly, since all eight are
		/// strings and a swap would not fail to compile.
		/// </summary>
		public bResponse SetRegistrySettings( string host, string basicAuthUsername, string basicAuthPassword
		                                    , string proxyAddress, string proxyUsername, string proxyPassword, string proxyDomain
		                                    , string proxyMode )
		{
			return ev_SetRegistrySettings( host, basicAuthUsername, basicAuthPassword, proxyAddress, proxyUsername
			                             , proxyPassword, proxyDomain, proxyMode );
		}

		public bResponse ReloadConfig()
		{
			return ev_ReloadConfig();
		}

		/// <summary>
		/// Specifies that we don't use the remoting lease service 
		/// to govern the remote object lifetime and that the remote
		/// object should therefore be kept alive for as long as we 
		/// use the connection
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Each delegate mirrors the signature of one public method, so a handler's parameters and
		/// return type line up with what that method forwards.
		/// </summary>
		public delegate kResponse del_SlaveCall( kAction k_Action );

		public delegate kAppList del_GetAppList();
		
		public delegate sResponse del_GetDefaultPrinter();
		
		public delegate hashTableResponse del_GetRegistrySettings();

		public delegate void del_PrintForm( PrintJob printJob );

		public delegate bResponse del_DownloadApps( bool deleteApplications );

		public delegate bResponse del_TestConnection( string address );
		
		public delegate bResponse del_SetDefaultPrinter( string printer );
		
		public delegate bResponse del_SetRegistrySettings( string host, string basicAuthUsername, string basicAuthPassword
		                                                 , string proxyAddress, string proxyUsername, string proxyPassword
		                                                 , string proxyDomain, string proxyMode );
		
		public delegate bResponse del_ReloadConfig();

		/// <summary>
		/// Declared as events, so outside code can only add or remove handlers; only this class can
		/// raise them.
		/// </summary>
		public event
			del_SlaveCall ev_SlaveCall;

		public event
			del_GetAppList ev_GetAppList;
		
		public event
			del_GetDefaultPrinter ev_GetDefaultPrinter;
					
		public event
			del_GetRegistrySettings ev_GetRegistrySettings;
					
		public event
			del_PrintForm ev_PrintForm;

		public event
			del_DownloadApps ev_DownloadApps;
				
		public event
			del_TestConnection ev_TestConnection;
		
		public event
			del_SetDefaultPrinter ev_SetDefaultPrinter;
					
		public event
			del_SetRegistrySettings ev_SetRegistrySettings;
					
		public event
			del_ReloadConfig ev_ReloadConfig;
					
	}

	[Serializable]
	public struct kAction
	{
		public string s_Command;
		public string s_Computer;
	}

	[Serializable]
	public struct kResponse
	{
		public string s_Result;
	}

	[Serializable]
	public struct kAppList
	{
		/// <summary>
		/// Untyped list, so the element type is set by whatever the ev_GetAppList handler fills in.
		/// </summary>
		public System.Collections.ArrayList appList;
	}

	[Serializable]
	public struct hashTableResponse
	{
		public System.Collections.Hashtable hashTable;
	}

	[Serializable]
	public struct sResponse
	{
		public string s_Result;
	}

	[Serializable]
	public struct bResponse
	{
		/// <summary>
		/// The ev_ handler fills in both fields; message can carry error text when success is
		/// false.
		/// </summary>
		public bool success;
		public string message;
	}
}
