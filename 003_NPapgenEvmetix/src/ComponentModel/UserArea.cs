/*
 * Represents one named rectangle inside a drawing area and reads or writes its name, position,
 * size and named application-data strings through the native library. Every call holds the shared
 * Library.Lock. String reads use two native calls: the first, with a null buffer, returns the byte
 * length including a terminating zero, and the second fills a buffer of that length. The trailing
 * zero is then cut off before UTF-8 decoding. The public constructor creates the area inside the
 * native drawing area, while the internal one wraps a handle that already exists.
 */
namespace NPapgen.Evmetix.ComponentModel
{
  using System;
  using System.Text;
  using System.Drawing;
  
  using NPapgen.Evmetix.Common;
  using NPapgen.Evmetix.Common.Interfaces;

  /// <summary>
  /// This component is used for accessing data in a user area. In a single drawing area instance we can have more then one user area. A user area is placed somewhere 
  /// in the drawing area.
  /// </summary>
  public class UserArea : EvmetixResource, IPositionable, ISizeable, IAppInfo
  {

    /// <summary>
    /// Wraps an existing native handle, so no native creation happens and no parent is recorded
    /// here.
    /// </summary>
    internal UserArea(IntPtr handle)
      : base(handle)
    { }

    public UserArea(DrawingArea parent, string name, PointF position, SizeF size)
    {
      lock (Library.Lock)
      {
        byte[] nameUtf8 = UtfConvert.StringToUtf8(name);
        // The name crosses to the native side as UTF-8 bytes. The native call takes the Y position
        // before the X position, followed by width and height.
        _resourceHandle = PPGMInternalCAPI.DrawingAreaCreateUserArea(parent.ResourceHandle, nameUtf8, position.Y, position.X, size.Width, size.Height);
        if (_resourceHandle == IntPtr.Zero)
        {
          // A zero handle means creation failed, and it is reported as CREATION_FAILED.
          throw new GapatException(GAPAT_ERROR.CREATION_FAILED);
        }

        // The parent is recorded only after native creation has succeeded.
        _parent = parent;
      }
    }
    
    /// <summary>
    /// Gets the name of this user area
    /// </summary>
    /// <returns>The name of this user area</returns>
    public string GetName()
    {
      lock (Library.Lock)
      {
        // Find out the size of the string.
        int length = PPGMInternalCAPI.UserAreaGetName(_resourceHandle, null, Int32.MaxValue);
        GapatException.RaiseIfResultLessThenZero(length);
        
        // Set pointer buffer to the correct length.
        byte[] name = new byte[length];

        // Get the value
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UserAreaGetName(_resourceHandle, name, length ));
        // Example: for a name "A4" the first call returns 3, the buffer holds 'A', '4' and the
        // zero byte, and trimming one byte leaves "A4".
        Array.Resize(ref name, name.Length - 1); // remove '\0'
        return Encoding.UTF8.GetString(name);
      }
    }

    public int GetAppInfoCount()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UserAreaGetAppInfoCount(_resourceHandle);
      }
    }

    public string GetAppInfoName(int index)
    {
      lock (Library.Lock)
      {
        // Picks an entry by its index position and uses the same two-call size query as GetName.
        int length = PPGMInternalCAPI.UserAreaGetAppInfoName(_resourceHandle, index, null, Int32.MaxValue);
        GapatException.RaiseIfResultLessThenZero(length);
        byte[] name = new byte[length];
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UserAreaGetAppInfoName(_resourceHandle, index, name, length));

        Array.Resize(ref name, name.Length - 1); // remove '\0'

        return Encoding.UTF8.GetString(name);
      }
    }

    public void RemoveAppInfo(string name)
    {
      lock (Library.Lock)
      {
        byte[] nameUtf8 = UtfConvert.StringToUtf8(name);
        // Removes the entry by name, and a negative native result raises GapatException.
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UserAreaRemoveAppInfo(_resourceHandle, nameUtf8));
      }
    }

    public string GetAppInfo(string name)
    {
      lock (Library.Lock)
      {
        // The name is converted once and reused for both the size query and the fetch, so both
        // calls look up the same key.
        byte[] nameUtf8 = UtfConvert.StringToUtf8(name);
        int length = PPGMInternalCAPI.UserAreaGetAppInfo(_resourceHandle, nameUtf8, null, Int32.MaxValue);
        GapatException.RaiseIfResultLessThenZero(length);
        byte[] value = new byte[length];
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UserAreaGetAppInfo(_resourceHandle, nameUtf8, value, length));

        // Trims using the length from the size query, which is also the buffer's length because
        // the buffer was created with it.
        Array.Resize(ref value, length - 1); // remove '\0'
        
        return Encoding.UTF8.GetString(value);
      }
    }

    public int SetAppInfo(string name, string value)
    {
      lock (Library.Lock)
      {
        byte[] nameUtf8 = UtfConvert.StringToUtf8(name);
        byte[] valueUtf8 = UtfConvert.StringToUtf8(value);

        // The non-negative native result is returned to the caller, and the code names it a count
        // of app-info entries.
        int appInfoCount = PPGMInternalCAPI.UserAreaSetAppInfo(_resourceHandle, nameUtf8, valueUtf8);
        GapatException.RaiseIfResultLessThenZero(appInfoCount);
        return appInfoCount;        
      }
    }

    /// <summary>
    /// Return the x-position of the left border of the user area in the coordinate system of the drawing area (inches float).
    /// </summary>
    public float GetLeft()
    {
      lock (Library.Lock)
      {
        // Position and size are read from the native side on each call and are not cached in this
        // object.
        return PPGMInternalCAPI.UserAreaGetLeft(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Return the y-position of the top border of the user area in the coordinate system of the drawing area (inches float).
    /// </summary>
    public float GetTop()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UserAreaGetTop(_resourceHandle);
      }
    }

    /// <summary>
    /// Returns the height of the user area (Y direction) as float.
    /// </summary>
    public float GetHeight()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UserAreaGetHeight(_resourceHandle);
      }
    }

    /// <summary>
    /// Returns the width of the user area (X direction) as float.
    /// </summary>
    public float GetWidth()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UserAreaGetWidth(_resourceHandle);
      }
    }

    /// <summary>
    /// Class destructor.
    /// </summary>
    ~UserArea()
    {
      Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
      // Only clears the handle before the base dispose runs. This class makes no native delete
      // call, unlike UniquePageControl.
      _resourceHandle = IntPtr.Zero;
      base.Dispose (disposing);
    }
  }
}
