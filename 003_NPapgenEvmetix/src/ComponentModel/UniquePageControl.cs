/*
 * Wraps a native unique-page store opened on a directory and a template id: it hands out page
 * addresses and licenses, switches books, commits, and reports how many pages, books and shelves
 * remain. Every method makes its native call while holding the shared Library.Lock, so these calls
 * never overlap with each other or with other wrappers that take the same lock. String results
 * come back through two native calls: the first learns the buffer size and the second fills the
 * buffer. The native handle lives from the constructor until Dispose or the finalizer deletes it,
 * which happens only once.
 */
namespace NPapgen.Evmetix.ComponentModel
{
  using System;
  using System.IO;
  using System.Text;
  using System.Diagnostics;
  
  using NPapgen.Evmetix.Common;

  /// <summary>
  /// Database access component
  /// </summary>
  public class UniquePageControl : EvmetixResource
  {
    public UniquePageControl(DirectoryInfo directory, int templateId)
    {
      lock (Library.Lock)
      {
        // The native side receives the directory's full path as UTF-8 bytes, not as a .NET string.
        byte[] dir = UtfConvert.StringToUtf8(directory.FullName);
        _resourceHandle = PPGMInternalCAPI.UpcEnable(dir, templateId);
        // A zero handle means the native store could not be opened. It is reported as
        // CREATION_FAILED, so no object is left holding an unusable handle.
        if (_resourceHandle == IntPtr.Zero)
        {
          throw new GapatException(GAPAT_ERROR.CREATION_FAILED);
        }
      }
    }

    /// <summary>
    /// Gets a unique page address from the database. If there are no more unique pages an exception will be thrown.
    /// </summary>
    /// <returns>A unique page address from the database.</returns>
    public PageAddress GetUniquePage()
    {
      lock (Library.Lock)
      {
        // Stays null when the size query reports a length of zero, so callers must handle a null
        // address as well as the exception.
        PageAddress pageAddress = null;
        try
        {
          // Find out the size of the string.
          int bufferLength;
          StringBuilder name = null;
          // A null buffer with Int32.MaxValue as its capacity asks only for the length the address
          // needs, and nothing is written.
          bufferLength = PPGMInternalCAPI.UpcGetUniquePage(_resourceHandle, name, Int32.MaxValue);
          GapatException.RaiseIfResultLessThenZero(bufferLength);

          // Set pointer buffer to the correct length.
          name = new StringBuilder(bufferLength);
          if (bufferLength > 0)
          {
            // Get the value
            GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UpcGetUniquePage(_resourceHandle, name, bufferLength));
            pageAddress = new PageAddress(name.ToString());
          }
        }
        catch(GapatException e)
        {
          // Any native failure in either call is logged and rethrown as
          // NoMorePatternInBookException, so callers see one exception type whatever the native
          // error code was.
          Trace.TraceError(e.Message);
          throw new NoMorePatternInBookException();
        }
        
        return pageAddress;
      }
    }
    
    /// <summary>
    /// Gets the next page address from the database. Unlike GetUniquePage this function does not give a unique page. This function merely acts as a counter keeping track of the number of pages that has been printed.
    /// </summary>
    /// <returns>The current address in the database</returns>
    public PageAddress GetNextAddress()
    {
      lock (Library.Lock)
      {
        // Find out the size of the string.
        StringBuilder name = null;
        // Uses the same two-call size query as GetUniquePage, but a failure here surfaces as
        // GapatException and is not translated.
        int bufferLength = PPGMInternalCAPI.UpcGetNextAddress(_resourceHandle, name, Int32.MaxValue);
        GapatException.RaiseIfResultLessThenZero(bufferLength);
        
        // Set pointer buffer to the correct length.
        name = new StringBuilder(bufferLength);

        // Get the value
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UpcGetNextAddress(_resourceHandle, name, bufferLength));
        return new PageAddress(name.ToString());
      }
    }
    
    /// <summary>
    /// Returns a License object that can be used to make licensed print jobs
    /// </summary>
    /// <returns>A License object, or null if the license could not be created</returns>
    public License GetLicense()
    {
      lock (Library.Lock)
      {
        License license = null;
        // A zero handle means no license was issued, and the method returns null instead of
        // throwing.
        IntPtr handle = PPGMInternalCAPI.UpcGetLicense(_resourceHandle);
        if (handle != IntPtr.Zero)
        {
          license = new License(handle);
          // Parent links the license back to the control that issued it.
          license.Parent = this;
        }
        return license;
      }
    }
    
    /// <summary>
    /// Returns a License object that can be used to make licensed print jobs after the book has been switch
    /// </summary>
    /// <returns>A License object, or null if the license could not be created</returns>
    public License SwitchLicense()
    {
      lock (Library.Lock)
      {
        License license = null;
        // Works like GetLicense but goes through the native switch-license call, and a zero handle
        // again yields null.
        IntPtr handle = PPGMInternalCAPI.UpcSwitchLicense(_resourceHandle);
        if (handle != IntPtr.Zero)
        {
          license = new License(handle);
          license.Parent = this;
        }
        return license;
      }
    }
    
    /// <summary>
    /// Switches to a new book
    /// </summary>
    public bool SwitchBook()
    {
      lock (Library.Lock)
      {
        // The native result is returned as it is. False is not turned into an exception, so the
        // caller must check it.
        return PPGMInternalCAPI.UpcSwitchBook(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Sets commit flag in the database
    /// </summary>
    public bool Commit()
    {
      lock (Library.Lock)
      {
        // As with SwitchBook, a false result is passed back rather than thrown.
        return PPGMInternalCAPI.UpcCommit(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Gets the number of pages remaining
    /// </summary>
    /// <returns>Number of pages remaining</returns>
    public int GetRemainingPages()
    {
      lock (Library.Lock)
      {
        // The native count is returned without the non-negative check that the string getters
        // apply, and the same holds for the other remaining-count getters below.
        return PPGMInternalCAPI.UpcGetRemainingPages(_resourceHandle);
      }
    }

    /// <summary>
    /// Gets the number of pages remaining in the book
    /// </summary>
    /// <returns>Number of pages remaining</returns>
    public int GetRemainingPagesInBook()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UpcGetRemainingPagesInBook(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Gets the number of books remaining in the shelf
    /// </summary>
    /// <returns>Number of books remaining</returns>
    public int GetRemainingBooksInShelf()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UpcGetRemainingBooksInShelf(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Gets the number of shelves remaining in the segment
    /// </summary>
    /// <returns>Number of shelves remaining</returns>
    public int GetRemainingShelvesInSegment()
    {
      lock (Library.Lock)
      {
        return PPGMInternalCAPI.UpcGetRemainingShelvesInSegment(_resourceHandle);
      }
    }
    
    /// <summary>
    /// Resets the internal state
    /// </summary>
    public void ResetAll()
    {
      lock (Library.Lock)
      {
        // Unlike the counters, a negative native result here raises a GapatException.
        GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UpcResetAll(_resourceHandle));
      }
    }
    
    protected override void Dispose(bool disposing)
    {
      lock (Library.Lock)
      {
        // Setting the handle to zero after UpcDelete means a repeat call, including the finalizer
        // after an explicit Dispose, skips the delete.
        if (_resourceHandle != IntPtr.Zero) {
          GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.UpcDelete(_resourceHandle));
          _resourceHandle = IntPtr.Zero;
        }
        // The base dispose runs under the same lock, after the handle has been cleared.
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Class destructor.
    /// </summary>
    ~UniquePageControl()
    {
      // Passes false because this runs on the finalizer thread, so this class releases only its
      // native handle.
      Dispose(false);
    }

  }
}
