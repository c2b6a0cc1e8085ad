/*
 * Converts native character pointers to managed strings and provides handle classes that own
 * unmanaged buffers. marshal_context disposes every IDisposable in its cleanup list on Dispose,
 * but the conversions shown add nothing to that list. UnmanagedStringHandle copies a managed
 * string into HGlobal memory as UTF-16 and returns the pointer through its parameter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	internal class context_node_base
	{
		public static bool _Needs_Context = true;

		public context_node_base()
		{
		}
	}

	internal class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		public marshal_context()
		{
		}

		public unsafe string ToManagedString(char* from)
		{
			// Null maps to null; otherwise characters are copied up to the first null terminator.
			if (from == null)
			{
				return null;
			}
			return new string(from);
		}

		private void CleanUp()
		{
			foreach (object node in _clean_up_list)
			{
				IDisposable disposable = node as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				CleanUp();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public class MarshalContextMarker
		{
			public MarshalContextMarker()
			{
			}
		}

		public class PointerStringMarshaler
		{
			public PointerStringMarshaler()
			{
			}

			public static unsafe string marshal_as(char** from, LinkedList<object> clean_up_list)
			{
				char* value = *from;
				if (value == null)
				{
					return null;
				}
				return new string(value);
			}
		}
	}

	internal class NativeBufferHandle : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		private unsafe void Release()
		{
			NativeMethods.Free(_ptr);
		}

		~NativeBufferHandle()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			Release();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class UnmanagedStringHandle : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public unsafe UnmanagedStringHandle(char** to_object, string from_object)
		{
			// The caller's pointer aliases this buffer, so it is valid only until this handle is
			// disposed or finalized.
			_ip = Marshal.StringToHGlobalUni(from_object);
			*to_object = (char*)_ip.ToPointer();
		}

		private void Release()
		{
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
			}
		}

		~UnmanagedStringHandle()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			Release();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class NoContextNode : context_node_base
	{
		public static new bool _Needs_Context = false;

		public NoContextNode()
		{
		}
	}
}
