/*
 * Holds a page code as four managed long fields next to a natively allocated descriptor that
 * native calls read and write; callers copy the descriptor's fields into the managed ones after
 * each native update.
 */
using System;

namespace NCodeLibWrapper
{
	public class PageInfo : IDisposable
	{
		public long section;
		public long owner;
		public long book;
		public long page;
		public unsafe page_code_desc_t* PageCodeDesc;

		public unsafe PageInfo()
		{
			page_code_desc_t* memory = (page_code_desc_t*)NativeMethods.New(40u);
			bool constructed = false;
			page_code_desc_t* desc;
			try
			{
				// If construction throws, finally frees the memory; a null allocation leaves
				// PageCodeDesc null.
				desc = memory != null ? NativeMethods.ConstructPageCodeDesc(memory) : null;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					NativeMethods.Delete(memory);
				}
			}
			this.PageCodeDesc = desc;
		}

		private unsafe void ReleaseNative()
		{
			// Cleanup then Delete, and nulling makes repeated Dispose safe.
			if (this.PageCodeDesc != null)
			{
				NativeMethods.pageinfo_Cleanup(this.PageCodeDesc);
				NativeMethods.Delete(this.PageCodeDesc);
				this.PageCodeDesc = null;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseNative();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
