using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Post Script Doctor is a tool that modifies ghostscript generated 
	/// post script to be used for pidget applications. It operates on 
	/// the output of ghostscript, and fixes  broken features for pidget use, 
	/// for instance it remove page package instructions which only sould 
	/// be used at the end of a page.
	/// </summary>
	public class PsDoctor
	{

		private const string SAVE = "save %psjoin\n";
		private const string RESTORE = "restore %psjoin\n";

		private bool force_save;
		private bool dont_strip;
		private CultureInfo cultureInfo;

		public PsDoctor()
		{
			cultureInfo = new CultureInfo("en-US");
		}
		/// <summary>
		/// Removes all occurrences of showpage
		/// </summary>
		/// <param name="filePath"></param>
		public void StripShowPage(string filePath)
		{
			string regex = "\\sshowpage\\s";
			string replaceString = "\n% I removed s h o w p a g e \n";

			string output;
			using (StreamReader file = new StreamReader(filePath))
			{
				output = file.ReadToEnd();
			}

			output = Regex.Replace(output, regex, replaceString);

			using (StreamWriter outwriter = new StreamWriter(filePath))
			{
				outwriter.Write(output);
			}
		}

		/// <summary>
		/// Joins a collection of post scripts.
		/// </summary>
		/// <param name="psFiles">Post scripts to join</param>
		/// <param name="outputPath">Path to store the resulting file.</param>
		public void JoinOffsetFile(ArrayList psFiles, string outputPath)
		{
			using (StreamWriter outFile = new StreamWriter(outputPath))
			{
				//iterate over all post scripts
				for (int i = 0; i < psFiles.Count; i++)
				{
					using (StreamReader inFile = new StreamReader((string)psFiles[i]))
					{
						string line = null;
						while ((line = inFile.ReadLine()) != null)
						{
							outFile.Write(line + "\n");

						}
					}
				}
			}
		}

		/// <summary>
		/// Adds a comment after line containing %%EndComments
		/// </summary>
		/// <param name="psFile">post script to modify</param>
		/// <param name="outputPath">output path for modified post script</param>
		/// <param name="comment">comment to add</param>
		public void AddComment(string psFile, string outputPath, string comment)
		{
			bool added = false;
			using (StreamReader inFile = new StreamReader(psFile))
			{
				using (StreamWriter outFile = new StreamWriter(outputPath))
				{
					string readLine;
					while ((readLine = inFile.ReadLine()) != null)
					{
						if (!added && "%%EndComments".Equals(readLine))
						{
							outFile.WriteLine(comment);
							added = true;
						}
						outFile.WriteLine(readLine);
					}
				}
			}
		}

		/// <summary>
		/// Rotates a post script with 90 degrees to landscape
		/// </summary>
		/// <param name="psFile">Post script file to rotate</param>
		/// <param name="outputPath">Output path to save rotated file to</param>
		public void Rotate(string psFile, string outputPath)
		{
			StreamWriter outFile = new StreamWriter(outputPath);

			//variables
			bool inTrailer = false;
			bool inPageSetup = false;
			string hiresboundingboxString = "";

			StreamReader inFile = new StreamReader(psFile);
			string line = null;
			while ((line = inFile.ReadLine()) != null)
			{
				//handle pagesetup
				if (line.StartsWith("%%Page:"))
				{
					inPageSetup = true;
				}
				if (inPageSetup)
				{
					if (line.StartsWith("%%PageHiResBoundingBox") || line.StartsWith("%%PageBoundingBox"))
					{
						hiresboundingboxString = line;
						outFile.Write(rotateBoundingBoxString(line) + "\n");
						continue;
					}

					else if (line.Trim().StartsWith("/PageSize"))
					{
						outFile.Write(rotatePageSize(line) + "\n");
						continue;
					}
					else if (line == "%%EndPageSetup")
					{
						inPageSetup = false;
						outFile.Write(line + "\n");
						//this is to be ugly...but fast ;)
						int counter = 0;
						while ((line = inFile.ReadLine()) != null && !line.EndsWith("translate") && counter <= 10)
						{
							outFile.Write(line + "\n");
							counter++;
						}
						if (line == null || !line.EndsWith("translate")) throw new Exception("Unable to find translate command - unable to rotate");
						if (hiresboundingboxString == "")
							throw new Exception("PageHiresBoundingBox was not set - unable to rotate");
						string translation;
						translation = createRotatedTranslation(hiresboundingboxString);

						//Write translation

						outFile.Write(translation + "\n");
						continue;
					}
				}

				else if (inTrailer)
				{
					if (line.StartsWith("%%HiResBoundingBox") || line.StartsWith("%%BoundingBox"))
					{
						outFile.Write(rotateBoundingBoxString(line) + "\n");
						continue;
					}
				}
				else if (line.Equals("%%Trailer")) inTrailer = true;
				outFile.Write(line + "\n");
			}
			inFile.Close();
			outFile.Close();
		}

		private string patchBoundingBoxString(string boundingBox, bool rotate)
		{
			string[] values = boundingBox.Split(new char[] { ' ' }, 5);
			if (values.Length != 5) throw new Exception("Unable to patch boundingbox string: " + boundingBox);

			double v1v3 = double.Parse(values[1], cultureInfo) + double.Parse(values[3], cultureInfo);
			double v2v4 = double.Parse(values[2], cultureInfo) + double.Parse(values[4], cultureInfo);

			if (rotate) return String.Join(" ", new string[] { values[0], "0", "0", v2v4.ToString(cultureInfo), v1v3.ToString(cultureInfo) });
			else return String.Join(" ", new string[] { values[0], "0", "0", v1v3.ToString(cultureInfo), v2v4.ToString(cultureInfo) });
		}

		private string rotateBoundingBoxString(string boundingBox)
		{
			string[] values = boundingBox.Split(new char[] { ' ' }, 5);
			if (values.Length != 5) throw new Exception("Unable to patch boundingbox string: " + boundingBox);

			double v1 = double.Parse(values[1], cultureInfo);
			double v2 = double.Parse(values[2], cultureInfo);
			double v3 = double.Parse(values[3], cultureInfo);
			double v4 = double.Parse(values[4], cultureInfo);

			//analysis - in the left corner
			//v1: 0 x at left is 0
			//v2: 0 y at top if 595
			//v3: 324 x at right is 324 (only the top part of the letter)
			//v4: 42 y at top above is 479 (only includes the letter part of the eps)
			//After rotation the following should be true:
			//v1 = 0 x at left is 0
			//v2 = 595 is located where v4 was before = y pos of top of letter
			//v3 = 42 the width of the row
			//v4 = 324 is located where v2 was before = y pos of left part of letter

			return String.Join(" ", new string[] { values[0], values[2], values[1], values[4], values[3] });
		}

		RectangleF getBoundingBox(string boundingBoxString)
		{
			string[] values = boundingBoxString.Split(new char[] { ' ' }, 5);
			if (values.Length != 5) throw new Exception("Unable to parse boundingbox string: " + boundingBoxString);
			float llx = float.Parse(values[1], cultureInfo);
			float lly = float.Parse(values[2], cultureInfo);
			float urx = float.Parse(values[3], cultureInfo);
			float ury = float.Parse(values[4], cultureInfo);

			//llx
			float x = llx;
			//lly
			float y = lly;

			float w = urx - llx;
			float h = ury - lly;

			return new RectangleF(new PointF(x, y), new SizeF(w, h));

		}
		private string rotatePageSize(string pageSize)
		{
			string[] psParts = pageSize.Split(new char[] { '[', ']' }, 3);
			//psParts[0] = "/PageSize"
			string[] sizes = psParts[1].Split(new char[] { ' ' }, 2);
			return psParts[0] + "[" + sizes[1] + " " + sizes[0] + "]" + (psParts.Length > 2 ? psParts[2] : "");
		}

		private string createRotatedTranslation(string pageHiResBoundingBoxString)
		{
			string[] values = pageHiResBoundingBoxString.Split(new char[] { ' ' }, 5);
			if (values.Length != 5) throw new Exception("Unable to rotate translation string: '"
		   + pageHiResBoundingBoxString + "' is not a valid bounding box");

			return values[2] + " " + values[3] + " translate -90 rotate";

		}

	}
}
