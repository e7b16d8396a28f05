/*
 * Opens files with the shell's default handler and converts an invoice file to PDF by running an
 * external tool from the Tools folder. GeneratePdf builds the tool's command line and waits for it
 * to exit. It logs and throws unless the tool reports success.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace KSeFLibrary.Rendering
{
    public class InvoiceOperations
    {
        /// <summary>
        /// The path is resolved once, relative to the application base directory, so the tool must
        /// ship alongside the binaries.
        /// </summary>
        static private string exePath = Path.Combine(AppContext.BaseDirectory, "Tools", "ksef-pdf.exe");
        private readonly ILogger<InvoiceOperations> _logger;

        public InvoiceOperations(ILogger<InvoiceOperations> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// UseShellExecute with the open verb lets the operating system choose the program
        /// associated with the file's extension.
        /// </summary>
        public static void Preview(string filePath) => Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true, Verb = "open" });

        public async Task GeneratePdf(string inputPath, string outputPath, string? ksefNumber = null, string? qrCode = null)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            // ArgumentList quotes each entry separately, so paths containing spaces need no manual
            // escaping.
            startInfo.ArgumentList.Add("--input");
            startInfo.ArgumentList.Add(inputPath);
            startInfo.ArgumentList.Add("--output");
            startInfo.ArgumentList.Add(outputPath);

            // Optional flags are added only for non-blank values, so the tool never receives an
            // empty --nrKSeF or --qrCode argument.
            if (!string.IsNullOrWhiteSpace(ksefNumber))
            {
                startInfo.ArgumentList.Add("--nrKSeF");
                startInfo.ArgumentList.Add(ksefNumber);
            }

            if (!string.IsNullOrWhiteSpace(qrCode))
            {
                startInfo.ArgumentList.Add("--qrCode");
                startInfo.ArgumentList.Add(qrCode);
            }

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogError("Failed to start PDF generation process for input {inputPath}", inputPath);
                throw new Exception("Nie można uruchomić procesu generowania PDF. Proszę sprawdić czy proces nie jest blokowany przez oprogramowanie antywirusowe.");
            }

            // Reading standard error starts before the wait, so the tool cannot stall on a full
            // error pipe while this method waits for it to exit.
            var errorOutputTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync();

            var errorOutput = await errorOutputTask;

            // Success needs both a zero exit code and the output file, so a file left over from an
            // earlier run does not count as success.
            if (process.ExitCode == 0 && File.Exists(outputPath))
                _logger.LogInformation("Successfully generated PDF at: {OutputPath}", outputPath);
            else
            {
                _logger.LogError("PDF generation failed. Exit Code: {ExitCode}. Error: {ErrorOutput}",
                    process.ExitCode, errorOutput);
                throw new Exception("Nie można wygenerować pliku pdf. Upewnij się, że program nie jest blokowany przez antywirusa.");
            }
        }
    }
}
