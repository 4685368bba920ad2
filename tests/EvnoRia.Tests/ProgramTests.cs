/*
 * Runs Program.Main in-process on command lines whose file names point into a fresh temporary
 * folder, then checks the output with external PDF tools. The tests cover page order and
 * signature, error codes with no output left behind, stamps, PDF/A conversion under a
 * comma-decimal culture and with an extra registry entry, attachments, and signing from the user
 * certificate store. Each test gets its own instance, folder and input files, which Dispose
 * deletes.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace EvnoRia.Tests
{
    /// <summary>
    /// Runs the program as a user does, on files made in a folder of its own; one class, so that
    /// the tests run one at a time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random name keeps each test's files apart; xUnit builds a new instance per test, so
        /// every test starts from the files the constructor makes.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Appended to command lines that should succeed; out.pdf and signer.pfx contain dots, so
        /// Main places them in the test folder, while secret stays as typed.
        /// </summary>
        private const string Sign = " --output out.pdf --certfile signer.pfx --certpassword secret";

        public ProgramTests()
        {
            foreach (var pfx in new[] { "signer.pfx", "signer2.pfx" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pfx), Path.Combine(dir, pfx));
            // The page widths 201, 202 and 203 act as markers, so reading them back shows which
            // input page ended up where.
            MakePdf("a.pdf", 201, 202);
            MakePdf("b.pdf", 203);
            File.WriteAllText(Path.Combine(dir, "bad.pdf"), "not a PDF");
        }

        public void Dispose() => Directory.Delete(dir, true);

        private string Output => Path.Combine(dir, "out.pdf");

        /// <summary>Makes a PDF whose pages are as wide, in points, as the given widths.</summary>
        private void MakePdf(string name, params int[] widths)
        {
            using (var document = new PdfDocument())
            {
                foreach (var width in widths)
                    document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
                document.Save(Path.Combine(dir, name));
            }
        }

        /// <summary>Runs Main on a command line whose file names (any word with a dot) lie in the test's folder.</summary>
        private int Main(string commandLine) => Program.Main(commandLine.Split(' ').Select(a => a.Contains('.') ? Path.Combine(dir, a) : a).ToArray());

        /// <summary>
        /// Standard output is read to the end before waiting, since a child that fills the
        /// redirected pipe would block and never exit. Shell execute must be off for redirection to
        /// work.
        /// </summary>
        private static string Run(string file, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void CombinesInputsInOrderAndSigns()
        {
            Assert.Equal(0, Main("--input a.pdf b.pdf" + Sign));
            // Widths are rounded because they are read back as floating-point points; 201, 202,
            // 203 shows that a.pdf's two pages came before b.pdf's.
            using (var document = PdfReader.Open(Output, PdfDocumentOpenMode.Import))
                Assert.Equal(new[] { 201.0, 202.0, 203.0 }, document.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
            Assert.Contains("Signature is Valid", Run("pdfsig", Output));
        }

        /// <summary>
        /// Each row pairs a command line with the exit code Main must return, and in every row
        /// out.pdf must not exist afterwards.
        /// </summary>
        [Theory]
        [InlineData(200, "--input missing.pdf --output out.pdf")]
        [InlineData(202, "--input a.pdf --output b.pdf")]
        [InlineData(203, "--input a.pdf --output out.pdf --include missing.txt")]
        [InlineData(212, "--input a.pdf --output out.pdf --pagenumbers --pagelang Seite")]
        [InlineData(213, "--input a.pdf --output out.pdf --color #12345")]
        [InlineData(213, "--input a.pdf --output out.pdf --color notacolor")]
        [InlineData(214, "--input a.pdf --output out.pdf --corient Sideways")]
        [InlineData(201, "--input a.pdf bad.pdf --output out.pdf")]
        [InlineData(204, "--input a.pdf --output out.pdf --certfile missing.pfx")]
        [InlineData(207, "--input a.pdf --output out.pdf")]
        [InlineData(255, "--input a.pdf --output out.pdf --certfile signer.pfx --certpassword wrong")]
        public void EndsWithTheErrorCodeAndNoOutput(int code, string commandLine)
        {
            Assert.Equal(code, Main(commandLine));
            Assert.False(File.Exists(Output));
        }

        [Fact]
        public void StampsPageNumbers()
        {
            Assert.Equal(0, Main("--input a.pdf b.pdf --pagenumbers --pagelang Seite;von" + Sign));
            // pdftotext separates pages with a form feed, so element i-1 holds page i's text.
            var pages = Run("pdftotext", Output + " -").Split('\f');
            for (int i = 1; i <= 3; i++)
                Assert.Contains($"Seite {i} von 3", pages[i - 1]);
        }

        [Fact]
        public void StampsCustomTextInColorAndTurn()
        {
            Assert.Equal(0, Main("--input b.pdf --text Entwurf --color #FF0000 --corient Diagonal" + Sign));
            // Whitespace is removed because text turned 45 degrees may come out with spaces or
            // line breaks between its letters.
            Assert.Contains("Entwurf", String.Concat(Run("pdftotext", "-raw " + Output + " -").Where(c => !Char.IsWhiteSpace(c))));
            using (var document = PdfReader.Open(Output, PdfDocumentOpenMode.Modify))
            {
                // The content stream is read unfiltered to see the raw drawing operators.
                var content = Encoding.ASCII.GetString(document.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
                // #FF0000 becomes the PDF fill colour 1 0 0 set by the rg operator.
                Assert.Contains("1 0 0 rg", content);
                // 0.7071068 is the cosine and sine of 45 degrees, the entries of the Diagonal
                // rotation matrix.
                Assert.Contains("0.7071068 0.7071068 -0.7071068 0.7071068 ", content);
            }
        }

        [Fact]
        public void ConvertsToPdfaBeforeSigning()
        {
            Assert.Equal(0, Main("--input a.pdf b.pdf --pdfa PdfA2" + Sign));
            // ISO-8859-1 maps every byte to one character, so the binary file can be searched as
            // text for the PDF/A part in its metadata.
            Assert.Contains("pdfaid:part='2'", File.ReadAllText(Output, Encoding.GetEncoding("ISO-8859-1")));
            Assert.Contains("Signature is Valid", Run("pdfsig", Output));
        }

        [Fact]
        public void FindsGhostscriptWhereTheCommaIsTheDecimalPoint()
        {
            var culture = CultureInfo.CurrentCulture;
            // French formatting uses a comma as the decimal separator; the previous culture is
            // restored in finally so later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Equal(0, Main("--input b.pdf --pdfa PdfA1" + Sign));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PassesOverNewerGhostscriptWithoutDll()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // An empty key with a high version number and no DLL folder; it is deleted in
                // finally, so it does not outlive the run even when Main throws.
                hklm.CreateSubKey(@"SOFTWARE\GPL Ghostscript\99.0").Close();
                try
                {
                    Main("--input b.pdf --pdfa PdfA1" + Sign);
                }
                finally
                {
                    hklm.DeleteSubKey(@"SOFTWARE\GPL Ghostscript\99.0");
                }
                // Only the output is judged: Main's return code is not checked, but a PDF/A-1 file
                // must exist.
                Assert.Contains("pdfaid:part='1'", File.ReadAllText(Output, Encoding.GetEncoding("ISO-8859-1")));
            }
        }

        [Fact]
        public void AttachesIncludeFiles()
        {
            File.WriteAllText(Path.Combine(dir, "invoice.xml"), "<invoice/>");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "notes");
            Assert.Equal(0, Main("--input a.pdf --include invoice.xml notes.txt" + Sign));
            var saved = Directory.CreateDirectory(Path.Combine(dir, "saved")).FullName;
            // Each attachment is written under its embedded name, which the combiner takes from
            // the file name, so saved/invoice.xml holds the first attachment.
            Run("pdfdetach", $"-saveall -o {saved} {Output}");
            Assert.Equal("<invoice/>", File.ReadAllText(Path.Combine(saved, "invoice.xml")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(saved, "notes.txt")));
        }

        /// <summary>Adds the certificates to the current user's store, as certmgr does with their keys, for the action alone.</summary>
        private void WithStoreCertificates(Action action, params string[] pfxFiles)
        {
            foreach (var pfx in pfxFiles)
                Run("certmgr", $"-add -c -p secret My {Path.Combine(dir, pfx)}");
            try
            {
                action();
            }
            finally
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The certificates are loaded again from the pfx files to identify the entries
                    // to remove; this runs even when the action's assertions fail.
                    foreach (var pfx in pfxFiles)
                        store.Remove(new X509Certificate2(Path.Combine(dir, pfx), "secret"));
                }
            }
        }

        [Fact]
        public void SignsWithCertificateFromStore()
        {
            // "Test" has no dot, so it is passed as typed; the common name in the signature shows
            // that the store certificate was used.
            WithStoreCertificates(() => Assert.Equal(0, Main("--input a.pdf --output out.pdf --certname Test")), "signer.pfx");
            Assert.Contains("Common Name: Test Signer", Run("pdfsig", Output));
        }

        [Fact]
        public void StoreNameMustMatchOneCertificate()
        {
            // With both certificates in the store, a name matching neither and a name matching
            // both must each fail, with different codes.
            WithStoreCertificates(() =>
            {
                Assert.Equal(205, Main("--input a.pdf --output out.pdf --certname Nobody"));
                Assert.Equal(206, Main("--input a.pdf --output out.pdf --certname Test"));
            }, "signer.pfx", "signer2.pfx");
        }
    }
}
