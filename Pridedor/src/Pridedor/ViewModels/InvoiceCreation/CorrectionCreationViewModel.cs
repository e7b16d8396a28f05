/*
 * Lets a user edit the buyer and lines of an existing invoice and turn those edits into a
 * correction invoice. The constructor copies the buyer fields and wraps each source line in an
 * editor. It records each editor's index in the source so later builds can pair edited lines with
 * the originals. Any line property change, and any added line, rebuilds the line list and asks the
 * source invoice for net, VAT, gross and per-rate summaries. Creating the correction validates,
 * checks the date and that something changed, then builds the correction, serializes it to XML and
 * raises CorrectionCreated.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pridedor.Invoices;
using Pridedor.Models;
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.ViewModels.InvoiceCreation;

public partial class CorrectionCreationViewModel : ObservableValidator
{
    private readonly CorrectionInvoice _source;
    /// <summary>
    /// Holds only editors created from source lines, keyed to their position in _source.Lines.
    /// Lines added later are absent, which is how BuildLines and ZeroPricedLines tell original
    /// lines from new ones.
    /// </summary>
    private readonly Dictionary<InvoiceLineEditorViewModel, int> _sourceLineIndexes = new();

    public CorrectionCreationViewModel(CorrectionInvoice source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));

        BuyerNip = source.Buyer.NIP;
        BuyerName = source.Buyer.Name;
        BuyerCountryCode = source.Buyer.CountryCode;
        BuyerAddressLine = source.Buyer.AddressLine;
        BuyerEmail = source.Buyer.Email ?? string.Empty;
        BuyerPhone = source.Buyer.Phone ?? string.Empty;

        for (var i = 0; i < source.Lines.Count; i++)
        {
            var line = InvoiceLineEditorViewModel.FromInvoiceLine(source.Lines[i]);
            line.PropertyChanged += OnLinePropertyChanged;
            // The index is recorded before the editor enters Lines, so the first summary already
            // pairs every line with its source.
            _sourceLineIndexes[line] = i;
            Lines.Add(line);
        }

        // Errors for the two line-related properties feed InvoiceItemErrorMessage, which has no
        // stored value and must be re-announced when they change.
        ErrorsChanged += OnErrorsChanged;
        // Fills the totals and VAT summaries before any edit, so the view opens with the invoice's
        // current figures.
        RecalculateSummary();
    }

    [Required(ErrorMessage = "Pole jest wymagane")]
    [ObservableProperty]
    private string _correctionNumber = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _correctionIssueDate = new(DateTime.Today);

    [ObservableProperty]
    private string _correctionReason = string.Empty;

    [ObservableProperty]
    private decimal _totalNet;

    [ObservableProperty]
    private decimal _totalVat;

    [ObservableProperty]
    private decimal _totalGross;

    [ObservableProperty]
    private string _buyerNip = string.Empty;

    [Required(ErrorMessage = "Pole jest wymagane")]
    [ObservableProperty]
    private string _buyerName = string.Empty;

    [Required(ErrorMessage = "Pole jest wymagane")]
    [ObservableProperty]
    private string _buyerCountryCode = "PL";

    [Required(ErrorMessage = "Pole jest wymagane")]
    [ObservableProperty]
    private string _buyerAddressLine = string.Empty;

    [ObservableProperty]
    private string _buyerEmail = string.Empty;

    [ObservableProperty]
    private string _buyerPhone = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public ObservableCollection<InvoiceLineEditorViewModel> Lines { get; } = [];

    public ObservableCollection<InvoiceVatSummaryViewModel> VatSummaries { get; } = [];

    /// <summary>
    /// Evaluates to null when no line has a non-blank name, so the Required check fails during
    /// ValidateAllProperties.
    /// </summary>
    [Required(ErrorMessage = "Brak pozycji na fakturze.")]
    public InvoiceLineEditorViewModel? RequiredInvoiceItem =>
        Lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line.Name));

    /// <summary>
    /// Lists 1-based positions in Lines of editors priced 0 whose source line had a nonzero price.
    /// For example, if the second line was 10 and is now 0, the value is "2". With no such line it
    /// is an empty string, which the validator accepts.
    /// </summary>
    [CustomValidation(typeof(CorrectionCreationViewModel), nameof(ValidateZeroPricedLines))]
    public string? ZeroPricedLines =>
        string.Join(", ", Lines
            .Select((line, index) => new { line, position = index + 1 })
            .Where(item => item.line.UnitPrice == 0
                && _sourceLineIndexes.TryGetValue(item.line, out var sourceIndex)
                && _source.Lines[sourceIndex].UnitPrice != 0)
            .Select(item => item.position));

    public static ValidationResult ValidateZeroPricedLines(string? lineNumbers, ValidationContext context)
        => lineNumbers?.Length > 0
            ? new("Aby wyzerować pozycję, ustaw ilość na 0.")
            : ValidationResult.Success!;

    /// <summary>
    /// Missing-item errors come before zero-price errors, so only the first message is shown when
    /// both apply.
    /// </summary>
    public string InvoiceItemErrorMessage
        => GetErrors(nameof(RequiredInvoiceItem))
                .Concat(GetErrors(nameof(ZeroPricedLines)))
                .OfType<ValidationResult>()
                .Select(error => error.ErrorMessage)
                .FirstOrDefault() ?? string.Empty;

    public string InvoiceNumber => _source.InvoiceNumber;

    public string Currency => _source.Currency;

    public string PriceBaseLabel => _source.PriceBase == InvoiceModel.PriceCalculation.Gross ? "Brutto" : "Netto";

    public decimal OriginalTotalGross => _source.TotalGross;

    public decimal GrossDifference => TotalGross - OriginalTotalGross;

    public UploadedInvoice? CreatedCorrection { get; private set; }

    public event EventHandler? CorrectionCreated;

    private void OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RequiredInvoiceItem) or nameof(ZeroPricedLines))
            OnPropertyChanged(nameof(InvoiceItemErrorMessage));
    }

    [RelayCommand]
    private void AddLine() => AddLineEditor(new InvoiceLineEditorViewModel());

    public bool TryAddWarehouseItem(WarehouseItem item, out string errorMessage)
    {
        // When the warehouse item cannot become a line, nothing is added and the factory's message
        // is passed back.
        if (!InvoiceLineEditorViewModel.TryFromWarehouseItem(
            item, _source.PriceBase, out var line, out errorMessage)) return false;

        AddLineEditor(line);
        return true;
    }

    [RelayCommand]
    private void CreateCorrection()
    {
        StatusMessage = string.Empty;
        ValidateAllProperties();
        // The stop happens before the date check, so attribute errors are fixed first.
        if (HasErrors) return;

        // Only calendar dates are compared, so a correction dated the same day as the invoice
        // passes.
        if (CorrectionIssueDate.Date < _source.IssueDate.Date)
        {
            StatusMessage = "Data wystawienia korekty nie może być wcześniejsza niż data faktury korygowanej.";
            return;
        }

        try
        {
            var correctedLines = BuildLines();
            var correctedBuyer = BuildBuyer();
            // A correction is produced only if the lines or the buyer differ from the source.
            if (!_source.HasLineChanges(correctedLines) && !_source.HasBuyerChanges(correctedBuyer))
            {
                StatusMessage = "Nie wprowadzono zmian.";
                return;
            }
            var details = new CorrectionDetails(
                CorrectionNumber.Trim(), CorrectionIssueDate.Date, CorrectionReason);
            var invoice = CorrectionInvoiceWriter.BuildCorrection(
                _source, correctedBuyer, correctedLines, details);

            // The result is assigned before the event fires, so handlers can read
            // CreatedCorrection.
            CreatedCorrection = UploadedInvoice.FromXml(
                Fa3XmlWriter.ToXmlBytes(invoice), details.Number);
            CorrectionCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any failure while building or serializing is reported here instead of propagating.
            StatusMessage = $"Nie udało się utworzyć korekty: {ex.Message}";
        }
    }

    /// <summary>
    /// Source-derived lines are kept even with a blank name, while new lines need a name. Numbering
    /// follows the filtered order. For example, source A and B, a blank new line, then new line C
    /// give numbers 1, 2 and 3 with source indexes 0, 1 and null.
    /// </summary>
    private List<CorrectionLine> BuildLines()
        => Lines
            .Where(line => _sourceLineIndexes.ContainsKey(line) || !string.IsNullOrWhiteSpace(line.Name))
            .Select((line, index) => new CorrectionLine(
                _sourceLineIndexes.TryGetValue(line, out var sourceIndex) ? sourceIndex : null,
                line.ToInvoiceLine(index + 1, _source.PriceBase)))
            .ToList();

    /// <summary>
    /// Email and phone become empty strings rather than null after trimming.
    /// </summary>
    private InvoiceModel.Party BuildBuyer() => new()
    {
        NIP = BuyerNip.Trim(),
        Name = BuyerName.Trim(),
        CountryCode = BuyerCountryCode.Trim(),
        AddressLine = BuyerAddressLine.Trim(),
        Email = BuyerEmail.Trim(),
        Phone = BuyerPhone.Trim()
    };

    private void AddLineEditor(InvoiceLineEditorViewModel line)
    {
        // Subscribing before adding means later edits to this line also refresh the totals.
        line.PropertyChanged += OnLinePropertyChanged;
        Lines.Add(line);
        RecalculateSummary();
    }

    private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RecalculateSummary();

    private void RecalculateSummary()
    {
        // Totals come from the source invoice's own calculation over the same lines BuildLines
        // would submit. VatSummaries is rebuilt from scratch on each call.
        var totals = _source.CalculateTotals(BuildLines());
        TotalNet = totals.Net;
        TotalVat = totals.Vat;
        TotalGross = totals.Gross;
        VatSummaries.Clear();
        foreach (var total in totals.VatTotals)
            VatSummaries.Add(new InvoiceVatSummaryViewModel(
                total.Label, total.Net, total.Vat, total.Gross));
    }

    /// <summary>
    /// GrossDifference is computed from TotalGross, so it is re-announced whenever TotalGross
    /// changes.
    /// </summary>
    partial void OnTotalGrossChanged(decimal value) => OnPropertyChanged(nameof(GrossDifference));
}
