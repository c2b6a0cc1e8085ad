using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
	/// <summary>
	/// Utilities for conversion between units
	/// </summary>
	public class UnitConversionUtils      
	{
    private static float dpiX = 72;
    private static float dpiY = 72;

    /// <summary>
    /// Convert pixels to inches, using the DPI for the monitor for conversion
    /// </summary>
    /// <param name="pixels">integer pixel value</param>
    /// <returns>Equivalent inch</returns>
    public static float PixelsToInch(int pixels)
    {
      // Get DPI
      Form form = new Form();
      Graphics graph = form.CreateGraphics();

      dpiX = graph.DpiX;
      dpiY = graph.DpiY;

      float inch = pixels / dpiX;

      Trace.WriteLine("dpix: "+dpiX+", dpiy: "+dpiY+", inches: "+inch+", mm: "+InchToMM(inch)+" ad: "+InchToAD(inch));

      graph.Dispose();
      form.Dispose();

      return inch;
    }

	  /// <summary>
	  /// Convert PT to AD, by first converting PT to MM, and then Mm to AD (by dividing MM with 0.3)
	  /// </summary>
	  /// <param name="pt">float point value</param>
	  /// <returns>Equivalent AD</returns>
	  public static double PTToAD(double pt)
	  {
		  return PTToMM(pt) / 0.3;
	  }
	  
	  /// <summary>
	  /// Convert point (PT) to millimeters (MM)
	  /// </summary>
	  /// <param name="pt">float point value</param>
	  /// <returns>MM value</returns>
	  public static float PTToMM(double pt)
	  {
		  return PTToMM((float)pt);
	  }
	  
	  /// <summary>
	  /// Convert point (PT) to millimeters (MM)
	  /// </summary>
	  /// <param name="pt">float point value</param>
	  /// <returns>MM value</returns>
	  public static float PTToMM(float pt)
	  {
		  return InchToMM(PTToInch(pt));
	  }
	  
	  /// <summary>
	  /// Convert point (PT) to inches
	  /// </summary>
	  /// <param name="pt">float point value</param>
	  /// <returns>Inch value</returns>
	  public static float PTToInch(float pt)
	  {
		  return pt / 72;
	  }
    /// <summary>
    /// Convert inches to pixels, uning the monitor DPI for calculation
    /// </summary>
    /// <param name="inches">inch value</param>
    /// <returns>equivalent pixel float</returns>
    public static float InchToPixels(float inches)
    {
      // PixelsToInch reads the monitor's DPI
      PixelsToInch(0);
      return dpiX * inches;
    }
	  
	  /// <summary>
	  /// Convert evmetix decimals to millimeters
	  /// </summary>
	  /// <param name="ad">float decimal value</param>
	  /// <returns>Equivalent MM value</returns>
	  public static float ADToMM(float ad)
	  {
		  // 0.3 mm = 1 evmetix decimal
		  return ad * 0.3f;
	  }        	    	  
	  
	  /// <summary>
	  /// Convert evmetix decimals to points
	  /// </summary>
	  /// <param name="ad">float decimal value</param>
	  /// <returns>Equivalent PT value</returns>
	  public static float ADToPT(float ad)
	  {
		  return InchToPT( MMToInch( ADToMM(ad) ) );
	  }      
	  
	  /// <summary>
	  /// Convert inches to points
	  /// </summary>
	  /// <param name="inch">float inch value (1 inch = 72 points)</param>
	  /// <returns>Equivalent PT value</returns>
	  public static float InchToPT(float inch)
	  {
		  return inch * 72;
	  }
	  
	  /// <summary>
	  /// Convert millimeters to inches
	  /// </summary>
	  /// <param name="mm">Millimeter value</param>
	  /// <returns>Equivalent float of inches</returns>
	  public static float MMToInch(float mm)
	  {
		  return mm / 25.4f;
	  }
	  
	  /// <summary>
	  /// Converts the width of a pixel size to millimeters
	  /// </summary>
	  /// <param name="pixels">Size</param>
	  /// <returns>Width in millimeters</returns>
	  public static float PixelsToMM(Size pixels)
	  {
		  return PixelsToMM(pixels.Width);
	  }

    /// <summary>
    /// Converts pixels to MM by first converting it to inches, and converting the resulting inches to millimeters
    /// </summary>
    public static float PixelsToMM(int pixels)
    {
      return InchToMM( PixelsToInch(pixels) );
    }

    /// <summary>
    /// Converts the width of a pixel size to evmetix decimals
    /// </summary>
    /// <param name="pixels">Size</param>
    /// <returns>Width in evmetix decimals</returns>
    public static float PixelsToAD(Size pixels)
    {
      return PixelsToAD(pixels.Width);
    }

    /// <summary>
    /// First convert pixels to MM, and then convert MM to AD
    /// </summary>
    /// <param name="pixels">Pixel value</param>
    /// <returns>Equivalent AD value</returns>
    public static float PixelsToAD(int pixels)
    {
      return MMToAD( PixelsToMM(pixels) );
    }

    /// <summary>
    /// Convert inches to evmetix decimals, by first converting Inches to MM, and MM to AD
    /// </summary>
    /// <param name="inches">Inch value</param>
    /// <returns>Equivalent AD value</returns>
    public static float InchToAD(float inches)
    {
      return MMToAD( InchToMM(inches) );
    }

	  /// <summary>
	  /// Converts millimeters (MM) to evmetix-decimals (AD)
	  /// </summary>
	  /// <param name="mm">Millimeter value</param>
	  /// <returns>Equivalent AD value</returns>
	  public static float MMToAD(float mm)
	  {
		  // 0.3 mm = 1 evmetix decimal
		  return mm / 0.3f;
	  }        	    	  

	  /// <summary>
	  /// Converts inches to mm
	  /// </summary>
	  /// <param name="inches">Inch value</param>
	  /// <returns>Equivalent mm value</returns>
	  public static float InchToMM(float inches)
	  {
		  return inches * 25.4f;
	  }        	    	  

    /// <summary>
    /// Convert an offset into normalized coordinates
    /// </summary>
    /// <param name="offsetCoord">Offset coordinate</param>
    /// <returns>Equals offsetCoord * (1/0.9878)</returns>
    public static float OffsetToLaserCoordinates(float offsetCoord)
    {
      return offsetCoord/0.9878f;
    }
	}
}
