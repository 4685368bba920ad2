// Stand-in for the DevExpress PDF library (not served by any registry): only the members that
// EvnoRia calls, each doing its work through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DevExpress.Pdf
{
    public class PdfDocument
    {
        internal readonly PdfSharp.Pdf.PdfDocument Inner;
        internal PdfDocument(PdfSharp.Pdf.PdfDocument inner) { Inner = inner; }
        public string Title => Inner.Info.Title;
        public string Author => Inner.Info.Author;
        public string Subject => Inner.Info.Subject;
        public string Keywords => Inner.Info.Keywords;
        public IList<PdfPage> Pages => Inner.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => new PdfPage(p)).ToList();
        /// <summary>Embeds the file under its own file name.</summary>
        public void AddFileAttachment(string path) => Inner.AddEmbeddedFile(Path.GetFileName(path), path);
    }

    public class PdfPage
    {
        private readonly PdfSharp.Pdf.PdfPage page;
        internal PdfPage(PdfSharp.Pdf.PdfPage page) { this.page = page; }
        public double Width => page.Width.Point;
        public double Height => page.Height.Point;

        /// <summary>
        /// Draws text centred on (x, y), measured from the top left corner in points, turned
        /// counter-clockwise by angle degrees.
        /// </summary>
        public void DrawString(string text, double size, Color color, double x, double y, double angle)
        {
            using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                gfx.RotateAtTransform(-angle, new XPoint(x, y));
                gfx.DrawString(text, new XFont("Arial", size), new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B)),
                    new XRect(x - 5000, y - size, 10000, 2 * size), XStringFormats.Center);
            }
        }
    }

    public class PdfDocumentProcessor : IDisposable
    {
        static PdfDocumentProcessor()
        {
            GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        public PdfDocument Document { get; private set; }

        public void CreateEmptyDocument() => Open(new PdfSharp.Pdf.PdfDocument());

        public void LoadDocument(string path) => Open(PdfReader.Open(path, PdfDocumentOpenMode.Modify));

        /// <summary>Appends every page of the PDF at path to the open document.</summary>
        public void AppendDocument(string path)
        {
            using (var input = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                foreach (var page in input.Pages)
                    Document.Inner.AddPage(page);
        }

        /// <summary>
        /// PDFsharp saves a document only once, so the saved file is loaded back to keep the
        /// processor usable.
        /// </summary>
        public void SaveDocument(string path)
        {
            Document.Inner.Save(path);
            LoadDocument(path);
        }

        /// <summary>Saves the open document signed with the certificate (SHA-256).</summary>
        public void SaveDocument(string path, X509Certificate2 certificate)
        {
            DigitalSignatureHandler.ForDocument(Document.Inner, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256), new DigitalSignatureOptions());
            Document.Inner.Save(path);
        }

        private void Open(PdfSharp.Pdf.PdfDocument document)
        {
            Document?.Inner.Dispose();
            Document = new PdfDocument(document);
        }

        public void Dispose() => Document?.Inner.Dispose();
    }
}
