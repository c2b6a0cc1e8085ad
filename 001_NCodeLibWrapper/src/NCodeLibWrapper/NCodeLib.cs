/*
 * Wraps a native library instance in a disposable managed class. The constructor allocates and
 * constructs the native object, and most instance methods forward straight to it through lib.
 * Publishing and page-code data are copied field by field from native structs into managed fields.
 * Every instance method except Dispose dereferences lib, so none may be called after Dispose sets
 * it to null.
 */
using System;

namespace NCodeLibWrapper
{
	public class NCodeLib : IDisposable
	{
		public unsafe CNCodeLib* lib;

		public unsafe NCodeLib()
		{
			// Construction runs inside try so that if it throws, finally frees the raw memory and
			// lib stays unassigned; a null allocation yields a null lib instead of an exception.
			CNCodeLib* memory = (CNCodeLib*)NativeMethods.New(20u);
			bool constructed = false;
			CNCodeLib* instance;
			try
			{
				instance = memory != null ? NativeMethods.ConstructNCodeLib(memory) : null;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					NativeMethods.Delete(memory);
				}
			}
			this.lib = instance;
		}

		public unsafe void SetMsgReceiver(HWND__* hWnd)
		{
			// Stores the CWnd wrapping the given handle in the native instance's hWndReceiver
			// field.
			this.lib->hWndReceiver = CWnd.FromHandle(hWnd);
		}

		public unsafe int IsOpenDoc()
		{
			return this.lib->IsOpenDoc();
		}

		public unsafe void CloseDoc()
		{
			this.lib->CloseDoc();
		}

		public unsafe int GetPageCount()
		{
			return this.lib->GetPageCount();
		}

		public unsafe int IsLandscape()
		{
			return this.lib->IsLandscape();
		}

		public unsafe int RemovePublishingInfoFromDoc()
		{
			return this.lib->RemovePublishingInfoFromDoc();
		}

		public unsafe int RetreivePublishingInfoFromDoc(ref PublishingInfo pPubData)
		{
			// The native call fills the struct owned by pPubData; the managed fields are then
			// copied from it whatever the result code is.
			int results = this.lib->RetreivePublishingInfoFromDoc(pPubData.PublishingInfoPtr);

			using (msclr.interop.marshal_context ctx = new msclr.interop.marshal_context())
			{
				pPubData.szFileName = ctx.ToManagedString(pPubData.PublishingInfoPtr->szFileName);
				pPubData.pattern_type = pPubData.PublishingInfoPtr->pattern_type;
				pPubData.numpages = pPubData.PublishingInfoPtr->numpages;
				// Each page gets a new PageInfo whose native descriptor is overwritten by value
				// from the native vector, then mirrored into its four fields.
				pPubData.vecPageDesc = new PageInfo[pPubData.numpages];
				for (int i = 0; i < pPubData.numpages; ++i)
				{
					pPubData.vecPageDesc[i] = new PageInfo();
					*pPubData.vecPageDesc[i].PageCodeDesc = pPubData.PublishingInfoPtr->vecPageDesc[i];
					pPubData.vecPageDesc[i].section = pPubData.vecPageDesc[i].PageCodeDesc->section;
					pPubData.vecPageDesc[i].owner = pPubData.vecPageDesc[i].PageCodeDesc->owner;
					pPubData.vecPageDesc[i].book = pPubData.vecPageDesc[i].PageCodeDesc->book;
					pPubData.vecPageDesc[i].page = pPubData.vecPageDesc[i].PageCodeDesc->page;
				}
			}

			return results;
		}

		public static void CloseTickets()
		{
			NativeMethods.ReleaseOfProfiles();
		}

		public static unsafe void GetPageCodeInfoByOffset(ref PageInfo pPageCode, ref PageInfo pRangeBegin, long nPageNumOffset)
		{
			// The native call writes into both descriptors, so both managed copies are refreshed
			// afterwards; each PageInfo must still own its descriptor.
			NativeMethods.GetPageCodeInfoByOffset(pPageCode.PageCodeDesc, pRangeBegin.PageCodeDesc, nPageNumOffset);
			pRangeBegin.section = pRangeBegin.PageCodeDesc->section;
			pRangeBegin.owner = pRangeBegin.PageCodeDesc->owner;
			pRangeBegin.book = pRangeBegin.PageCodeDesc->book;
			pRangeBegin.page = pRangeBegin.PageCodeDesc->page;
			pPageCode.section = pPageCode.PageCodeDesc->section;
			pPageCode.owner = pPageCode.PageCodeDesc->owner;
			pPageCode.book = pPageCode.PageCodeDesc->book;
			pPageCode.page = pPageCode.PageCodeDesc->page;
		}

		private unsafe void ReleaseNative()
		{
			// The null check makes a second Dispose a no-op; Cleanup runs before the memory is
			// freed.
			if (this.lib != null)
			{
				this.lib->Cleanup();
				NativeMethods.Delete(this.lib);
				this.lib = null;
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
