/*
 * Static helpers for PDF and PostScript files. Page overlay and concatenation run in-process with
 * iTextSharp. Each conversion builds a quoted command line for a named external converter and
 * hands it to Execute. Execute runs the program, collects its output, and throws if the program
 * writes anything to standard error or exits with a non-zero code. Callers therefore see every
 * failure as an exception, including Win32Exception when the program cannot be started.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Lantaria.Pod.PreProcessor
{
	class PdfUtils
	{
        public static void PdfMergeFiles(String backgroundPdf, String foregroundPdf, String outputPdf)
        {
            iTextSharp.text.pdf.PdfReader bgReader = new iTextSharp.text.pdf.PdfReader(backgroundPdf);
            iTextSharp.text.pdf.PdfReader fgReader = new iTextSharp.text.pdf.PdfReader(foregroundPdf);
            iTextSharp.text.pdf.PdfStamper stamp = new iTextSharp.text.pdf.PdfStamper(bgReader, new FileStream(outputPdf, FileMode.Create));
            int n = bgReader.NumberOfPages;
            try
            {
                // Foreground page i is drawn over background page i for each background page, so
                // the foreground file is expected to have at least as many pages.
                for (int i = 1; i <= n; i++)
                {
                    // The matrix 1,0,0,1,0,0 is the identity, so the foreground page is placed
                    // unscaled at the origin.
                    stamp.GetOverContent(i).AddTemplate(stamp.GetImportedPage(fgReader, i), 1, 0, 0, 1, 0, 0);
                }
            }
            finally
            {
                // Closing the stamper writes the output file; the foreground reader is closed
                // after that because the stamper still reads its imported pages.
                stamp.Close();
                fgReader.Close();
            }
        }

        public static void PS2Pdf(String ps, String pdf, String ps2PdfOptions)
        {
            String program = "ps2pdf13.bat";
            // With ps a.ps, pdf a.pdf and options -dX the arguments are ` -dEPSCrop -dX "a.ps"
            // "a.pdf"`; the quotes keep paths with spaces as one argument each.
            String arguments = " -dEPSCrop " + ps2PdfOptions + " \"" + ps + "\" \"" + pdf + "\"";
            Execute(program, arguments);
        }

        public static void Pdf2Eps(String pdf, String eps, int page)
        {
          // Page 3 becomes "-dFirstPage=3 -dLastPage=3", so exactly one page is converted.
          Pdf2Eps(pdf, eps, "-dFirstPage=" + page + " -dLastPage=" + page);
        }

        public static void Pdf2Eps(String pdf, String eps, String options)
        {
          String program = "gswin32c.exe";
            // The converter reads '#' in -sDEVICE#pswrite and -sOutputFile# as '='.
            String arguments = " -r72 -dEPSCrop -dLanguageLevel=2 -dNOPAUSE -dBATCH -dSAFER -sDEVICE#pswrite " + options + " -q -sOutputFile#\"" + eps + "\" \"" + pdf + "\" ";
            Execute(program, arguments);
        }




        public static void Eps2Pdf(String[] eps, String pdf)
        {
            String prog = "gswin32c";

            String options = "-dEPSCrop -sDEVICE=pdfwrite -dNOPAUSE -dBATCH -dSAFER -sOutputFile=\"" + pdf + "\"";

            // All inputs go into one output file, one after another in array order.
            for (int i = 0; i < eps.Length; i++)
            {
                options += " \"" + eps[i] + "\"";
            }

            Execute(prog, options);
        }

        public static void PdfToPS2PS(String pdf, String ps, int page)
        {
            // Page 3 becomes "-f 3 -l 3", the first and the last page to convert.
            PdfToPS2PS(pdf, ps, "-f " + page + " -l " + page);
        }

        public static void PdfToPS2PS(String pdf, String ps)
        {
            PdfToPS2PS(pdf, ps, "");
        }


        private static void PdfToPS2PS(String pdf, String ps, String converterOptions)
        {
            String program = "pdftops2ps.bat";

            converterOptions += " \"" + pdf + "\" \"" +ps + "\"";

            Execute(program, converterOptions);

               // Execute checks only standard error and the exit code, so the output file is
               // checked too; a missing file raises FileNotFoundException that names it.
               if (!File.Exists(ps)) {
                   throw new FileNotFoundException("PostScript file was not generated. Converter options were: '" + converterOptions + "'", ps );
               }
        }

        public static void PdfToPS(String pdf, String ps, int page)
        {
            String prog = "xpdf\\pdftops.exe";
            // Converts a single page as EPS: page 2 gives "-f 2 -l 2 -eps".
            String options = "-f " + page + " -l " + page + " -eps";

            options += " \"" + pdf + "\" \"" +ps + "\"";

            Execute(prog, options);
        }

        public static void PdfToPS(String pdf, String ps)
        {
            String prog = "xpdf\\pdftops.exe";

            // Converts the whole document; the flags keep each page at its own size, without
            // centring or shrinking.
            String options = " -nocenter -noshrink -paper match";

            options += " \"" + pdf + "\" \"" +ps + "\"";

            Execute(prog, options);
        }


        public static void Eps2Eps(String input, String output)
        {
            String prog = "eps2eps.bat";
            String options = " \"" + input + "\" \"" +output + "\"";

            Execute(prog, options);
        }

        public static void PS2PS(String input, String output)
        {
            String prog = "ps2ps.bat";
            String options = " \"" + input + "\" \"" +output + "\"";

            Execute(prog, options);
        }


        static void Execute(string program, string arguments)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = program;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.EnableRaisingEvents = true;
            p.StartInfo.UseShellExecute = false;

            p.Start();
            // standard error is read beside standard output, so that neither pipe fills up
            System.Threading.Tasks.Task<string> errorRead = p.StandardError.ReadToEndAsync();
            // Standard output is read to the end while the standard error task runs; both finish
            // once the program closes its streams, normally when it exits.
            string output = p.StandardOutput.ReadToEnd();
            string error = errorRead.Result;

            int timeout = 0;
            // We fail if error on stderr.
            if (error.Length > 0) {
                // Any text on standard error fails the call, even when the exit code would be 0.
                p.Close();
                throw new Exception("Found output on standard error while executing program '" + program +
                                    "' with arguments '" + arguments + "', aborting: " + error);
            }

            if (timeout == 0)
            {
                p.WaitForExit();
            } else
            {
                if (!p.WaitForExit(timeout))
                {
                    p.Kill();
                }
            }

            int exitCode = -1;

            if (p != null)
            {
                // ExitCode can be read only after the process has exited, which WaitForExit above
                // ensures.
                exitCode = p.ExitCode;
                p.Close();
            }

            if (exitCode != 0)
            {
                // A non-zero exit code is raised as an exception that carries the full command
                // line.
                throw new Exception("'" + program + "' with arguments '" + arguments + "' returned with exit code " + exitCode);
            } 
        }

        /// <summary>
        /// Concatenates source pdf files into a single output pdf file.
        /// </summary>
        public static void ConcatenatePdfFiles(List<String> sourceFiles, String outputFile)
        {
            // Pages are appended in list order, each file in its own page order: files of 2 and 3
            // pages give a 5-page output.
            Document document = new Document();
            using (FileStream fs = new FileStream(outputFile, FileMode.Create))
            {
                PdfCopy copy = new PdfCopy(document, fs);

                document.Open();


                for (int i = 0; i < sourceFiles.Count; i++)
                {

                    PdfReader reader = new PdfReader(sourceFiles[i]);
                    int pageCount = reader.NumberOfPages;

                    for (int page = 1; page <= pageCount; page++)
                    {
                        PdfImportedPage importedPage = copy.GetImportedPage(reader, page);
                        copy.AddPage(importedPage);
                    }
                    // FreeReader makes the copy release what it holds from this reader, so each
                    // input is closed before the next is opened.
                    copy.FreeReader(reader);
                    reader.Close();
                }
                // Closing the document completes the output before the using block closes the
                // stream.
                document.Close();
            }
        }
	}
}
