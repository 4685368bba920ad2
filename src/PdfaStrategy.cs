using System;
using System.IO;

namespace EvnoRia
{
    /// <summary>
    /// Turns the saved combined PDF into the file to sign; without --pdfa that is the same file.
    /// </summary>
    public class PdfaStrategy
    {
        public static PdfaStrategy GetStrategy(Options o)
        {
            return o.pdfa.HasValue ? new GhostScriptPdfaStrategy(o.pdfa.Value, o.verbose) : new PdfaStrategy();
        }

        public virtual string CreateFileToSign(string combinedFile)
        {
            return combinedFile;
        }
    }

    /// <summary>
    /// Converts the combined PDF with Ghostscript into a PDF/A file beside it.
    /// </summary>
    public class GhostScriptPdfaStrategy : PdfaStrategy
    {
        private readonly PDFALevel level;
        private readonly bool verbose;

        public GhostScriptPdfaStrategy(PDFALevel level, bool verbose)
        {
            this.level = level;
            this.verbose = verbose;
        }

        public override string CreateFileToSign(string combinedFile)
        {
            // Ghostscript gets the paths as they are, so Windows separators in the temp directory
            // are turned into this system's before they are handed on.
            combinedFile = Path.GetFullPath(combinedFile.Replace('\\', Path.DirectorySeparatorChar));
            var outputFile = Path.Combine(Path.GetDirectoryName(combinedFile), Path.GetFileNameWithoutExtension(combinedFile) + "_pdfa.pdf");
            var converter = new GhostScriptPdfaConverter(combinedFile, outputFile, level, verbose);
            if (verbose)
                converter.StatusCallback = Console.WriteLine;
            if (converter.Convert() != 0 || converter.FileDoesNotExist || !File.Exists(outputFile))
            {
                Program.ApplicationExitCode = Program.ERR_GHOSTSCRIPT_POST_ERROR;
                throw new Exception(Program.ERR_GHOSTSCRIPT_POST_ERROR_TEXT);
            }
            return outputFile;
        }
    }
}
