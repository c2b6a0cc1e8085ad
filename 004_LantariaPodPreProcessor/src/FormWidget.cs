using System;
using System.Globalization;
using System.Xml;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This class contais all the information neccessary for a widget. This information 
	/// can be obtained from the concent of a form configuration file.
	/// </summary>
	public class FormWidget
	{
		//Widget type names
		public const string TYPE_TEXTFIELD = "textfield";
		public const string TYPE_TEXTFIELDMULTI = "textfieldmulti";
		public const string TYPE_BOXED = "boxed";
		public const string TYPE_CHECKBOX = "checkbox";
		public const string TYPE_IMAGE = "image";
		public const string TYPE_SENDBOX = "sendpidget";
		public const string TYPE_STARTBOX = "startpidget";
		public const string TYPE_BARCODEBOX = "barcodepidget";
		public const string TYPE_ANOTOSTATEMENT = "anotostatement";
		public const string TYPE_HIDE_PATTERN = "hidepattern";
		public const string TYPE_DRAWINGAREA = "drawingarea";
		public const string TYPE_SIGNATURE = "signature";

		public const string GZIP = "gzip";

		string type, name;

		int boxes = 1;

		CultureInfo ci;

		float top, left, width = 0f, height = 0f;
		bool prepop;

		float topOffset = 0;
		float leftOffset = 0;

		string font;
		float fontSize;
		float lineSpacing;
		string defaultText = "";

		string fontStyle = "";

		int page = 1;

		bool selected = false;
		bool sendToPc;

		string checkedValue;

		string group;

		string compression = GZIP;

		string[] requiredAttributes = { "type", "name", "top", "left" };

		/// <summary>
		/// Constructor - parses XML data and initialzes this instace 
		/// </summary>
		/// <param name="widgetNode">XML representing the widget settings</param>  
		public FormWidget(XmlNode widgetNode)
		{
			AssertHasRequiredAttributes(widgetNode);
			ParseWidgetXML(widgetNode);
		}

		/// <summary>
		/// Extracts and sets required attributes from a XML node
		/// </summary>
		/// <param name="widgetNode">XML node containing attributes</param>
		void AssertHasRequiredAttributes(XmlNode widgetNode)
		{

			foreach (String attribute in requiredAttributes)
			{
				if (widgetNode.Attributes.GetNamedItem(attribute) == null)
				{
					throw new Exception("Missing required attribute:" + attribute);
				}
			}
		}

		void ParseWidgetXML(XmlNode widgetNode)
		{
			ci = new CultureInfo("en-US");

			if (widgetNode.Attributes.GetNamedItem("type") != null)
			{
				this.type = widgetNode.Attributes["type"].Value;
			}


			if (widgetNode.Attributes.GetNamedItem("name") != null)
			{
				this.name = widgetNode.Attributes["name"].Value;
			}

			if (widgetNode.Attributes.GetNamedItem("boxes") != null)
			{
				this.boxes = int.Parse(widgetNode.Attributes["boxes"].Value);
			}

			if (widgetNode.Attributes.GetNamedItem("page") != null)
			{
				this.page = int.Parse(widgetNode.Attributes["page"].Value);
			}

			if (widgetNode.Attributes.GetNamedItem("top") != null)
			{
				this.top = float.Parse(getAttribute(widgetNode, "top", "0"), ci);
			}

			if (widgetNode.Attributes.GetNamedItem("left") != null)
			{
				this.left = float.Parse(getAttribute(widgetNode, "left", "0"), ci);
			}

			if (widgetNode.Attributes.GetNamedItem("width") != null)
			{
				this.width = float.Parse(getAttribute(widgetNode, "width", "0"), ci);
			}

			if (widgetNode.Attributes.GetNamedItem("height") != null)
			{
				this.height = float.Parse(getAttribute(widgetNode, "height", "0"), ci);
			}

			// a flag that is given is set to its value, also when a merge turns it off
			if (widgetNode.Attributes.GetNamedItem("prepop") != null)
			{
				this.prepop = getAttribute(widgetNode, "prepop", "false") == "true";
			}

			if (widgetNode.Attributes.GetNamedItem("selected") != null)
			{
				this.selected = getAttribute(widgetNode, "selected", "false") == "true";
			}

			if (widgetNode.Attributes.GetNamedItem("sendToPc") != null)
			{
				this.sendToPc = getAttribute(widgetNode, "sendToPc", "false") == "true";
			}

			if (this.type == TYPE_ANOTOSTATEMENT)
			{
				this.width = 43f;
				this.height = 6f;
			}

			if (this.type == TYPE_CHECKBOX)
			{
				// sets group and checked value if not "" and null respectively
				if (widgetNode.Attributes.GetNamedItem("group") != null)
				{
					this.group = getAttribute(widgetNode, "group", "");
				}

				if (widgetNode.Attributes.GetNamedItem("checkedvalue") != null)
				{
					this.checkedValue = getAttribute(widgetNode, "checkedvalue", "true");
				}

			}

			if (this.type == TYPE_IMAGE)
			{
				if (widgetNode.Attributes.GetNamedItem("compression") != null)
				{
					this.compression = getAttribute(widgetNode, "compression", GZIP);
				}

			}

			if (widgetNode.Attributes.GetNamedItem("offsetX") != null)
			{
				this.leftOffset = float.Parse(getAttribute(widgetNode, "offsetX", "0"), ci);
			}

			if (widgetNode.Attributes.GetNamedItem("offsetY") != null)
			{
				this.topOffset = float.Parse(getAttribute(widgetNode, "offsetY", "0"), ci);
			}
			if (widgetNode.Attributes.GetNamedItem("font") != null)
			{
				this.font = getAttribute(widgetNode, "font", "Helvetica");
			}

			if (widgetNode.Attributes.GetNamedItem("fontSize") != null)
			{
				this.fontSize = float.Parse(getAttribute(widgetNode, "fontSize", "12"), ci);
			}

			if (widgetNode.Attributes.GetNamedItem("fontStyle") != null)
			{
				this.fontStyle = getAttribute(widgetNode, "fontStyle", "");
			}

			if (widgetNode.Attributes.GetNamedItem("lineSpacing") != null)
			{
				this.lineSpacing = float.Parse(getAttribute(widgetNode, "lineSpacing", "20"), ci);
			}

			// defaults to ""
			if (widgetNode.Attributes.GetNamedItem("defaultText") != null)
			{
				this.defaultText = getAttribute(widgetNode, "defaultText", "");
			}
		}
		/// <summary>
		/// Updates this instance by parsing new xmlnode data
		/// </summary>
		/// <param name="otherWidgetXML">The XML data to parse</param>
		public void Merge(XmlNode otherWidgetXML)
		{
			ParseWidgetXML(otherWidgetXML);
		}

		/// <summary>
		/// Helper method for parsing attributes
		/// </summary>
		/// <param name="widgetNode">the node for the widget to look for the attribute in</param>
		/// <param name="attribute">the attribute to look for</param>
		/// <param name="defaultValue">value to return if the attribute has not been set or is null</param>
		string getAttribute(XmlNode widgetNode, String attribute, String defaultValue)
		{
			// The comparison with null should be obsolete since it is tested for already in the calling methods
			if (widgetNode.Attributes[attribute] != null && widgetNode.Attributes[attribute].Value != null)
			{
				return widgetNode.Attributes[attribute].Value;
			}

			return defaultValue;
		}

		//Accessors

		public String Type
		{
			get { return type; }
		}

		/// <summary>
		/// Returns the default value for the widget depending on the widget type.
		/// defaultText for TYPE_TEXTFIELD and TYPE_BOXED
		/// "false" for TYPE_CHECKBOX or "" for TYPE_IMAGE, TYPE_DRAWINGAREA,
		/// TYPE_SIGNATURE and the pidget, statement and hide-pattern types.
		/// </summary>
		public String Value
		{
			get
			{
				switch (type)
				{
					case TYPE_TEXTFIELD:
					case TYPE_BOXED:
					case TYPE_TEXTFIELDMULTI:
						return defaultText;
					case TYPE_CHECKBOX:
						return selected ? "true" : "false";
					case TYPE_IMAGE:
					case TYPE_DRAWINGAREA:
					case TYPE_SIGNATURE:
					case TYPE_SENDBOX:
					case TYPE_STARTBOX:
					case TYPE_BARCODEBOX:
					case TYPE_ANOTOSTATEMENT:
					case TYPE_HIDE_PATTERN:
						return "";
					default:
						throw new Exception("Unknown widget type: " + type);
				}
			}
		}

		public bool IsPidget()
		{
			if (type == TYPE_STARTBOX || type == TYPE_BARCODEBOX || type == TYPE_SENDBOX)
			{
				return true;
			}
			return false;
		}
		public String Name
		{
			get { return name; }
		}

		public float Top
		{
			get { return top; }
		}

		public float Left
		{
			get { return left; }
		}

		public float Width
		{
			get { return width; }
		}

		public float Height
		{
			get { return height; }
		}

		public int Boxes
		{
			get { return boxes; }
		}
		public bool Prepop
		{
			get { return prepop; }
		}

		public float TopOffset
		{
			get { return topOffset; }
		}

		public float LeftOffset
		{
			get { return leftOffset; }
		}

		public float FontSize
		{
			get { return fontSize; }
		}

		public float LineSpacing
		{
			get { return lineSpacing; }
		}

		public String FontStyle
		{
			get { return fontStyle; }
		}

		public int Page
		{
			get { return page; }
		}

		public bool SendToPc
		{
			get { return sendToPc; }
		}

		public string Font
		{
			get
			{
				// checks if it is a PostScript font, if so it converts it to iText font
				if (FontMapper.IsPSFont(font))
				{
					return FontMapper.MapPSToItextFontName(font);
				}
				else
				{
					return font;
				}
			}
		}

		public String Compression
		{
			get { return compression; }
		}
		/// <summary>
		/// Returns the 'group' of a checkbox widget
		/// </summary>
		public string Group
		{
			get { return group; }
		}
		/// <summary>
		/// Returns the 'value' of a checkbox widget
		/// </summary>
		public string CheckedValue
		{
			get
			{
				if (type != TYPE_CHECKBOX)
				{
					throw new Exception("Widget type " + type + " does not have a CheckedValue");
				}
				return checkedValue;
			}
		}

		public override string ToString()
		{
			return Name + " (" + Page + ") " + Value;
		}
	}
}
