/*
 * Fetches invoice XML from KSeF through the injected client, renders invoices and their UPO
 * confirmations to PDF with an external ksef-pdf.exe, merges cached PDFs, and exports CSV and XML
 * files chosen through save dialogs. For an invoice PDF, the XML is written to a temporary file
 * and hashed into a file token. The seller NIP and issue date are read from the XML, and together
 * with the token they form a verification link that goes to the converter as its QR code argument.
 * UPO export first finds the session that carried each invoice. It then lists every invoice of
 * each inspected session into a dictionary shared across the whole export loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using Pridedor.Models;
using LiteDB;
using Microsoft.Extensions.Logging;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using QRCoder;

namespace Pridedor.Services;

public class KsefService(
    IKSeFClient ksefClient,
    KsefTokenService ksefTokenService,
    FileService fileService,
    ILogger<KsefService> logger)
{
    private readonly IKSeFClient _ksefClient = ksefClient;
    private readonly KsefTokenService _ksefTokenService = ksefTokenService;
    private readonly FileService _fileService = fileService;
    private readonly ILogger<KsefService> _logger = logger;

    /// <summary>
    /// A new access token is requested on every call. An empty or whitespace response is turned
    /// into an exception carrying a user-facing message, so callers never receive blank XML.
    /// </summary>
    public async Task<string> GetInvoiceXml(string ksefNumber)
    {
        var accessToken = await _ksefTokenService.GetAccessToken();

        var xml = await _ksefClient.GetInvoiceAsync(ksefNumber, accessToken);

        if (string.IsNullOrWhiteSpace(xml))
        {
            _logger.LogError("Failed to fetch invoice XML for KSeF number {ksefNumber}", ksefNumber);
            throw new Exception($"Nie można pobrać faktury z KSeF. Faktura {ksefNumber} nie istnieje lub wystąpił problem z połączeniem.");
        }

        return xml;
    }

    /// <summary>
    /// Elements are matched by local name only, so the path works whatever XML namespace the
    /// invoice uses, but only direct children are searched at each level. Malformed XML makes
    /// XDocument.Parse throw. A missing root or any missing part yields an empty string, which the
    /// converter argument check then skips.
    /// </summary>
    internal string BuildKsefLink(string fileToken, string xml)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml);

        if (doc.Root == null)
            return string.Empty;

        var nip = doc.Root
            .Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Podmiot1")?
            .Elements()
            .FirstOrDefault(e => e.Name.LocalName == "DaneIdentyfikacyjne")?
            .Elements()
            .FirstOrDefault(e => e.Name.LocalName == "NIP")?
            .Value ?? string.Empty;

        // The explicit XElement-to-DateTime? conversion gives null when P_1 is absent, but throws
        // if the element text is not a valid XML date.
        var issueDate = (DateTime?)doc.Root
            .Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Fa")?
            .Elements()
            .FirstOrDefault(e => e.Name.LocalName == "P_1");

        var dateFormatted = issueDate?.ToString("dd-MM-yyyy") ?? string.Empty;

        // A null token becomes empty, so the single check below catches it together with a missing
        // NIP or date.
        var token = fileToken ?? string.Empty;

        if (string.IsNullOrEmpty(nip) || string.IsNullOrEmpty(dateFormatted) || string.IsNullOrEmpty(token))
		{
            _logger.LogError("Failed to build KSeF link: missing data. NIP: {nip}, Date: {date}, Token: {token}, for: {xml}", nip, dateFormatted, token, xml);
			return string.Empty;
		}

        return $"https://qr.ksef.mf.gov.pl/invoice/{nip}/{dateFormatted}/{token}";
    }
    
    /// <summary>
    /// Each argument is added to ArgumentList separately, so paths with spaces reach the converter
    /// intact. The optional KSeF number and QR arguments are dropped when blank; the UPO path never
    /// passes a QR code.
    /// </summary>
    private async Task RunKsefPdf(string inputPath, string outputPath, string? ksefNumber = null, string? qrCode = null)
    {
        var exePath = Path.Combine(Program.RootFolder, "Tools", "ksef-pdf.exe");

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };

        startInfo.ArgumentList.Add("--input");
        startInfo.ArgumentList.Add(inputPath);

        startInfo.ArgumentList.Add("--output");
        startInfo.ArgumentList.Add(outputPath);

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
        // Reading stderr starts before the wait, so the child cannot block on a full error pipe
        // while this method waits for it to exit.
        var errorOutputTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var errorOutput = await errorOutputTask;

        // Success needs both a zero exit code and the output file, so a PDF left over from an
        // earlier run at the same path does not hide a failed one.
        if (process.ExitCode == 0 && File.Exists(outputPath))
            _logger.LogInformation("Successfully generated PDF at: {OutputPath}", outputPath);
        else
        {
            _logger.LogError("PDF generation failed. Exit Code: {ExitCode}. Error: {ErrorOutput}", process.ExitCode, errorOutput);
            throw new Exception("Nie można wygenerować pliku pdf. Upewnij się, że program nie jest blokowany przez antywirusa.");
        }
    }

    /// <summary>
    /// The token is the hash of the fetched string's UTF-8 bytes, the same text written to the
    /// temporary file. The temporary file is removed in the finally block whether or not conversion
    /// succeeds.
    /// </summary>
    private async Task GenerateInvoicePdf(string ksefNumber, string outputPath)
    {
        var tmpXmlPath = Path.Combine(_fileService.AppDataPath, ksefNumber + "_tmp.xml");
        var xml = await GetInvoiceXml(ksefNumber);
        await File.WriteAllTextAsync(tmpXmlPath, xml);
        var fileToken = ComputeFileToken(xml);
        var ksefUrl = BuildKsefLink(fileToken, xml);
        try
        {
            await RunKsefPdf(tmpXmlPath, outputPath, ksefNumber, ksefUrl);
        }
        finally
        {
            if (File.Exists(tmpXmlPath))
                File.Delete(tmpXmlPath);
        }
    }

    /// <summary>
    /// Works as a disk cache: a file already at the path from InvoicePdfPath is returned without
    /// contacting KSeF, and otherwise the PDF is generated there first.
    /// </summary>
    public async Task<string> GetInvoicePdfPath(string ksefNumber)
    {
        var path = _fileService.InvoicePdfPath(ksefNumber);
        if (!File.Exists(path))
        {
            _logger.LogDebug("PDF not found for {@ksefnumber} fetching", ksefNumber);
			await GenerateInvoicePdf(ksefNumber, path);
        }
        return path;
    }

    /// <summary>
    /// Returns null for a null or empty list. Every PDF is ensured one at a time, in list order,
    /// before merging. Pages are then appended in that same order into a new document under a
    /// GUID-based name in AppDataPath, so repeated calls never overwrite each other's output.
    /// </summary>
    public async Task<string> GetCombinedPdfPath(List<InvoiceSummary> invoices)
    {
        if (invoices == null || invoices.Count == 0) return null;

        var pdfFiles = new List<string>();
        foreach (var invoice in invoices)
        {
            var path = await GetInvoicePdfPath(invoice.KsefNumber);
            pdfFiles.Add(path);
        }

        using var outputDocument = new PdfDocument();

        foreach (var pdfPath in pdfFiles)
        {
            // A missing file is logged; the open below then throws, and the catch logs it and
            // rethrows, so no combined document lacking those pages is saved.
            if (!File.Exists(pdfPath)) { _logger.LogCritical("Error creating combined pdf: pdf {pdfPath} doesn't exist", pdfPath); }
            try
            {
                // Import mode is what allows pages of this document to be added to the output
                // document.
                using var inputDocument = PdfReader.Open(pdfPath, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
                var count = inputDocument.PageCount;
                for (var idx = 0; idx < count; idx++)
                {
                    var page = inputDocument.Pages[idx];
                    outputDocument.AddPage(page, AnnotationCopyingType.ShallowCopy);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical("Error processing {pdfPath}: {message}", pdfPath, ex.Message);
                throw;
            }
        }

        var outputPath = Path.Combine(_fileService.AppDataPath, $"Combined_{Guid.NewGuid()}.pdf");
        outputDocument.Save(outputPath);
        return outputPath;
    }

    public async Task SaveExportList(IEnumerable<InvoiceSummary> invoicesList, DateFrame dateFrame)
    {
        // A null path means the dialog was cancelled, and nothing is written.
        var filePath = await FileService.SelectSaveFilePath("zestawienie_" + dateFrame, "csv", ["*.csv"]);
        if (filePath == null)
            return;

        var lines = new List<string>();

        lines.Add(string.Join(",",
            Csv("NrFaktury"),
            Csv("NrKSeF"),
            Csv("Sprzedawca"),
            Csv("Nip sprzedawcy"),
            Csv("Nabywca"),
            Csv("Nip nabywcy"),
            Csv("Data wystawienia"),
            Csv("Data Przyjęcia w Ksef"),
            Csv("Netto"),
            Csv("Vat"),
            Csv("Brutto"),
            Csv("Waluta")
        ));

        foreach (var invoice in invoicesList)
        {
            // Every field is quoted, so amounts formatted with the current culture may use a comma
            // decimal separator without splitting columns. Dates use the invariant culture, so
            // their format does not depend on the machine.
            lines.Add(string.Join(",",
                Csv(invoice.InvoiceNumber),
                Csv(invoice.KsefNumber),
                Csv(invoice.Seller?.Name),
                Csv(invoice.Seller?.Nip),
                Csv(invoice.Buyer?.Name),
                Csv(invoice.Buyer?.Identifier?.Value),
                Csv(invoice.IssueDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)),
                Csv(invoice.InvoicingDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)),
                Csv(invoice.NetAmount.ToString()),
                Csv(invoice.VatAmount.ToString()),
                Csv(invoice.GrossAmount.ToString()),
                Csv(invoice.Currency)
            ));
        }

        // Encoding.UTF8 writes a byte order mark ahead of the header line.
        File.WriteAllLines(filePath, lines, System.Text.Encoding.UTF8);
    }

	/// <summary>
	/// Null becomes an empty field, and embedded quotes are doubled before the value is wrapped in
	/// quotes. For example, ab"c becomes "ab""c".
	/// </summary>
	private static string Csv(string value)
	{
		value ??= "";
		return $"\"{value.Replace("\"", "\"\"")}\"";
	}

	/// <summary>
	/// Unlike GetInvoicePdfPath, this always fetches and renders anew instead of reusing cached
	/// PDFs. Invoices are processed one after another, so a failure stops the remaining ones.
	/// </summary>
	public async Task SaveInvoicesToPdf(List<InvoiceSummary> invoicesList)
	{
		if (invoicesList == null || invoicesList.Count == 0) 
			return;

		// The storage provider comes from the main window of the classic desktop lifetime.
		var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
		var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(mainWindow);
		var storageProvider = topLevel.StorageProvider;


		if (invoicesList.Count == 1)
		{
			var invoice = invoicesList[0];
			var file = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
			{
				Title = "Wybierz folder do zapisu faktury",
				SuggestedFileName = "Faktura_" + invoice.KsefNumber,
				DefaultExtension = "pdf",
				FileTypeChoices = new List<Avalonia.Platform.Storage.FilePickerFileType>
				{
					new("Pliki PDF")
					{
						Patterns = ["*.pdf"]
					}
				}
			});

			// A null file means the picker was cancelled, and nothing is generated.
			if (file != null)
			{
				string fullPath = file.Path.LocalPath;
				await GenerateInvoicePdf(invoice.KsefNumber, fullPath);
			}
			return;
		}
		else
		{
			var folderResult = await storageProvider.OpenFolderPickerAsync(
				new Avalonia.Platform.Storage.FolderPickerOpenOptions
				{
					Title = "Wybierz folder do zapisu faktur"
				});

			// An empty result means the folder picker was cancelled.
			if (folderResult == null || folderResult.Count == 0)
				return;

			string outputDirectory = folderResult[0].Path.LocalPath;

			foreach (var invoice in invoicesList)
			{
				var outputPdfPath = Path.Combine(outputDirectory, "Faktura_" + invoice.KsefNumber + ".pdf");
				await GenerateInvoicePdf(invoice.KsefNumber, outputPdfPath);
			}
			return;
		}
	}

	/// <summary>
	/// The hash is SHA-256 of the UTF-8 bytes, encoded as base64url without padding. Its 32 bytes
	/// give 44 base64 characters ending in one '='; trimming leaves 43, and '+' and '/' are swapped
	/// for URL-safe characters.
	/// </summary>
	internal static string ComputeFileToken(string xml)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(xml);
        var hash = sha.ComputeHash(bytes);

        var base64 = Convert.ToBase64String(hash);
        return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// All XML is fetched before anything is saved, so one failed fetch throws and no file is
    /// written.
    /// </summary>
    public async Task SaveInvoicesToXml(List<InvoiceSummary> invoicesList)
    {
        var items = new List<SaveItem>();

        foreach (var invoice in invoicesList)
        {
            var xml = await GetInvoiceXml(invoice.KsefNumber);

            items.Add(new SaveItem(
                FileName: $"faktura_{invoice.KsefNumber}",
                Data: xml
            ));
        }

        await FileService.SaveDataToFileSystem(items, "xml", ["*.xml"]);
    }

    /// <summary>
    /// The lookup dictionary and the set of inspected sessions live for the whole loop. Invoices
    /// that travelled in the same session then cost only one listing of that session.
    /// </summary>
    public async Task SaveInvoicesUpoToPdf(List<InvoiceSummary> invoicesList)
    {
        if (invoicesList == null || invoicesList.Count == 0)
            return;

        var upoReferenceByKsefNumber = new Dictionary<string, InvoiceUpoReference>(StringComparer.OrdinalIgnoreCase);
        var inspectedSessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? outputDirectory = null;

        foreach (var invoice in invoicesList)
        {
            var accessToken = await _ksefTokenService.GetAccessToken();
            var upoReference = await ResolveInvoiceUpoReference(invoice, accessToken, upoReferenceByKsefNumber, inspectedSessions);
            // A token is requested again before the download, after the session search, which may
            // have paged through many sessions.
            accessToken = await _ksefTokenService.GetAccessToken();
            var upoXml = await GetInvoiceUpoXml(invoice.KsefNumber, upoReference, accessToken);

            // The UPO XML is kept in AppDataTempPath under a name built from the KSeF number and
            // passed to the converter as its input.
            var outputXmlPath = Path.Combine(_fileService.AppDataTempPath, "UPO_" + invoice.KsefNumber + ".xml");
            await File.WriteAllTextAsync(outputXmlPath, upoXml);

            // With a single invoice the user picks a file, and the method returns after it.
            // Cancelling throws instead of returning quietly.
            if (invoicesList.Count <= 1)
            {
                var suggestedName = $"UPO-{invoice.KsefNumber}";
                var outputPath = await FileService.SelectSaveFilePath(suggestedName, "pdf", ["*.pdf"])
                    ?? throw new Exception("Brak wybranego pliku");
                await RunKsefPdf(outputXmlPath, outputPath, invoice.KsefNumber);
                return;
            }

            // The folder is asked for only on the first pass; later invoices reuse it, and
            // cancelling throws.
            outputDirectory ??= await FileService.SelectDirectory("Wybierz folder do zapisu")
                ?? throw new Exception("Brak wybranego folderu");

            var fileName = $"UPO-{invoice.KsefNumber}.pdf";
            await RunKsefPdf(outputXmlPath, Path.Combine(outputDirectory, fileName), invoice.KsefNumber);
        }
    }

    /// <summary>
    /// Returns a cached reference when one exists. Otherwise it lists sessions with status
    /// Succeeded or Failed created within one day either side of the invoicing date. Online
    /// sessions are searched before Batch sessions, in pages of 100. It returns as soon as the
    /// invoice shows up and throws only after every page of both types is exhausted.
    /// </summary>
    private async Task<InvoiceUpoReference> ResolveInvoiceUpoReference(
        InvoiceSummary invoice,
        string accessToken,
        Dictionary<string, InvoiceUpoReference> upoReferenceByKsefNumber,
        HashSet<string> inspectedSessions)
    {
        if (upoReferenceByKsefNumber.TryGetValue(invoice.KsefNumber, out var cachedUpoReference))
        {
            return cachedUpoReference;
        }

        var filter = new SessionsFilter
        {
            DateCreatedFrom = invoice.InvoicingDate.AddDays(-1),
            DateCreatedTo = invoice.InvoicingDate.AddDays(1),
            Statuses = [SessionStatus.Succeeded, SessionStatus.Failed]
        };

        _logger.LogDebug(
            "Searching UPO session for {ksefNumber}. DateCreatedFrom={from}, DateCreatedTo={to}",
            invoice.KsefNumber,
            filter.DateCreatedFrom,
            filter.DateCreatedTo);

        foreach (var sessionType in new[] { SessionType.Online, SessionType.Batch })
        {
            string? continuationToken = null;

            do
            {
                var sessions = await _ksefClient.GetSessionsAsync(
                    sessionType,
                    accessToken,
                    100,
                    continuationToken,
                    filter);

                foreach (var session in sessions.Sessions ?? [])
                {
                    // HashSet.Add returns false for a session already listed during this export,
                    // so no session's invoices are fetched twice.
                    if (string.IsNullOrWhiteSpace(session.ReferenceNumber) || !inspectedSessions.Add(session.ReferenceNumber))
                    {
                        continue;
                    }

                    // Every invoice of the session is cached, not just the one being looked for,
                    // which serves later invoices in the list.
                    await CacheSessionInvoices(session.ReferenceNumber, accessToken, upoReferenceByKsefNumber);

                    if (upoReferenceByKsefNumber.TryGetValue(invoice.KsefNumber, out cachedUpoReference))
                    {
                        return cachedUpoReference;
                    }
                }

                continuationToken = sessions.ContinuationToken;
            } while (!string.IsNullOrWhiteSpace(continuationToken));
        }

        throw new Exception($"Nie znaleziono sesji wysyłki KSeF z UPO dla faktury {invoice.KsefNumber}.");
    }

    /// <summary>
    /// Invoices are listed in pages of 1000 until no continuation token remains. TryAdd keeps the
    /// first session recorded for a KSeF number, so a later session listing the same number does
    /// not replace it.
    /// </summary>
    private async Task CacheSessionInvoices(
        string sessionReferenceNumber,
        string accessToken,
        Dictionary<string, InvoiceUpoReference> upoReferenceByKsefNumber)
    {
        string? continuationToken = null;

        do
        {
            var sessionInvoices = await _ksefClient.GetSessionInvoicesAsync(
                sessionReferenceNumber,
                accessToken,
                1000,
                continuationToken);

            foreach (var invoice in sessionInvoices.Invoices ?? [])
            {
                if (!string.IsNullOrWhiteSpace(invoice.KsefNumber))
                {
                    upoReferenceByKsefNumber.TryAdd(
                        invoice.KsefNumber,
                        new InvoiceUpoReference(sessionReferenceNumber, invoice.UpoDownloadUrl));
                }
            }

            continuationToken = sessionInvoices.ContinuationToken;
        } while (!string.IsNullOrWhiteSpace(continuationToken));
    }

    /// <summary>
    /// The direct download URL is tried first. If it is null, or the download throws, the UPO is
    /// requested by session reference and KSeF number. Exceptions from that second request
    /// propagate to the caller.
    /// </summary>
    private async Task<string> GetInvoiceUpoXml(string ksefNumber, InvoiceUpoReference upoReference, string accessToken)
    {
        if (upoReference.DownloadUrl != null)
        {
            try
            {
                return await _ksefClient.GetUpoAsync(upoReference.DownloadUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to download invoice UPO from URL for {ksefNumber}.", ksefNumber);
            }
        }

        return await _ksefClient.GetSessionInvoiceUpoByKsefNumberAsync(
            upoReference.SessionReferenceNumber,
            ksefNumber,
            accessToken);
    }

    /// <summary>
    /// Pairs the reference of the session that carried an invoice with its optional direct UPO
    /// download URL.
    /// </summary>
    private sealed record InvoiceUpoReference(string SessionReferenceNumber, Uri? DownloadUrl);

}
