/*
 * Validates command-line options and hands them to a combine-then-sign pipeline, and separately
 * wraps a Ghostscript run that rewrites one PDF as PDF/A. Main parses arguments into Options, then
 * Process checks them with CheckArgs before building a RunConfig for DocumentCombiner and
 * DocumentSigner. Failures are reported by setting the static ApplicationExitCode and throwing,
 * and Main turns that into the process exit code. GhostScriptPdfaConverter finds the newest
 * registered Ghostscript, starts its console executable with PDF/A flags, and streams each output
 * line to a callback and, when verbose, to log files.
 */
using CommandLine;
using DevExpress.Pdf;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EvnoRia
{
    /// <summary>
    /// Set InputFile and OutputFile before calling Convert, because OutputPath and both log paths
    /// are derived from them on every access.
    /// </summary>
    public class GhostScriptPdfaConverter
    {
        /// <summary>
        /// Receives "Converting …" once, then every stdout line, then every stderr line prefixed
        /// with "ERROR:"; the line events can arrive on threads other than the caller's.
        /// </summary>
        public Action<string> StatusCallback;
        public string InputFile;
        public string OutputFile = null;
        public string OutputPath
        {
            get
            {
                // A null OutputFile gives null here, so Convert and the log path properties fail
                // before Ghostscript starts.
                return Path.GetDirectoryName(OutputFile);
            }
        }
        /// <summary>
        /// Log names come from the input file name but sit in the output folder, e.g. input
        /// C:\in\a.pdf with output D:\out\b.pdf gives D:\out\a.pdf_conv_stdout.txt.
        /// </summary>
        public string ConsoleStdOutputFile => Path.Combine(OutputPath, $"{Path.GetFileName(InputFile)}_conv_stdout.txt");
        public string ConsoleErrorFile => Path.Combine(OutputPath, $"{Path.GetFileName(InputFile)}_conv_error.txt");
        /// <summary>
        /// Set from stdout lines during Convert and reset at its start, so it reflects only the
        /// latest run.
        /// </summary>
        public bool FileDoesNotExist { get; private set; }
        public bool Verbose = false;
        public PDFALevel PDFALevel = PDFALevel.PdfA1;

        /// <summary>
        /// Reads the 64-bit view of HKLM\SOFTWARE\GPL Ghostscript and returns Version 0 when the
        /// key is missing or no subkey qualifies. A subkey qualifies when its name parses as a
        /// number and it has a non-blank GS_DLL value, whose folder becomes Folder. For example,
        /// subkeys 9.54 and 10.02 both with GS_DLL give 10.02.
        /// </summary>
        private static GSVersion GetLatestGhostScriptVersion()
        {
            using (var registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            {
                using (var key = registryKey.OpenSubKey("SOFTWARE\\GPL Ghostscript"))
                {
                    var result = new GSVersion() { Version = 0 };
                    if (key == null)
                        return result;
                    var subNames = key.GetSubKeyNames();
                    foreach (var item in subNames)
                    {
                        double ver;
                        // Subkey names that do not parse as a number are skipped; parsing is
                        // culture-invariant, so the dot is always the decimal point.
                        bool validVersion = Double.TryParse(item, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ver);
                        if (validVersion)
                        {
                            // Only candidates above the current best are opened; a higher version
                            // without GS_DLL leaves result unchanged, so a lower subkey listed
                            // later can still win.
                            if (ver > result.Version)
                            {
                                using (var subKey = key.OpenSubKey(item))
                                {
                                    var GS_DLL = subKey.GetValue("GS_DLL", null)?.ToString();
                                    if (!String.IsNullOrWhiteSpace(GS_DLL))
                                        result = new GSVersion() { Version = ver, Folder = Path.GetDirectoryName(GS_DLL) };
                                    subKey.Close();
                                }
                            }
                        }
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Turns the registry lookup into an executable path or sets the exit code and throws. The
        /// 64-bit console executable is preferred over the 32-bit one in the same folder.
        /// </summary>
        private string GetGhostScriptExecutableFile()
        {
            var gs = GetLatestGhostScriptVersion();
            if (gs.Version == 0)
            {
                Program.ApplicationExitCode = Program.ERR_GHOSTSCRIPT_NOT_FOUND;
                throw new Exception(Program.ERR_GHOSTSCRIPT_NOT_FOUND_TEXT);
            }
            // For example, a newest install of 9.50 stops here with code 209 even though it was
            // found.
            if (gs.Version < 9.52)
            {
                Program.ApplicationExitCode = Program.ERR_GHOSTSCRIPT_SHOULD_BE_UPDATED;
                throw new Exception(Program.ERR_GHOSTSCRIPT_SHOULD_BE_UPDATED_TEXT);
            }
            var result64 = Path.Combine(gs.Folder, "gswin64c.exe");
            var result32 = Path.Combine(gs.Folder, "gswin32c.exe");
            var result = File.Exists(result64) ? result64 : File.Exists(result32) ? result32 : null;
            if (result == null)
            {
                Program.ApplicationExitCode = Program.ERR_GHOSTSCRIPT_NOT_FOUND;
                throw new Exception(Program.ERR_GHOSTSCRIPT_NOT_FOUND_TEXT);
            }
            return result;
        }

        public GhostScriptPdfaConverter()
        {

        }

        public GhostScriptPdfaConverter(string inputFile, string outputFile, PDFALevel level, bool verbose)
        {
            InputFile = inputFile;
            OutputFile = outputFile;
            PDFALevel = level;
            Verbose = verbose;
        }

        /// <summary>
        /// Returns Ghostscript's own exit code. The output folder is created and old output deleted
        /// before the executable is looked up, so a missing Ghostscript still leaves the old output
        /// file deleted.
        /// </summary>
        public int Convert()
        {
            int result = 0;
            this.FileDoesNotExist = false;
            StatusCallback?.Invoke("Converting " + this.InputFile);
            Directory.CreateDirectory(this.OutputPath);
            // Old logs are cleared only in verbose mode, because the handlers append to them line
            // by line.
            if (this.Verbose)
            {
                File.Delete(ConsoleErrorFile);
                File.Delete(ConsoleStdOutputFile);
            }
            // File.Delete does nothing when the file is absent, so a first run does not fail here.
            File.Delete(this.OutputFile);
            var start = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = this.GetGhostScriptExecutableFile(),
                Arguments = this.CreateArgs(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            System.Diagnostics.Process p = new System.Diagnostics.Process() { StartInfo = start };
            p.OutputDataReceived += this.Process_OutputDataReceived;
            p.ErrorDataReceived += this.Process_ErrorDataReceived;
            // Asynchronous reading must begin after Start; redirected streams that are never read
            // can fill and stall the child process.
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // With asynchronous reading, the parameterless WaitForExit also waits for both streams
            // to reach their end, so all handler calls are done before ExitCode is read.
            p.WaitForExit();
            result = p.ExitCode;
            p.Dispose();
            return result;
        }

        /// <summary>
        /// A null Data marks the end of the stream. In verbose mode every line is appended to the
        /// error log, and a line containing "exception" in any case overwrites a separate file, so
        /// only the last such line is kept.
        /// </summary>
        private void Process_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            if (this.Verbose)
            {
                File.AppendAllText(ConsoleErrorFile, e.Data + "\r\n");
                if (e.Data.IndexOf("exception", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    File.WriteAllText(ConsoleErrorFile + "_EXCEPTION.txt", e.Data);
                }
            }
            StatusCallback?.Invoke("ERROR:" + e.Data);
        }

        private void Process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            // The compound OR keeps the flag true once any line has matched, even when later lines
            // do not.
            FileDoesNotExist |= e.Data.Contains("Last OS error: No such file or directory");
            if (this.Verbose)
            {
                File.AppendAllText(ConsoleStdOutputFile, e.Data + "\r\n");
                if (e.Data.IndexOf("exception", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    // Stdout lines with "exception" go to the same file as stderr ones, so
                    // whichever stream wrote last wins.
                    File.WriteAllText(ConsoleErrorFile + "_EXCEPTION.txt", e.Data);
                }
            }
            StatusCallback?.Invoke(e.Data);
        }

        /// <summary>
        /// Flags are joined with single spaces into one command line; both paths are wrapped in
        /// quotes so paths with spaces stay one argument. The PDF/A level is the enum's number,
        /// e.g. PdfA2 gives "-dPDFA=2", and the input file comes last after -f.
        /// </summary>
        private string CreateArgs()
        {
            string[] flags = {"-sDEVICE=pdfwrite",
                "-dBATCH",  //just doing conversion, so close after
                "-dNOPAUSE", //don't wait after each page to go to next page
                "-dSAFER", //don't allow the files to do anything shady (in postscript)
                "-sColorConversionStrategy=UseDeviceIndependentColor",
                "-dEmbedAllFonts=true", //embeds the fonts of all end chars used in PDF
                "-dPrinted=true",
                "-dPDFA=" + ((int)PDFALevel).ToString(), //or 2, or 3
                "-dPDFACompatibilityPolicy=1",
                "-dDetectDuplicateImages", // PDF Optimization.
                "-dFastWebView=true", // Linearised PDF
                "-dInterpolateControl=0",
                "-sOutputFile=\"" + OutputFile + "\"",
                "-f\"" + InputFile + "\""
            };

            return String.Join(" ", flags);
        }

    }
    /// <summary>
    /// The numeric values are passed unchanged as Ghostscript's -dPDFA argument, so they must stay
    /// 1, 2 and 3.
    /// </summary>
    public enum PDFALevel
    {
        PdfA1 = 1, PdfA2 = 2, PdfA3 = 3
    }
    public class Program
    {
        /// <summary>
        /// Two folders above the running assembly's folder; both the combiner and the signer get
        /// this same path.
        /// </summary>
        public static String TempDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"..\..\temp"); }
        }

        /// <summary>
        /// Each code pairs with the text after it. The code is stored in ApplicationExitCode before
        /// the text is thrown, and Main prints the text and returns the code.
        /// </summary>
        internal const int ERR_FILE_NOT_FOUND = 200;
        internal const string ERR_FILE_NOT_FOUND_TEXT = "Error: File not found";
        internal const int ERR_FILE_NOT_VALID = 201;
        internal const string ERR_FILE_NOT_VALID_TEXT = "Error: File not valid";
        internal const int ERR_DESTINATION_EXISTS = 202;
        internal const string ERR_DESTINATION_EXISTS_TEXT = "Error: File destination already exists";
        internal const int ERR_INCLUDEFILE_NOT_FOUND = 203;
        internal const string ERR_INCLUDEFILE_NOT_FOUND_TEXT = "Error: Include file not found";
        internal const int ERR_CERTIFICATEFILE_NOT_FOUND = 204;
        internal const string ERR_CERTIFICATEFILE_NOT_FOUND_TEXT = "Error: Certificate file not found";
        internal const int ERR_CERTIFICATESTORE_NOT_FOUND = 205;
        internal const string ERR_CERTIFICATESTORE_NOT_FOUND_TEXT = "Error: Certificate not found in certificate store";
        internal const int ERR_CERTIFICATESTORENAME_NOT_UNIQUE = 206;
        internal const string ERR_CERTIFICATESTORENAME_NOT_UNIQUE_TEXT = "Error: Certificate name not unique in certificate store";
        internal const int ERR_CERTIFICATE_NOT_SPECIFIED = 207;
        internal const string ERR_CERTIFICATE_NOT_SPECIFIED_TEXT = "Error: Neither file path to certificate nor certificate name in certificate store specified";
        internal const int ERR_GHOSTSCRIPT_NOT_FOUND = 208;
        internal const string ERR_GHOSTSCRIPT_NOT_FOUND_TEXT = "Error: GhostScript GPL installation not found.";
        internal const int ERR_GHOSTSCRIPT_SHOULD_BE_UPDATED = 209;
        internal const string ERR_GHOSTSCRIPT_SHOULD_BE_UPDATED_TEXT = "Error: GhostScript GPL installation should be updated to latest available version.";
        internal const int ERR_GHOSTSCRIPT_POST_ERROR = 211;
        internal const string ERR_GHOSTSCRIPT_POST_ERROR_TEXT = "An error occurred, preventing process completion. Possible causes: Lack of memory or disk space.";
        internal const int ERR_SEMICOLON_NOT_FOUND_IN_PAGE_LANGUAGE = 212;
        internal static string ERR_SEMICOLON_NOT_FOUND_IN_PAGE_LANGUAGE_TEXT = "Semicolon not found in page language text parameter";
        internal const int ERR_INVALID_COLOR_SPECIFIED = 213;
        internal const string ERR_INVALID_COLOR_SPECIFIED_TEXT = "The color specified for the custom text was invalid.";
        internal const byte ERR_INVALID_CUSTOM_TEXT_ORIENTATION = 214;
        internal const string ERR_INVALID_CUSTOM_TEXT_ORIENTATION_TEXT = "The specified custom text orientation is invalid.";
        internal const int ERR_GENERAL = 255;
        internal const string ERR_GENERAL_TEXT = "General error";

        /// <returns>ERROR code that indicates the termination status of this process</returns>
        static public int Main(string[] args)
        {
            // Parse failures never call Process; apart from --help and --version they end with ERR_GENERAL.
            try
            {
                CommandLine.Parser.Default.ParseArguments<Options>(args)
                    .WithParsed<Options>(o => Process(o))
                    .WithNotParsed(errors => { if (!errors.IsHelp() && !errors.IsVersion()) ApplicationExitCode = ERR_GENERAL; });
                return ApplicationExitCode;
            }
            catch (Exception ex)
            {
                // Only the message is written; a throw that set no code of its own ends with ERR_GENERAL.
                Console.Write(ex.Message);
                return ApplicationExitCode == 0 ? ERR_GENERAL : ApplicationExitCode;
            }
        }

        /// <summary>
        /// Resets the shared exit code first so an earlier failure in the same process does not
        /// leak into this run. CheckArgs throws rather than returning a nonzero code, so a normal
        /// return always carries ErrorLevel 0.
        /// </summary>
        public static ProcessResults Process(Options o)
        {
            ApplicationExitCode = 0;
            String collectedMetaDataFile = null;
            int result = CheckArgs(o);
            if (result == 0)
            {
                collectedMetaDataFile = Process(new RunConfig { Options = o, Strategy = PdfaStrategy.GetStrategy(o) });
            }
            return new ProcessResults(result, collectedMetaDataFile);
        }

        /// <summary>
        /// The PDF built by the combiner stays open until the signer has saved it; the metadata
        /// file path is read from the combiner after that object is disposed.
        /// </summary>
        public static string Process(RunConfig config)
        {
            var combiner = new DocumentCombiner(TempDirectory);
            using (var pdfProc = combiner.CreateANewPDF(config))
            {
                var documentSigner = new DocumentSigner(TempDirectory);
                documentSigner.SavePdf(config, pdfProc);
            }
            return combiner.CollectedMetaDataFile;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so only one error code is
        /// reported. When every check passes, the method returns ApplicationExitCode, which Process
        /// has just reset to 0.
        /// </summary>
        private static int CheckArgs(Options options)
        {
            foreach (string fromPDF in options.fromPDFPath)
            {
                if (!File.Exists(fromPDF))
                {
                    ApplicationExitCode = ERR_FILE_NOT_FOUND;
                    throw new Exception(ERR_FILE_NOT_FOUND_TEXT);
                }
            }
            if (File.Exists(options.toPDFPath))
            {
                ApplicationExitCode = ERR_DESTINATION_EXISTS;
                throw new Exception(ERR_DESTINATION_EXISTS_TEXT);
            }
            foreach (string includeFile in options.includeFiles)
            {
                if (!File.Exists(includeFile))
                {
                    ApplicationExitCode = ERR_INCLUDEFILE_NOT_FOUND;
                    throw new Exception(ERR_INCLUDEFILE_NOT_FOUND_TEXT);
                }
            }
            // Checked only when page numbers are requested and the text is non-blank, e.g. "abc"
            // fails while "a;b" passes.
            if (options.addPageNumber && !String.IsNullOrWhiteSpace(options.pLang) && options.pLang.IndexOf(';') == -1)
            {
                ApplicationExitCode = ERR_SEMICOLON_NOT_FOUND_IN_PAGE_LANGUAGE;
                throw new Exception(ERR_SEMICOLON_NOT_FOUND_IN_PAGE_LANGUAGE_TEXT);
            }
            if (!String.IsNullOrWhiteSpace(options.color))
            {
                // Any text with "#" must match the strict pattern, so "#FF00A" with five digits
                // fails. Other text goes to ColorTranslator.FromHtml, which accepts known color
                // names such as "Red" and throws on unknown ones.
                if (options.color.Contains("#"))
                {
                    // The whole text must be a # and six hex digits.
                    if (!Regex.Match(options.color, "^#[a-fA-F0-9]{6}$").Success)
                    {
                        ApplicationExitCode = ERR_INVALID_COLOR_SPECIFIED;
                        throw new Exception(ERR_INVALID_COLOR_SPECIFIED_TEXT);
                    }
                }
                else
                {
                    try
                    {
                        ColorTranslator.FromHtml(options.color);
                    }
                    catch
                    {
                        ApplicationExitCode = ERR_INVALID_COLOR_SPECIFIED;
                        throw new Exception(ERR_INVALID_COLOR_SPECIFIED_TEXT);
                    }
                }
            }
            if (!String.IsNullOrWhiteSpace(options.corient))
            {
                // Non-blank text fails when the parsed Corient property has no value.
                if (!options.Corient.HasValue)
                {
                    ApplicationExitCode = ERR_INVALID_CUSTOM_TEXT_ORIENTATION;
                    throw new Exception(ERR_INVALID_CUSTOM_TEXT_ORIENTATION_TEXT);
                }
            }
            return ApplicationExitCode;
        }

        /// <summary>
        /// A byte holds exit codes 0 to 255. This static value is shared by Main, Process,
        /// CheckArgs and the converter, so the last assignment before a throw decides the exit
        /// code.
        /// </summary>
        public static byte ApplicationExitCode = 0;
    }

    /// <summary>
    /// Holds the error level and the metadata file path that Process(Options) produced; the path
    /// stays null when validation did not pass.
    /// </summary>
    public class ProcessResults
    {
        public int ErrorLevel { get; private set; }
        public string CollectedMetaDataFile { get; private set; }
        public ProcessResults(int errorLevel, string collectedMetaDataFile)
        {
            ErrorLevel = errorLevel;
            CollectedMetaDataFile = collectedMetaDataFile;
        }
    }
}
