namespace NPapgen.Evmetix.Common
{
	public enum GAPAT_ERROR : short
	{
		///<summary>
		///the dotcode type is undefined or the size of a stylo setting is not 0,1,2 or the bitmap color separation ends up in an unknown state 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("The dotcode type is undefined or the size of a stylo setting is not 0,1,2 or the bitmap color separation ends up in an unknown state")]
		UNSPEC_ERROR = -1,
	
		///<summary>
		///the number of parameters into gapat is less than 1 (it always requires atleast an input file. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("The number of parameters into gapat is less than 1 (it always requires atleast an input file.")]
		INPUT_SWITCH_ERROR = -2,
	
		///<summary> 
		///allocation of memory for XML parser fails for some reason. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("allocation of memory for XML parser fails for some reason.")]
		OUT_OF_MEMORY_ERROR = -3,
	
		///<summary> 
		///a required GAPAT include file for color separation or other prolog files fails to open (this might occur if GAPATHOME is not set. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("a required GAPAT include file for color separation or other prolog files fails to open (this might occur if GAPATHOME is not set.")]
		FILE_NOT_FOUND = -4,	

		///<summary> 
		///the file in image include does not exist (fopen fails) or the rendered image used in bw color separation fails to open or the input or output file to GAPAT fails to exist or a read or write to an XML file fails for some reason. This applies to xml with background generation information and general xml input or the output background image could not be created or the bitmap separation intermediate file could not be opened 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("the file in image include does not exist (fopen fails) or the rendered image used in bw color separation fails to open or the input or output file to GAPAT fails to exist or a read or write to an XML file fails for some reason. This applies to xml with background generation information and general xml input or the output background image could not be created or the bitmap separation intermediate file could not be opened")]
		IO_ERROR = -5,	
	
		///<summary> 
		///XML parsing fails because of malformed XML file. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("XML parsing fails because of malformed XML file.")]
		XML_PARSE_ERROR = -6,
		///<summary> 
		///the dot rendered triggered with -d switch is unknown. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("the dot rendered triggered with -d switch is unknown.")]
		UNKNOWN_DOT_RENDERER = -7,
		///<summary> 
		///the version specified in the gapat document > gapat version executing document. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("the version specified in the gapat document > gapat version executing document.")]
		OBSOLETE_GAPAT_VERSION = -8,

		///<summary> 
		///a param in table command is missing. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("a param in table command is missing.")]
		GRID_PARAM_MISSING = -9,
		
		///<summary> 
		///an included file in the xml include tree fails to pars. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("an included file in the xml include tree fails to pars.")]
		TEMPLATE_XML_INCLUDE_ERROR = -10,

		///<summary> 
		///GAPAT fails to read an included file (fopen fails). 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT fails to read an included file (fopen fails).")]
		TEMPLATE_XML_FILE_NOT_FOUND = -11,
		///<summary> 
		///GAPAT tries to access an unknown pattern segment. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT tries to access an unknown pattern segment.")]
		TEMPLATE_XML_ERROR = -12,
		
		///<summary> 
		///the specified encoding format for background images is unknown. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("the specified encoding format for background images is unknown.")]
		UNRECOGNIZED_IMAGE_ENCODER = -13,
	
		///<summary> 
		///number of pages in the GAPAT document exceeds maximum number of pages (4096) 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("number of pages in the GAPAT document exceeds maximum number of pages (4096).")]
		EXCEEDED_MAX_PAGES = -14,

		///<summary> 
		///GAPAT fails to read the license file. (GAPATHOME might be wrong).
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT fails to read the license file. (GAPATHOME might be wrong).")]
		LICENSE_FILE_NOT_FOUND = -15,
		///<summary> 
		///license is invalid. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("license is invalid.")]
		INVALID_LICENSE = -16,
		///<summary> 
		///license expired. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("license expired.")]
		LICENSE_EXPIRED = -17,

		///<summary> 
		///user tries to generate pattern outside license rectangle(s). 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("user tries to generate pattern outside license rectangle(s).")]
		NO_LICENSE_FOR_PATTERN = -18,
		///<summary> 
		///Image conversion error 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Image conversion error.")]
		IMAGE_CONVERSION_ERROR = -19,

		///<summary> 
		///reading the ascii hex payload in a DC data command gives invalid data (not hex values). 

		/// </summary>
		[System.ComponentModel.DescriptionAttribute("reading the ascii hex payload in a DC data command gives invalid data (not hex values).")]


