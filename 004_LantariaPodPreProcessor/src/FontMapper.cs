/*
 * Translates font names between three schemes: form family and style names to PostScript names,
 * PostScript names to the font names used by a text library, and PostScript names to
 * System.Drawing fonts. Every member is static and keeps no state. Each mapping is a fixed switch
 * table, and a name missing from a table passes through unchanged.
 */
namespace Lantaria.Pod.PreProcessor {
  using System;
  using System.Drawing;
  using System.Diagnostics;

  internal class FontMapper {
    public FontMapper() {}

    /// <summary>
    /// The match is exact and case-sensitive, so "Times-Roman" or "helvetica" returns false.
    /// </summary>
    public static bool IsPSFont(string name)
    { 
      return (name == "Times" || name == "Courier" || name == "Helvetica");
    }

    /// <summary>
    /// Times falls back to Roman when no style matches, so ("Times", null) gives Times-Roman. Other
    /// families get no suffix for a regular style, giving plain "Courier", while ("Helvetica",
    /// "italic") gives Helvetica-Oblique.
    /// </summary>
    public static string MapToPSFont(string name, string style)
    {
      string styleSuffix = "";

      switch(name) {
        case "Times":
          switch(style) {
            case "bold":
              styleSuffix = "Bold";
              break;
            case "italic":
              styleSuffix = "Italic";
              break;
            case "boldItalic":
              styleSuffix = "BoldItalic";
              break;
            case "regluar":
            default:
              styleSuffix = "Roman";
              break;
          }
          break;
        case "Courier":
        case "Helvetica":
        default:
          switch(style) {
            case "bold":
              styleSuffix = "Bold";
              break;
            case "italic":
              styleSuffix = "Oblique";
              break;
            case "boldItalic":
              styleSuffix = "BoldOblique";
              break;
            case "regular":
            default:
              styleSuffix = "";
              break;
          }
          break;
      }
      return name + ((styleSuffix.Length > 0 )?"-"+styleSuffix:"");
    }

    public static string MapPSToItextFontName(string psFont)
    {
      string result = psFont;

      switch (psFont)
      {
        case "Helvetica":
          result = "Arial";
          break;
        case "Helvetica-Bold":
          result = "Arial Bold";
          break;
        case "Helvetica-Oblique":
          result = "Arial Italic";
          break;
        case "Helvetica-BoldOblique":
          result = "Arial Bold Italic";
          break;
        case "Times":
        case "Times-Roman":
          result = "Times New Roman";
          break;
        case "Times-Italic":
          result = "Times New Roman Italic";
          break;
        case "Times-Bold":
          result = "Times New Roman Bold";
          break;
        case "Times-BoldItalic":
          result = "Times New Roman Bold Italic";
          break;
        case "Courier":
          result = "Courier New";
          break;
        case "Courier-Oblique":
          result = "Courier New Italic";
          break;
        case "Courier-Bold":
          result = "Courier New Bold";
          break;
        case "Courier-BoldOblique":
          result = "Courier New Bold Italic";
          break;
      }

      // The warning is traced whenever the input was one of the known PostScript names, because
      // only then does result differ from the input.
      if (result != psFont)
        Trace.WriteLine("FontMapper::MapPSToItextFontName, WARNING: form is still using postscript font names. Should be resaved with new designtool");

      return result;
    }

    public static System.Drawing.Font MapToWindowsFont(string psFont, float fontSize)
    {
      // Splits at the last hyphen: Helvetica-BoldOblique gives family Helvetica with Bold and
      // Italic, and Times-Roman gives Times with the unknown style Roman, which falls to Regular.
      // An unmapped family is handed to the Font constructor unchanged.
      int styleIndex = psFont.LastIndexOf('-');
      string fontName;
      string style = "";

      if (styleIndex == -1)
      {
        fontName = psFont;
      } else {
        fontName = psFont.Substring(0, styleIndex);
        style = psFont.Substring(styleIndex+1);
      }

      FontStyle fStyle;

      switch (style) {
        case "BoldItalic":
        case "BoldOblique":
          fStyle = FontStyle.Bold | FontStyle.Italic;
          break;
        case "Bold":
          fStyle = FontStyle.Bold;
          break;
        case "Italic":
        case "Oblique":
          fStyle = FontStyle.Italic;
          break;
        default:
          fStyle = FontStyle.Regular;
          break;
      }

      string mappedFontName = "";

      switch (fontName) {
        case "Helvetica":
          mappedFontName = "Arial";
          break;
        case "Courier":
          mappedFontName = "Courier New";
          break;
        case "Times-Roman":
        case "Times":
          mappedFontName = "Times New Roman";
          break;
        default:
          mappedFontName = fontName;
          break;
      }

      return new Font(mappedFontName, fontSize, fStyle);
    }
  }
}
