namespace Remote
{
	using System;

	[Serializable]
	public class FormApp
	{
		/* Constant for the Pixel to mm converstion.
		 * Based on assumption of 72 DPI rendering of PDF/postscriptt files. 
		 */
		private const double points2mm = 0.352777777777777777777777777777778;

		public const int LETTER_WIDTH = 612;	// dimensions of letter size where 1 Inch = 72 PIXEL/Points
		public const int LETTER_HEIGHT = 792; 
		public const int LEGAL_WIDTH = 612;		// dimensions of  legal size where 1 Inch = 72 PIXEL/Points
		public const int LEGAL_HEIGHT = 1008;
		public const string NONSTANDARD_SIZE = "Non-standard";
		
		/* This property will compare the shorter and longer side
		   of a page to standard sizes
		    and return a string of what the page size is.
		*/
		public string PageSize
		{
			get
			{
				double theWidth = (this.width < this.height) ? this.width : this.height;
				double theHeight = (this.height < this.width) ? this.width : this.height;
				
				string ret = NONSTANDARD_SIZE;
				
				if(  Math.Round(Math.Abs(theWidth - Remote.FormApp.LETTER_WIDTH)) == 0
				  && Math.Round(Math.Abs(theHeight - Remote.FormApp.LETTER_HEIGHT)) == 0 )
				{
					ret = "Letter";
				}
				else if(  Math.Round(Math.Abs(theWidth - Remote.FormApp.LEGAL_WIDTH)) == 0
				       && Math.Round(Math.Abs(theHeight - Remote.FormApp.LEGAL_HEIGHT)) == 0 )
				{
					ret = "Legal";
				}
				else
				{
					// if not computed, then it's possibly an A-size paper. than loop through
					// the possible combination of paper sizes (there are only 7 sizes)
					
					// compute for the max-size of A0
					// A0 = 841 x 1189.
					double maxWidth = Math.Sqrt(Math.Sqrt(2)) * 72000 / 25.4;
					double maxHeight =  maxWidth / Math.Sqrt(2);
					
					for(int i = 0; i <= 6; i++)
					{
						if(  Math.Abs(theWidth - maxHeight) < 3 
						  && Math.Abs(theHeight - maxWidth) < 3)
						{
							ret = "A" + i;	
							break;						
						}
						maxWidth = maxHeight;
						maxHeight = maxHeight / Math.Sqrt(2);
					}
				}
					
				return ret;
			}
		}

		public bool Landscape
		{
			get
			{
				return this.width > this.height;
			}
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Description
		{
			get { return (description == null) && (name != null) ? name : description; }
			set { description = value; }
		}
		
		public int Pages
		{
			get { return pages; }
			set { pages = value; }
		}
		
		public string Version
		{
			get { return version; }
			set { version = value; }
		}
		
		public string PatternType
	    {
	    	get { return patternType;}
	    	set { patternType = value; }
	    }
		
		public string DeviceType
	    {
	    	get { return deviceType;}
	    	set { deviceType = value; }
	    }

		public string Modified
		{
			get { return modified; }
			set { modified = value; }
		}
		
		/// <summary>
		/// Page width in mm; set in px (1px = 1/72 inch), as the field keeps it
		/// </summary>
		public double Width
		{
			get { return this.width * points2mm; }
			set { this.width = value; }
		}

		/// <summary>
		/// Page Height in mm; set in px (1px = 1/72 inch), as the field keeps it
		/// </summary>
		public double Height
		{
			get { return this.height * points2mm; }
			set { this.height = value; }
		}

		private string version;
		private string modified;
		private string description;
		private string name;
		private int pages;
		private string patternType;
		private string deviceType;
		
		/// <summary>
		/// Page width in px (1px = 1/72 inch)
		/// </summary>
		private double width;
		
		/// <summary>
		/// Page height in px (1px = 1/72 inch)
		/// </summary>
		private double height;
	}
}
