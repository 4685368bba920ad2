/*
 * Command-line options parsed by the CommandLine library into one object that the combiner, signer
 * and strategy read. The only logic is Corient, which turns the free-text --corient value into an
 * orientation or null.
 */
using CommandLine;
using System;
using System.Collections.Generic;

namespace EvnoRia
{
    /// <summary>
    /// The values are the turn in degrees, counter-clockwise.
    /// </summary>
    public enum TextOrientation
    {
        /// <summary>
        /// Each value is the angle passed to the page's DrawString, so Diagonal draws at 45
        /// degrees.
        /// </summary>
        Horizontal = 0, Vertical = 90, Diagonal = 45
    }

    public class Options
    {
        /// <summary>
        /// The order given is the page order of the output.
        /// </summary>
        [Option('i', "input", Required = true, HelpText = "PDF files to combine, in this order.")]
        public IEnumerable<string> fromPDFPath { get; set; }

        [Option('o', "output", Required = true, HelpText = "The signed PDF file to write.")]
        public string toPDFPath { get; set; }

        [Option("include", HelpText = "Files to attach to the output.")]
        public IEnumerable<string> includeFiles { get; set; }

        [Option("pagenumbers", HelpText = "Stamp each page's number at its bottom.")]
        public bool addPageNumber { get; set; }

        [Option("pagelang", HelpText = "The words of the page number, split at a semicolon, e.g. \"Page;of\".")]
        public string pLang { get; set; }

        [Option("text", HelpText = "A text to stamp on the middle of each page.")]
        public string customText { get; set; }

        [Option("color", HelpText = "The colour of --text: #RRGGBB or a colour name.")]
        public string color { get; set; }

        [Option("corient", HelpText = "The orientation of --text: Horizontal, Vertical or Diagonal.")]
        public string corient { get; set; }

        /// <summary>
        /// Parsing ignores case and also accepts numbers, so "diagonal" and "45" both give
        /// Diagonal. "30" parses but is not defined and gives null, as do null and unknown names;
        /// the combiner draws null as Horizontal.
        /// </summary>
        public TextOrientation? Corient => Enum.TryParse(corient, true, out TextOrientation result) && Enum.IsDefined(typeof(TextOrientation), result) ? result : (TextOrientation?)null;

        [Option("pdfa", HelpText = "Convert the output to PDF/A: PdfA1, PdfA2 or PdfA3.")]
        public PDFALevel? pdfa { get; set; }

        /// <summary>
        /// When this is set, --certname is ignored.
        /// </summary>
        [Option("certfile", HelpText = "The certificate file (.pfx) to sign with.")]
        public string certificateFile { get; set; }

        [Option("certpassword", HelpText = "The password of --certfile.")]
        public string certificatePassword { get; set; }

        [Option("certname", HelpText = "The subject name of a certificate in the current user's store to sign with.")]
        public string certificateName { get; set; }

        [Option('v', "verbose", HelpText = "Write Ghostscript's output to the console and to log files.")]
        public bool verbose { get; set; }
    }
}
