/*
 * Drives the PDFizer console entry point and checks exit codes and exact console output. It runs
 * Main in process for conversion and error reporting, and as a separate mono process for the
 * version override and the usage text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PDFCoreLibrary.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Console.Out and Console.Error are swapped for StringWriters around Main and restored in
        /// finally, so even a Main that throws leaves the console as it was.
        /// </summary>
        private static (int Code, string Out, string Error) Run(params string[] args)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var output = new StringWriter();
            var error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (PDF.Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        [Fact]
        public void MainConvertsToPdfBesideTheInput()
        {
            string docx = Docx.Create(Docx.Paragraph("Letter"));
            string pdf = Path.ChangeExtension(docx, ".pdf");

            var (code, output, _) = Run(docx);

            Assert.Equal(0, code);
            // Standard output holds exactly two lines: the name and version, then the path of the
            // PDF, written beside the input with its extension changed to .pdf.
            Assert.Equal($"PDFizer 1.0.0{Environment.NewLine}{pdf}{Environment.NewLine}", output);
            Assert.True(File.Exists(pdf));
        }

        [Fact]
        public void MainReportsAMissingFileOnOneErrorLine()
        {
            var (code, _, error) = Run("missing.docx");

            Assert.Equal(1, code);
            // A missing input gives exit code 1 and one line on standard error that names the path
            // as given.
            Assert.Equal("Word file not found: missing.docx" + Environment.NewLine, error);
        }

        [Fact]
        public void InstallerVersionOverridesTheVersionAndNoArgumentShowsUsage()
        {
            // Main runs in a child process so that INSTALLER_APP_VERSION affects only that
            // process; this needs mono on PATH and PDFizer.exe in the test output folder.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFizer.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["INSTALLER_APP_VERSION"] = "2.1.0";
            using var process = Process.Start(start);
            // ReadToEnd comes before WaitForExit so that a full output pipe cannot block the child
            // while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.StartsWith("PDFizer 2.1.0" + Environment.NewLine + "Usage: PDFizer <input.docx>", output);
            Assert.Equal(1, process.ExitCode);
        }
    }
}
