/*
 * Builds one open PDF from the input files in order: each input is opened alone to check that it
 * loads and to read its title, author, subject and keywords, then its pages are appended. Stamps
 * are drawn once all inputs are in, and attachments follow. The metadata is written as
 * tab-separated lines to a text file in the temp directory. The caller owns and must dispose the
 * returned processor.
 */
using DevExpress.Pdf;
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace EvnoRia
{
    /// <summary>
    /// Combines the input PDFs into one open document, stamps and attaches what the options ask
    /// for, and collects each input's document information into a text file.
    /// </summary>
    public class DocumentCombiner
    {
        private readonly string tempDirectory;
        public string CollectedMetaDataFile { get; private set; }

        public DocumentCombiner(string tempDirectory)
        {
            this.tempDirectory = tempDirectory;
            Directory.CreateDirectory(tempDirectory);
        }

        public PdfDocumentProcessor CreateANewPDF(RunConfig config)
        {
            var o = config.Options;
            var metaData = new StringBuilder();
            var processor = new PdfDocumentProcessor();
            processor.CreateEmptyDocument();
            foreach (string fromPDF in o.fromPDFPath)
            {
                using (var input = new PdfDocumentProcessor())
                {
                    try
                    {
                        input.LoadDocument(fromPDF);
                    }
                    catch
                    {
                        // The half-built result is disposed here because the exception means the
                        // caller never receives it; the exit code is set before throwing.
                        processor.Dispose();
                        Program.ApplicationExitCode = Program.ERR_FILE_NOT_VALID;
                        throw new Exception(Program.ERR_FILE_NOT_VALID_TEXT);
                    }
                    var d = input.Document;
                    metaData.AppendLine(String.Join("\t", fromPDF, d.Title, d.Author, d.Subject, d.Keywords));
                }
                processor.AppendDocument(fromPDF);
            }
            AddStamps(processor.Document, o);
            foreach (string includeFile in o.includeFiles)
                processor.Document.AddFileAttachment(includeFile);
            // Named after the output file, e.g. an output of out/x.pdf gives x.pdf_metadata.txt in
            // the temp directory.
            CollectedMetaDataFile = Path.Combine(tempDirectory, Path.GetFileName(o.toPDFPath) + "_metadata.txt");
            File.WriteAllText(CollectedMetaDataFile, metaData.ToString());
            return processor;
        }

        private static void AddStamps(PdfDocument document, Options o)
        {
            // Without --pagelang the words are "Page" and "of"; "Seite;von" gives "Seite 3 von 5".
            var words = (String.IsNullOrWhiteSpace(o.pLang) ? "Page;of" : o.pLang).Split(';');
            var color = String.IsNullOrWhiteSpace(o.color) ? Color.Black : ColorTranslator.FromHtml(o.color);
            var pages = document.Pages;
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                // Numbers count the pages of the combined document, e.g. inputs of 2 and 1 pages
                // are stamped "1 of 3" to "3 of 3", centred 20 points above the bottom edge.
                if (o.addPageNumber)
                    page.DrawString($"{words[0]} {i + 1} {words[1]} {pages.Count}", 10, Color.Black, page.Width / 2, page.Height - 20, 0);
                if (!String.IsNullOrWhiteSpace(o.customText))
                    page.DrawString(o.customText, 48, color, page.Width / 2, page.Height / 2, (int)(o.Corient ?? TextOrientation.Horizontal));
            }
        }
    }
}
