/*
 * View models for invoice-related windows: a VAT summary row, a fixed list of selectable VAT rate
 * options that convert to and from the VatRate model, a seller-data editor, and a searchable
 * warehouse item list. The seller editor fills its fields from the saved config, or from a GUS
 * lookup by NIP when no seller details are saved. Save writes the edits back as a new config, and
 * both Save and Cancel raise CloseRequested. The warehouse list is rebuilt from
 * WarehouseItemService on construction, on every search text change and after each successful
 * delete.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Rendering;
using Pridedor.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using Serilog;

namespace Pridedor.ViewModels;

public sealed record InvoiceVatSummaryViewModel(string VatRate, decimal Net, decimal Vat, decimal Gross);

public sealed record VatRateOption(
    string Label,
    VatRateType Type,
    int? Rate = null)
{
    /// <summary>
    /// Only Numeric options must also match the rate, so Find(ZeroKr, 23) still returns "0 KR",
    /// while a rate with no entry, such as Find(Numeric, 7), returns null.
    /// </summary>
    public static VatRateOption Find(VatRateType type, int? rate) =>
        All.FirstOrDefault(option => option.Type == type && (type != VatRateType.Numeric || option.Rate == rate));

    /// <summary>
    /// Can return null for a rate that is not in All.
    /// </summary>
    public static VatRateOption From(VatRate vatRate) =>
        Find(vatRate.Type, vatRate.Rate);

    /// <summary>
    /// Non-numeric options carry a null Rate, so the VatRate built from them has no rate either.
    /// </summary>
    public VatRate ToVatRate() =>
        new()
        {
            Type = Type,
            Rate = Rate
        };

    /// <summary>
    /// Returning the label lets controls that call ToString show the short rate text.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// The order of this list is the order the options are offered in, and only the first three
    /// entries carry a rate.
    /// </summary>
    public static IReadOnlyList<VatRateOption> All { get; } =
    [
        new("23", VatRateType.Numeric, 23),
        new("8", VatRateType.Numeric, 8),
        new("5", VatRateType.Numeric, 5),
        new("0 KR", VatRateType.ZeroKr),
        new("0 WDT", VatRateType.ZeroWdt),
        new("0 EX", VatRateType.ZeroEx),
        new("zw", VatRateType.Zwolniona),
        new("oo", VatRateType.Odwrotne),
        new("np I", VatRateType.NiePodlegaI),
        new("np II", VatRateType.NiePodlegaII)
    ];
}
public partial class SellerDataViewModel : ObservableObject
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Fixed at construction and written into the config by Save, whatever the user edits.
    /// </summary>
    private readonly string _nip;
    [ObservableProperty]
    private string? _name;

    [ObservableProperty]
    private string? _countryCode;

    [ObservableProperty]
    private string? _addressLine;

    [ObservableProperty]
    private string? _email;

    [ObservableProperty]
    private string? _phone;

    [ObservableProperty]
    private string? _bankName;

    [ObservableProperty]
    private string? _bankAccountNumber;

    [ObservableProperty]
    private string? _bankAccountDescription;

    [ObservableProperty]
    private string? _swift;

    public event EventHandler? CloseRequested;

    public SellerDataViewModel(ConfigService configService, CredentialService credentialService, GusPartyService gusService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        // Only read during construction and not stored.
        ArgumentNullException.ThrowIfNull(credentialService);

        var existingSeller = configService.Config.Seller;
        // Uses the saved seller NIP when it is non-blank, otherwise the signed-in NIP or an empty
        // string.
        var currentNip = !string.IsNullOrWhiteSpace(existingSeller?.primaryInfo?.NIP)
            ? existingSeller?.primaryInfo?.NIP
            : credentialService.Nip ?? string.Empty;
        // A non-blank signed-in NIP wins: with saved NIP "A" and signed-in "B", Save writes "B".
        _nip = !string.IsNullOrWhiteSpace(credentialService.Nip) ? credentialService.Nip : currentNip!;

        if (existingSeller?.primaryInfo is null && currentNip is not null)
        {
            // Not awaited, so the constructor returns first and the fields fill in later through
            // the property setters, which raise change notifications. The bank fields stay null in
            // this branch.
            loadFromGus(gusService, currentNip);
        }
        else if (existingSeller is not null)
        {
            loadPrimaryInfo(existingSeller?.primaryInfo);
            var bankAccount = existingSeller?.BankAccount ?? new();
            // Writes the backing fields directly, so no change notifications are raised here.
            _bankName = bankAccount.BankName;
            _bankAccountNumber = bankAccount.AccountNumber;
            _bankAccountDescription = bankAccount.Description;
            _swift = bankAccount.Swift;
        }
    }

    private void loadPrimaryInfo(Party? seller)
    {
        if (seller is null)
            return;

        Name = seller.Name;
        // A blank country code falls back to "PL", and a null email or phone becomes an empty
        // string.
        CountryCode = string.IsNullOrWhiteSpace(seller.CountryCode) ? "PL" : seller.CountryCode;
        AddressLine = seller.AddressLine;
        Email = seller.Email ?? string.Empty;
        Phone = seller.Phone ?? string.Empty;
    }

    private async Task loadFromGus(GusPartyService gusService, string nip)
    {
        var seller = await gusService.GetByNipAsync(nip);
        // When the lookup finds nothing, every field keeps its current value.
        if (seller is null)
            return;

        loadPrimaryInfo(seller);
    }

    [RelayCommand]
    private void Save()
    {
        // Replaces the whole seller record on a copy of the config. Every text field is trimmed
        // and null becomes an empty string; NIP is the signed-in one where there is one, else the
        // one the window was opened with.
        _configService.Config = _configService.Config with
        {
            Seller = new()
            {
                primaryInfo = new()
                {
                    NIP = _nip,

                    Name = Name?.Trim() ?? string.Empty,
                    CountryCode = CountryCode?.Trim() ?? string.Empty,
                    AddressLine = AddressLine?.Trim() ?? string.Empty,
                    Email = Email?.Trim() ?? string.Empty,
                    Phone = Phone?.Trim() ?? string.Empty,
                },
                BankAccount = new()
                {
                    BankName = BankName?.Trim() ?? string.Empty,
                    AccountNumber = BankAccountNumber?.Trim() ?? string.Empty,
                    Description = BankAccountDescription?.Trim() ?? string.Empty,
                    Swift = Swift?.Trim() ?? string.Empty
                }
            }
        };
        // Raised only after the config has been replaced, so the listener sees the saved data.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaves the config untouched, which discards any edits.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
public partial class WarehouseItemsViewModel : ObservableObject
{
    private readonly WarehouseItemService _warehouseItemService;

    /// <summary>
    /// The same collection instance is cleared and refilled, so bindings to it stay valid.
    /// </summary>
    public ObservableCollection<WarehouseItem> Items { get; } = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _emptyMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public WarehouseItemsViewModel(WarehouseItemService warehouseItemService)
    {
        _warehouseItemService = warehouseItemService ?? throw new ArgumentNullException(nameof(warehouseItemService));
        Reload();
    }

    public void Reload()
    {
        // A reload clears any earlier delete error.
        StatusMessage = string.Empty;
        Items.Clear();
        foreach (var item in _warehouseItemService.SearchByNameOrId(SearchText))
        {
            Items.Add(item);
        }

        // The text separates an empty store from a search with no match, and is empty when there
        // are items.
        EmptyMessage = Items.Count == 0
            ? string.IsNullOrWhiteSpace(SearchText)
                ? "Brak zapisanych towarów."
                : "Nie znaleziono towarów o podanej nazwie."
            : string.Empty;
    }

    public WarehouseItemEditorViewModel CreateEditor(WarehouseItem? item = null) =>
        new(_warehouseItemService, item);

    public bool Delete(WarehouseItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // On failure the list is left as it is and the service's message is shown. On success the
        // list is reloaded, which also clears the message.
        var result = _warehouseItemService.Delete(item.Id);
        if (!result.Succeeded)
        {
            StatusMessage = result.ErrorMessage;
            return false;
        }

        Reload();
        return true;
    }

    /// <summary>
    /// Every change of SearchText, for example each keystroke, runs a full reload.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Reload();
}
