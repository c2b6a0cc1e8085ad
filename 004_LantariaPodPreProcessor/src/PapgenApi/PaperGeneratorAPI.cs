using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
  /// <summary>
  /// Paper generator exception class.
  /// </summary>
  public class PaperGeneratorException : Exception
  {
    /// <summary>
    /// Initialize a new paper generator exception instance.
    /// </summary>
    /// <param name="message"></param>
    /// <remarks>
    /// Initializes a new paper generator exception instance.
    /// </remarks>
    public PaperGeneratorException(string message) : base(message)
    {
    }  

    /// <summary>
    /// Initialize a new paper generator exception instance.
    /// </summary>
    /// <param name="errorcode"></param>
    /// <remarks>
    /// Initializes a new paper generator exception instance.
    /// </remarks>
    public PaperGeneratorException(int errorcode) : base("Unknown error with code:"+errorcode)
    {
    }
  }

  /// <summary>
  /// Invalid license error
  /// </summary>
  public class InvalidLicenseException: PaperGeneratorException
  {
    /// <summary>
    /// Construct a new exception instance.
    /// </summary>
    /// <param name="message">Error message</param>
    /// <remarks>
    /// Initializes a new invalid license exception.
    /// </remarks>
    public InvalidLicenseException(string message): base(message)
    {
    }
  }

  /// <summary>
  /// Paper generator license information.
  /// </summary>
  public class License
  {
    // Collection of templates that has box (1) encrypted only.
    private const string ENCRYPTED_TEMPLATE_NAME_A4 = "Encrypted Data Push and Copy A4";
    private const string ENCRYPTED_TEMPLATE_NAME_A2 = "Encrypted Data Push and Copy A2";
    private const string ENCRYPTED_TEMPLATE_NAME_A0 = "Encrypted Data Push and Copy A0";

    /// <summary>
    /// Check if a page address is contained into the license address.
    /// </summary>
    /// <param name="pageAddress">Page address</param>
    /// <param name="licenseAddress">License address</param>
    /// <returns>True if address is contained.</returns>
    public static bool ContainsPageAddress(string pageAddress, string licenseAddress)
    {
      string[] tokens = pageAddress.Split('.');
      
      if (tokens.Length != 4)
      {
        return false;
      }

      string[] tokens2 = licenseAddress.Split('.');

      for (int i = 0; i < 4; i++)
      {
        if (tokens2[i] == "*")
        {
          return true;
        }
        if (tokens2[i] != tokens[i])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Check if a template name is encrypted
    /// </summary>
    /// <param name="templateName"></param>
    /// <returns></returns>
    public static bool IsEncrypted(string templateName)
    {
      if (ENCRYPTED_TEMPLATE_NAME_A4.Equals(templateName))
      {
        return true;
      }
      else if (ENCRYPTED_TEMPLATE_NAME_A2.Equals(templateName))
      {
        return true;
      }
      else if (ENCRYPTED_TEMPLATE_NAME_A0.Equals(templateName))
      {
        return true;
      }

      return false;
    }
  }

  /// <summary>
  /// Useful constants for handling the pidget barcodes.
  /// </summary>
  class Pidget
  {
    /// <summary>
    /// Send PGC Book to Phone with 10mm x 10mm barcode size
    /// </summary>
    public const string SendBook10x10 = "Send PGC book to phone - d (10x10 mm)";

    /// <summary>
    /// Send PGC Page to Phone with 10mm x 10mm barcode size
    /// </summary>
    public const string SendPage10x10 = "Send PGC page to phone - d (10x10 mm)";

    /// <summary>
    /// Send PGC Book to PC with 10mm x 10mm barcode size
    /// </summary>
    public const string SendBookPc10x10  = "Send PGC book to PC - d (10x10mm)";

    /// <summary>
    /// Send PGC Page to PC with 10mm 10mm x 10mm barcode size
    /// </summary>
    public const string SendPagePc10x10 = "Send PGC page to PC - d (10x10mm)";

    /// <summary>
    /// Send All Encrypted Forms to Phone (box nr 1)
    /// </summary>
    public const string SendEncrypted10x10 = "Send All Encrypted Forms to phone - d (10x10mm)";



    /// <summary>
    /// Initiate new logical page. Used when page index changes within same book.
    /// Book index and form index is inherited from previous logical page.
    /// </summary>
    public const string StartPage4x4  = "New logical page (4x4 mm)";

    /// <summary>
    /// Initiate new logical book. Book index is incremented by one. Page index is set to zero.
    /// If previous page start barcodes have not been premoved by device, they will be discarded.
    /// </summary>
    public const string StartBook4x4  = "New logical book (4x4 mm)";


    /// <summary>
    /// Initiate new logical page. Used when page index changes within same book.
    /// Book index and form index is inherited from previous logical page.
    /// </summary>
    public const string StartPage     = "New logical page";

    /// <summary>
    /// Initiate new logical book. Book index is incremented by one. Page index is set to zero.
    /// If previous page start barcodes have not been premoved by device, they will be discarded.
    /// </summary>
    public const string StartBook     = "New logical book";


    /// <summary>
    /// Store data in next stroke.
    /// </summary>
    public const string Barcode4x4 = "Barcode next stroke (4x4 mm)";

    /// <summary>
    /// Store data in next seven strokes.
    /// </summary>
    public const string Barcode8x8 = "Barcode next stroke (8x8 mm)";
  }
}