		DC_ERROR_IN_DATA = -20,
		///<summary> 
		///a dotcode extends outside the pattern matrix covering the page. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("a dotcode extends outside the pattern matrix covering the page.")]
		DC_OUT_OF_PAGE = -21,


		///<summary> 
		///GAPAT fails to find a pidget group or pidget in its templates. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT fails to find a pidget group or pidget in its templates.")]
		PAPER_ELEMENT_NOT_FOUND = -22,
		
		///<summary> 
		///GAPAT gets an illegal page adress. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT gets an illegal page adress.")]
		ILLEGAL_PAPER_ADRESS = -23,

		///<summary> 
		///GAPAT runs out of maximum number of forms (with -f switch) (16384) 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("GAPAT runs out of maximum number of forms (with -f switch) (16384).")]
		OUT_OF_FORMS = -24,

		///<summary> 
		///stroke tags payload is in the wrong format. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("stroke tags payload is in the wrong format.")]
		ERROR_IN_STROKE_PAYLOAD = -25,

		///<summary> 
		///Windows call to get printers failed 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Windows call to get printers failed.")]
		ERROR_GETTING_PRINTERS = -26,

		///<summary> 
		///Windows printing failed 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Windows printing failed.")]
		ERROR_PRINTING_FAILED= -27,

		///<summary> 
		///UTF-8 input in text tag does not conform with UTF-8 encoding scheme.
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("UTF-8 input in text tag does not conform with UTF-8 encoding scheme.")]
		ERROR_UTF8_CONVERSION_FAILED= -28,

		///<summary> 
		///$GAPATHOME must point to GAPAT root directory. 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("$GAPATHOME must point to GAPAT root directory.")]
		ERROR_HOME_MISSING = -29,

		///<summary> 
		///Document needs to start with gapat or document/pattern
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Document needs to start with gapat or document/pattern.")]
		UNKNOWN_DOCUMENT_FORMAT = -30,

		///<summary> 
		///-# option is specified with an instance range wich is disjunct from the range available in the document.
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("-# option is specified with an instance range wich is disjunct from the range available in the document.")]
		COPY_OUT_OF_RANGE = -31,

		///<summary> 
		///Error somewhere in the DPD file.
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Error somewhere in the DPD file.")]
		ERROR_PARSING_AFD_FILE  = -32,

		///<summary> 
		///A GFX file reffers to a shape id that does not exist
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("A GFX file reffers to a shape id that does not exist.")]
		SHAPE_MISSING = -33,

		///<summary> 
		///Nup error
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Nup error.")]
		NUP_ERROR = -34,
		///<summary> 
		///Printer profile not found
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Printer profile not found.")]
		PRINTERPROFILE_NOT_FOUND = -35,
		///<summary> 
		///Syntax error in printer profile
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Syntax error in printer profile.")]
		PRINTERPROFILE_SYNTAX_ERROR = -36,

		///<summary> 
		///Invalid PDL
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Invalid PDL.")]
		INVALID_PDL = -37,

		///<summary> 
		///One or more pattern areas are outside the pattern space given by the license(s) (limit: pattern areas cn not cross page address ranges bordes - can only happen if more than one license or the license contains holes )
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("One or more pattern areas are outside the pattern space given by the license(s).(Limits: Pattern areas cn not cross page address ranges bordes - can only\thappen if more than one license or the license contains holes.).")]
		PATTERN_OUTSIDE_LICENSE = -38,

		///<summary> 
		///a page / pages in a page range or eps page select is outside the doc range
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("a page / pages in a page range or eps page select is outside the doc range.")]
		PAGE_OUTSIDE_DOC_RANGE = -39,

		///<summary> 
		///Creation of class instance has failed due to papgen.dll returned null
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Creation of class instance has failed due to papgen.dll returned null.")]
		CREATION_FAILED = 1,

		///<summary> 
		///Page with requested address is not found 
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Page with requested address is not found .")]
		PAGE_NOT_FOUND = 2,

		///<summary> 
		///Specified argument handling is not supported
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("Specified argument handling is not supported.")]
		NOT_SUPPORTED = 3,

		///<summary> 
		///There are no more pages in current book
		/// </summary>
		[System.ComponentModel.DescriptionAttribute("There are no more pages in current book.")]
		OUT_OF_PAGES_BOOK = 4
}
}
