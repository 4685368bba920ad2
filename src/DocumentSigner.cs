/*
 * Writes the final signed file. The certificate is resolved first, so a certificate error stops
 * the run before anything is saved. The combined document is then saved into the temp directory
 * under the output's file name and handed to the strategy. The file the strategy returns, reloaded
 * if it differs, is saved signed to the output path. A certificate file takes precedence over a
 * store name.
 */
using DevExpress.Pdf;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace EvnoRia
{
    /// <summary>
    /// Saves the combined document, lets the strategy make the file to sign, and writes that file
    /// signed to the output path.
    /// </summary>
    public class DocumentSigner
    {
        private readonly string tempDirectory;

        public DocumentSigner(string tempDirectory)
        {
            this.tempDirectory = tempDirectory;
        }

        public void SavePdf(RunConfig config, PdfDocumentProcessor pdfProc)
        {
            var o = config.Options;
            var certificate = GetCertificate(o);
            var combinedFile = Path.Combine(tempDirectory, Path.GetFileName(o.toPDFPath));
            // Saving also reloads the saved file into the processor, so it stays usable for the
            // signed save below.
            pdfProc.SaveDocument(combinedFile);
            var fileToSign = config.Strategy.CreateFileToSign(combinedFile);
            if (fileToSign != combinedFile)
                pdfProc.LoadDocument(fileToSign);
            pdfProc.SaveDocument(o.toPDFPath, certificate);
        }

        private static X509Certificate2 GetCertificate(Options o)
        {
            if (!String.IsNullOrWhiteSpace(o.certificateFile))
            {
                if (!File.Exists(o.certificateFile))
                {
                    Program.ApplicationExitCode = Program.ERR_CERTIFICATEFILE_NOT_FOUND;
                    throw new Exception(Program.ERR_CERTIFICATEFILE_NOT_FOUND_TEXT);
                }
                return new X509Certificate2(o.certificateFile, o.certificatePassword);
            }
            if (String.IsNullOrWhiteSpace(o.certificateName))
            {
                Program.ApplicationExitCode = Program.ERR_CERTIFICATE_NOT_SPECIFIED;
                throw new Exception(Program.ERR_CERTIFICATE_NOT_SPECIFIED_TEXT);
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Passing false for validOnly lets certificates that fail chain validation still
                // match. A subject-name search matches on part of the name, so a short name can
                // hit several certificates.
                var found = store.Certificates.Find(X509FindType.FindBySubjectName, o.certificateName, false);
                if (found.Count == 0)
                {
                    Program.ApplicationExitCode = Program.ERR_CERTIFICATESTORE_NOT_FOUND;
                    throw new Exception(Program.ERR_CERTIFICATESTORE_NOT_FOUND_TEXT);
                }
                // Exactly one match is needed; more than one is refused rather than picking one.
                if (found.Count > 1)
                {
                    Program.ApplicationExitCode = Program.ERR_CERTIFICATESTORENAME_NOT_UNIQUE;
                    throw new Exception(Program.ERR_CERTIFICATESTORENAME_NOT_UNIQUE_TEXT);
                }
                return found[0];
            }
        }
    }
}
