/*
 * Loads a form definition XML file and parses it once in the constructor into page size, page
 * count, pattern type, flags and a list of widgets. The loaded XmlDocument is kept and exposed as
 * it is. Later queries filter the in-memory widget list by page, prepop flag or pidget kind.
 * Elements are found with // XPath queries, so the first matching element anywhere in the document
 * wins.
 */
namespace Lantaria.Pod.PreProcessor {
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using log4net;

internal class FormConfig
{
  private XmlDocument appserverConfig;
  private Double width;
  private Double height;
  private ProcessingConfig.PatternType patternType;
  private string description;
  private int pages;
  private bool prepopulation;
  private bool encrypted;
  List<FormWidget> widgets;

  public FormConfig(string dtConfigFile)
  {
    appserverConfig = new XmlDocument();
    appserverConfig.Load(dtConfigFile);
    ParseConfig(appserverConfig);
  }

  private void ParseConfig(XmlDocument configNode)
  {
    // The type is Unique when the element is missing or its text is anything other than exactly
    // "copied". encrypted stays false unless the attribute is exactly "true".
    patternType = ProcessingConfig.PatternType.Unique;
    XmlElement patternTypeXml = (XmlElement)configNode.SelectSingleNode("//PatternType");
    if (patternTypeXml != null)
    {
      patternType = (patternTypeXml.InnerText == "copied")
        ? ProcessingConfig.PatternType.Copied
        : ProcessingConfig.PatternType.Unique;

      if (patternTypeXml.Attributes["encrypted"] != null)
      {
        encrypted = patternTypeXml.Attributes["encrypted"].Value == "true";
      }
    }

    // Sizes are parsed with the invariant culture, so "595.5" reads the same on every machine; a
    // missing element leaves 0.
    width = 0;
    XmlElement widthXml = (XmlElement)configNode.SelectSingleNode("//Width");
    if (widthXml != null)
    {
      width = Double.Parse(widthXml.InnerText, CultureInfo.InvariantCulture);
    }
    height = 0;
    XmlElement heightXml = (XmlElement)configNode.SelectSingleNode("//Height");
    if (heightXml != null)
    {
      height = Double.Parse(heightXml.InnerText, CultureInfo.InvariantCulture);
    }

    XmlElement nameXml = (XmlElement)configNode.SelectSingleNode("//Name");
    if (nameXml != null)
    {
      this.description = nameXml.InnerText.Trim();
    }

    XmlElement pagesXml = (XmlElement)configNode.SelectSingleNode("//Pages");
    if (pagesXml != null)
    {
      // Parsed as a short, so values over 32767 throw. A missing element leaves 0 pages, and then
      // CreateEvmetixDoc adds no pages for the form.
      this.pages = short.Parse(pagesXml.InnerText);
    }

    // Check root element for indication of prepopulated forms
    XmlElement root = configNode.DocumentElement;
    prepopulation = (root.Attributes["prepop"] != null) &&
      (root.Attributes["prepop"].Value == "true");

    XmlNodeList widgetNodes = configNode.SelectNodes("//Widget");
    widgets = new List<FormWidget>();
    for (int i = 0; i < widgetNodes.Count; i++)
    {
      // Widgets keep document order, which decides which widget GetWidget returns when names
      // repeat and the order in which pages are filled.
      widgets.Add(new FormWidget(widgetNodes[i]));
    }
  }

  public XmlDocument FormXML
  {
    get
    {
      return this.appserverConfig;
    }
  }

  public ProcessingConfig.PatternType PatternType
  {
    get
    {
      return patternType;
    }
  }

  public double Width
  {
    get
    {
      return width;
    }
  }

  public double Height
  {
    get
    {
      return height;
    }
  }


  public string Description
  {
    get
    {
      return description;
    }
  }

  public int Pages
  {
    get
    {
      return pages;
    }
    set
    {
      pages = value;
    }
  }

  public bool Prepopulation
  {
    get
    {
      return prepopulation;
    }
  }

  public bool Encrypted
  {
    get
    {
      return encrypted;
    }
  }

  public void AddWidget(FormWidget widget)
  {
    widgets.Add(widget);
  }

  /// <summary>
  /// Builds a new array on every read, so changes to it do not affect the form.
  /// </summary>
  public FormWidget[] PrepopWidgets
  {
    get
    {
      ArrayList prepopWidgets = new ArrayList();
      foreach (FormWidget widget in widgets)
      {
        if (widget.Prepop)
        {
          prepopWidgets.Add(widget);
        }
      }
      return (FormWidget[])prepopWidgets.ToArray(typeof(FormWidget));
    }

  }

  /// <summary>
  /// Compares names exactly and returns the first match, or null when there is none.
  /// </summary>
  public FormWidget GetWidget(string name)
  {
    foreach (FormWidget widget in widgets)
    {
      if (widget.Name.Equals(name))
      {
        return widget;
      }
    }
    return null;
  }

  public FormWidget[] GetPrepopWidgetsOnPage(int page)
  {
    FormWidget[] pageWidgets = this.GetWidgetsOnPage(page);
    ArrayList prepopWidgets = new ArrayList();
    foreach (FormWidget widget in pageWidgets)
    {
      if (widget.Prepop)
      {
        prepopWidgets.Add(widget);
      }
    }
    return (FormWidget[])prepopWidgets.ToArray(typeof(FormWidget));
  }

  /// <summary>
  /// Matches the page number exactly as the widget stores it; CreateEvmetixDoc passes the page
  /// index plus one, so the numbers it looks up start at 1.
  /// </summary>
  public FormWidget[] GetWidgetsOnPage(int page)
  {
    ArrayList widgetsForPage = new ArrayList();
    foreach (FormWidget widget in widgets)
    {
      if (widget.Page == page)
      {
        widgetsForPage.Add(widget);
      }
    }
    return (FormWidget[])widgetsForPage.ToArray(typeof(FormWidget));
  }

  public FormWidget[] GetPidgetsOnPage(int page)
  {
    FormWidget[] pageWidgets = this.GetWidgetsOnPage(page);
    ArrayList pidgetsForPage = new ArrayList();
    foreach (FormWidget widget in pageWidgets)
    {
      if (widget.IsPidget())
        pidgetsForPage.Add(widget);
    }
    return (FormWidget[])pidgetsForPage.ToArray(typeof(FormWidget));
  }
}
}
