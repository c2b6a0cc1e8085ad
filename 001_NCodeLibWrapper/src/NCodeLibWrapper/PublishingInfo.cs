/*
 * Pairs managed copies of publishing data (file name, pattern type, page count, page list) with
 * the native struct the library fills. NCodeLib.RetreivePublishingInfoFromDoc writes that struct,
 * then copies it into these fields. Dispose also disposes every PageInfo in vecPageDesc, so this
 * object owns them.
 */
using System;

namespace NCodeLibWrapper
{
	public class PublishingInfo : IDisposable
	{
		public string szFileName;
		public int pattern_type;
		public int numpages;
		public PageInfo[] vecPageDesc;
		public unsafe std.ExtraInfoMap* mapExtraInfo;
		public unsafe publishing_info_t* PublishingInfoPtr;

		public unsafe PublishingInfo()
		{
			publishing_info_t* memory = (publishing_info_t*)NativeMethods.New(548u);
			bool constructed = false;
			publishing_info_t* info;
			try
			{
				info = memory != null ? NativeMethods.ConstructPublishingInfo(memory) : null;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					NativeMethods.Delete(memory);
				}
			}
			this.PublishingInfoPtr = info;
		}

		private unsafe void ReleaseNative()
		{
			// vecPageDesc stays null until a retrieve call fills it.
			if (this.vecPageDesc != null)
			{
				foreach (PageInfo pageInfo in this.vecPageDesc)
				{
					pageInfo.Dispose();
				}
			}
			if (this.PublishingInfoPtr != null)
			{
				NativeMethods.publishinginfo_Cleanup(this.PublishingInfoPtr);
				NativeMethods.Delete(this.PublishingInfoPtr);
				this.PublishingInfoPtr = null;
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
