using System;
using System.Collections;
using log4net;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Lantaria.Pod.PreProcessor.PapgenApi;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This class converts input PDF to output PS
	/// </summary>
	class PsGenerator : IProcessor
	{
		#region Object Properties

		private ILog logger;
		public ILog Logger
		{
			set { logger = value; }
		}

		private TempFileService tempFileService;
		public TempFileService TmpFileService
		{
			set { tempFileService = value; }
		}


		private IPatternManager patMgr;
		public IPatternManager PatternManager
		{
			set { patMgr = value; }
		}

		bool debugMode;
		public bool DebugMode
		{
			set { debugMode = value; }
		}

		#endregion


		Hashtable lastUsedLicenseTable = new Hashtable();

		CultureInfo cultureInfo = new CultureInfo("en-US");

		public PsGenerator()
		{
			FontFactory.RegisterDirectory(Environment.GetEnvironmentVariable("SystemRoot")
				+ "/Fonts/");
		}

		/// <summary>
		/// Generate PS file from PDF
		/// </summary>
		/// <param name="job">processing job</param>
		public void Process(ProcessingJob job)
		{
			logger.Debug("PsGenerator::Process, Start. jobId: " + job.JobId);

			JobDataMap[] jobDataMaps = (JobDataMap[])job.GetObjectProperty("JobData");

			bool useBuiltInPidgetGraphics = job.GetBoolProperty("UseBuiltInPidgetGraphics", false);

			if (job.GenerateOverlay)
			{
				try
				{
					GenerateOverlayFiles(job);
				}
				catch (Exception e)
				{
					logger.Error("PsGenerator::Process, Failed creating overlay files: " +
						e.Message + "\n" + e.StackTrace);
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					return;
				}
			}

			if (!job.HasProperty("PrintPsFile") || !File.Exists(job.GetStringProperty("PrintPsFile")))
			{
				// Allocate output PS file name
				string outputPsFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
				try
				{
					// Create PS file for printing
					EvmetixPsGenerator evmetixPsGenerator = new EvmetixPsGenerator(logger, tempFileService, patMgr, debugMode);
					evmetixPsGenerator.CreatePs(
                        job,
						job.GetStringArrayProperty("BackgroundEpsFiles"),
						job.PatternIds,
						outputPsFile,
						jobDataMaps,
						job.PaperPrintCode,
						useBuiltInPidgetGraphics);
				}
				catch (Exception e)
				{
					logger.Error("PsGenerator::Process, Exception calling CreatePrintPs(): " + e.Message + "\n" + e.StackTrace);
					job.Status = ProcessingJob.JobStatus.RETRY_LATER;
					return;
				}

				job.SetProperty("PrintPsFile", outputPsFile);
			}
			else
			{
				logger.Debug("PsGenerator::Process(), PrintPsFile property was already set, no need to re-generate file.");
			}
			logger.Debug("PsGenerator::Process, End! jobId: " + job.JobId);
		}

		/// <summary>
		/// Add "X" for checkbox field
		/// </summary>
		/// <param name="pdfCb">PDF content byte</param>
		/// <param name="widget">user-area definition</param>
		/// <param name="xmlFields">prepopulation values</param>
		private void CheckCheckbox(PdfContentByte pdfCb, FormWidget widget, JobDataMap xmlFields, float llx, float lly, float urx, float ury, float lineHeight)
		{
			// Check if the field is checked based on the group/name
			string checkedValue = widget.CheckedValue;

			string choiceFieldName = widget.Name;

			// Check if 'prepopulation value' matches user area group & value, x it out if so
			bool check = false;

			string choiceGroupName = widget.Group;

			if (choiceGroupName != null && !choiceGroupName.Equals(""))
			{
				if (xmlFields.Contains(choiceGroupName) &&
					(string)xmlFields.PrepopValues[choiceGroupName] == checkedValue)
				{
					check = true;
				}
			}
			else
			{
				if (xmlFields.Contains(choiceFieldName) &&
					(string)xmlFields.PrepopValues[choiceFieldName] == checkedValue)
				{
					check = true;
				}
			}

			if (check)
			{
				string strCheckText = "x";

				float fontSize = widget.FontSize;

				Font font = FontFactory.GetFont("Helvetica", "Identity-H", fontSize);

				ColumnText ct = new ColumnText(pdfCb);

				Chunk chunk = new Chunk(strCheckText, font);
				ct.SetSimpleColumn(llx, lly, urx, ury, lineHeight, Element.ALIGN_CENTER);
				ct.AddText(chunk);
				ct.Go();
			}
		}



		/// <summary>
		/// Draw lines from corner to corner of page and box around each user area
		/// </summary>
		/// <param name="job"></param>
		/// <param name="pdfCb">PDF content byte</param>
		/// <param name="pageWidth">width of the page</param>
		/// <param name="pageHeight">height of the page</param>
		/// <param name="pageNum">page number</param>
		private void DrawDebugLines(ProcessingJob job, PdfContentByte pdfCb, float pageWidth, float pageHeight, int pageNum)
		{
			// Add diagonal lines
			pdfCb.SetLineWidth(3);
			pdfCb.SetColorFill(BaseColor.Green);
			pdfCb.MoveTo(0, 0);
			pdfCb.LineTo(pageWidth, pageHeight);
			pdfCb.LineTo(0, pageHeight);
			pdfCb.LineTo(pageWidth, 0);
			pdfCb.LineTo(0, 0);
			pdfCb.Stroke();

			// Add boxes around widgets pages
			FormConfig config = (FormConfig)job.GetObjectProperty("FormConfig");
			FormWidget[] widgets = config.GetWidgetsOnPage(pageNum);

			for (int j = 0; j < widgets.Length; j++)
			{
				float llx;
				float lly;
				float urx, ury;
				float userHeight;
				llx = UnitConversionUtils.ADToPT(widgets[j].Left);
				ury = pageHeight - UnitConversionUtils.ADToPT(widgets[j].Top);
				userHeight = UnitConversionUtils.ADToPT(widgets[j].Height);
				lly = ury - userHeight;
				urx = llx + UnitConversionUtils.ADToPT(widgets[j].Width);

				DrawBoxOutlines(pdfCb, llx, lly, urx, ury);
			}
		}

		/// <summary>
		/// Draw (white) dots in the corners of the page, necessary for pattern extraction
		/// </summary>
		/// <param name="pdfCb">PDF content byte</param>
		/// <param name="width">page width</param>
		/// <param name="height">page height</param>
		private void DrawCornerDots(PdfContentByte pdfCb, float width, float height)
		{
			// Draw small white lines in each corner of the page.
			pdfCb.SetLineWidth(1.0f);
			pdfCb.SetColorStroke(BaseColor.White);
			// Point 0,0
			pdfCb.MoveTo(0, 0);
			pdfCb.LineTo(1, 0);
			pdfCb.Stroke();
			// Point width, 0
			pdfCb.MoveTo(width, 0);
			pdfCb.LineTo(width, 1);
			pdfCb.Stroke();
			// Point width, height
			pdfCb.MoveTo(width, height);
			pdfCb.LineTo(width, height - 1);
			pdfCb.Stroke();
			// Point 0, height
			pdfCb.MoveTo(0, height);
			pdfCb.LineTo(0, height - 1);
			pdfCb.Stroke();
		}

		/// <summary>
		/// Draw outlines of box
		/// </summary>
		/// <param name="pdfCb">PDF content byte</param>
		/// <param name="llx">lower left x</param>
		/// <param name="lly">lower left y</param>
		/// <param name="urx">upper right x</param>
		/// <param name="ury">upper right y</param>
		private void DrawBoxOutlines(PdfContentByte pdfCb, float llx, float lly, float urx,
			float ury)
		{
			pdfCb.SetLineWidth(1);
			pdfCb.SetColorStroke(BaseColor.Green);
			pdfCb.MoveTo(llx, lly);
			pdfCb.LineTo(llx, ury);
			pdfCb.LineTo(urx, ury);
			pdfCb.LineTo(urx, lly);
			pdfCb.LineTo(llx, lly);
			pdfCb.Stroke();
		}

		private int GetFontStyle(string styleName)
		{
			int fontStyle = Font.NORMAL;
			switch (styleName)
			{
				case "":
				case "regular":
				case "normal":
					fontStyle = Font.NORMAL;
					break;
				case "bold":
					fontStyle = Font.BOLD;
					break;
				case "italic":
					fontStyle = Font.ITALIC;
					break;
				case "boldItalic":
					fontStyle = Font.BOLD | Font.ITALIC;
					break;
				default:
					throw new Exception("Unknown font style: " + styleName);
			}
			
			return fontStyle;
		}

		/// <summary>
		/// Create PDF that overlays prepopulated xml-data on top of form.
		/// </summary>
		/// <param name="job">job</param>
		/// <param name="outputFileName">output file</param>
		/// <param name="xmlData">XML data with prepop values</param>
		private void CreateOverlayPDF(ProcessingJob job, string outputFileName, JobDataMap xmlData)
		{
			FormConfig formConfig = (FormConfig)job.GetObjectProperty("FormConfig");
			float pageWidth = (float)formConfig.Width;
			float pageHeight = (float)formConfig.Height;

			Document pdfDoc = new Document(new Rectangle(0, 0, pageWidth, pageHeight));
			PdfWriter pdfWriter = PdfWriter.GetInstance(pdfDoc, new FileStream(outputFileName, FileMode.Create));
			pdfDoc.Open();

			PdfContentByte pdfCb = pdfWriter.DirectContent;
			for (int i = 0; i < formConfig.Pages; i++)
			{
				pdfDoc.NewPage();
				if (debugMode)
				{
					DrawDebugLines(job, pdfCb, pageWidth, pageHeight, i);
				}
				DrawCornerDots(pdfCb, pageWidth, pageHeight);

				FormWidget[] widgets = formConfig.GetPrepopWidgetsOnPage(i + 1);

				for (int j = 0; j < widgets.Length; j++)
				{
					 AddWidgetToOverlayPDF(xmlData, pageHeight, pdfDoc, pdfCb, widgets[j]);
				}
			}
			logger.Debug("PsGenerator::CreateOverlayPS(), starting creating overlay PDF");
			pdfDoc.Close();
		}

		private void AddWidgetToOverlayPDF(JobDataMap xmlData, float pageHeight, 
			Document pdfDoc, PdfContentByte pdfCb, FormWidget widget)
		{
			string fieldId = widget.Name;

			float offsetX = widget.LeftOffset;
			float offsetY = widget.TopOffset;

			//Process the "user area"
			float llx;
			float lly;
			float urx, ury;
			float userHeight;

			llx = UnitConversionUtils.ADToPT(widget.Left);
			ury = pageHeight - UnitConversionUtils.ADToPT(widget.Top);
			userHeight = UnitConversionUtils.ADToPT(widget.Height);
			lly = ury - userHeight;
			urx = llx + UnitConversionUtils.ADToPT(widget.Width);

			if (debugMode)
			{
				DrawBoxOutlines(pdfCb, llx, lly, urx, ury);
			}

			// Get value to render
			string value = xmlData.GetValue(fieldId, fieldId);

			float lineHeight = (float)Math.Round((decimal)UnitConversionUtils.ADToPT(widget.LineSpacing), 1);

			offsetY = UnitConversionUtils.ADToPT(offsetY) / 1.2f;
			offsetX = UnitConversionUtils.ADToPT(offsetX) / 1.2f;

			int numBoxes = widget.Boxes;

			if (debugMode)
			{
				pdfCb.SetColorFill(BaseColor.Red);
			}

			switch (widget.Type)
			{
				case "hidepattern":
				case "textfield":
				case "textfieldmulti":
					if (xmlData.Contains(fieldId))
					{
						int style = GetFontStyle(widget.FontStyle);

						Font font = FontFactory.GetFont(widget.Font, "Identity-H",
										widget.FontSize, style);

						logger.Debug("PsGenerator::CreateOverlayPS(), adding text '" + value + "' with font '" + font.Familyname 
							+ "' to field '"+ fieldId + "'");

						ColumnText ct = new ColumnText(pdfCb);
						Phrase phrase = new Phrase(value, font);

						ct.SetSimpleColumn(llx + offsetX, lly, urx, ury - offsetY, lineHeight, Element.ALIGN_LEFT);
						ct.AddText(phrase);
						ct.Go();
					}
					break;
				case "boxed":
					if (xmlData.Contains(fieldId))
					{
						logger.Debug("PsGenerator::CreateOverlay(), Adding " + value + " to field "
							+ fieldId);

						Font font = FontFactory.GetFont(widget.Font, "Identity-H",
										widget.FontSize, Font.NORMAL);

						Chunk chunk;

						float boxWidth = (urx - llx) / numBoxes;
						for (int characterIndex = 0; characterIndex < numBoxes && characterIndex < value.Length; characterIndex++)
						{
							ColumnText ct = new ColumnText(pdfCb);
							chunk = new Chunk(value[characterIndex], font);
							
							if (debugMode)
							{
								pdfCb.SetLineWidth(1);
								pdfCb.SetColorStroke(BaseColor.Cyan);
								pdfCb.MoveTo(llx + characterIndex * boxWidth, ury);
								pdfCb.LineTo(llx + characterIndex * boxWidth, lly);
								pdfCb.Stroke();
							}

							ct.SetSimpleColumn(llx + characterIndex * boxWidth, lly, 
								llx + (characterIndex + 1) * boxWidth, ury - offsetY, lineHeight, Element.ALIGN_CENTER);

							ct.AddText(chunk);
							ct.Go();
						}
					}
					break;
				case "checkbox":
					CheckCheckbox(pdfCb, widget, xmlData, llx, lly, urx, ury - offsetY, lineHeight);
					break;
				case "image":
					if (xmlData.Contains(fieldId))
					{
						byte[] compressedImageBytes = Convert.FromBase64String(xmlData.GetValue(fieldId));
						byte[] rawImageBytes = compressedImageBytes;
						if (widget.Compression == "gzip")
						{
							rawImageBytes = ZipUtils.GZipExtractBytes(compressedImageBytes);
						}

						Image imageInstance = Image.GetInstance(rawImageBytes);
						imageInstance.SetAbsolutePosition(llx, lly);
						imageInstance.ScaleToFit(urx - llx, ury - lly);
						pdfDoc.Add(imageInstance);
					}
					break;
				default:
					throw new Exception("Unsupported user area type: '" + widget.Type + "'");
			}
		}

		/// <summary>
		/// Create PS file
		/// </summary>
		/// <param name="job">job</param>
		/// <param name="pageWidth">width of the page (pt)</param>
		/// <param name="pageHeight">height of the page (pt)</param>
		/// <param name="widgets">array of widgets</param>
		/// <param name="outputFileName">file name for put PS file</param>
		/// <param name="xmlData">XML data with prepop values</param>
		/// <param name="pageNum">page number</param>
		private void CreateOverlayPS(ProcessingJob job, float pageWidth, float pageHeight, 
			FormWidget[] widgets, string outputFileName, JobDataMap xmlData, int pageNum)
		{
			// Set up temp. paper
			string pdfLayerFn = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-overlay.pdf");

			logger.Debug("PsGenerator::CreateOverlayPS(), starting converting PDF to EPS");
			PdfUtils.PdfToPS2PS(pdfLayerFn, outputFileName);
			logger.Debug("PsGenerator::CreateOverlayPS(), done creating overlay");
		}


		/// <summary>
		/// Create PDF overlay files (PDF + EPS).
		/// </summary>
		/// <param name="job">current job</param>
		private void GenerateOverlayFiles(ProcessingJob job)
		{
			JobDataMap[] jobDataMaps = (JobDataMap[])job.GetObjectProperty("JobData");
			FormConfig formConfig = (FormConfig)job.GetObjectProperty("FormConfig");

			string[] patternIds = job.PatternIds;

			for (int patternIndex = 0; patternIndex < patternIds.Length; patternIndex++)
			{
				string patternId = patternIds[patternIndex];

				JobDataMap currentJobDataMap;
				if(job.NumCopies > 1) 
				{
					currentJobDataMap = job.PrepopDocuments[0];
				}
				else
				{
					currentJobDataMap = job.PrepopDocuments[patternIndex];
				}


				#region PDF

				// Step 1: PDF

				string tempPDFFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-overlay.pdf");

				// Create PDF with prepopulation "overlay"
				CreateOverlayPDF(job, tempPDFFile, currentJobDataMap);

				// Store PDF file-path on job-obj, by patternId
				job.OverlayPdfFiles[patternId] = tempPDFFile;

				#endregion

				#region PS

				// Step 2: PS-files

				for (int pageNumber = 0; pageNumber < formConfig.Pages; pageNumber++)
				{
					// Allocate temp overlay file name (PS)
					string psOverlayFileName = tempFileService.AllocateFile(job.JobId, job.ConfigName,
						"-overlay_" + pageNumber + ".eps");

					logger.Debug("PsGenerator::GenerateOverlayFiles(), starting converting PDF to EPS");
					PdfUtils.PdfToPS2PS(tempPDFFile, psOverlayFileName, pageNumber + 1);
					logger.Debug("PsGenerator::GenerateOverlayFiles(), done creating overlay");

					// Store PS file-path on job-obj, by patternId
					if (!job.OverlayFiles.ContainsKey(patternId))
					{
						job.OverlayFiles[patternId] = new string[formConfig.Pages];
					}

					((string[])job.OverlayFiles[patternId])[pageNumber] = psOverlayFileName;

				}

				#endregion
			}
		}
	}
}
