/*
 * Serializable set of print options that cTransfer.PrintForm passes unchanged to whichever handler
 * is attached to ev_PrintForm.
 */
namespace Remote
{
	using System;
	
	[Serializable]
	public struct PrintJob
	{
		public string appId;
		public int numCopies;
		public bool toFile;
		public bool pdf;
		public string destination;
		public bool offset;
		public bool cropmarks;
		public bool rotate;
		public bool duplex;
		public bool safeColorMode;
		public float paperPrintCodeSize;
		public bool tumble;
	}
}
