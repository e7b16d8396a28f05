/*
 * Backs an editor form for one warehouse item, either new or preloaded from an item passed to the
 * constructor. Bound properties hold the form fields. TrySave trims and checks them, builds a
 * WarehouseItem and passes it to WarehouseItemService.Save along with the id the item was loaded
 * with. A failure sets ErrorMessage and returns false. A success writes the trimmed values back
 * and exposes the item through SavedItem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Models;
using Pridedor.Services;

namespace Pridedor.ViewModels;

public partial class WarehouseItemEditorViewModel : ObservableObject
{
    /// <summary>
    /// An empty entry meaning no code comes first, followed by GTU_01 through GTU_13, which makes
    /// 14 entries; for example, number 7 formats as "GTU_07".
    /// </summary>
    private static readonly IReadOnlyList<string> GtuCodes = Enumerable
        .Range(1, 13)
        .Select(number => $"GTU_{number:00}")
        .Prepend(string.Empty)
        .ToArray();

    private readonly WarehouseItemService _warehouseItemService;
    /// <summary>
    /// Holds the id the item was loaded with, or null for a new item. It is handed to Save even if
    /// the user edits ItemId.
    /// </summary>
    private readonly string? _originalId;
    private decimal _price;

    public WarehouseItemEditorViewModel(WarehouseItemService warehouseItemService, WarehouseItem? item = null)
    {
        _warehouseItemService = warehouseItemService ?? throw new ArgumentNullException(nameof(warehouseItemService));
        _originalId = item?.Id;
        Title = item == null ? "Nowy towar" : "Edytuj towar";

        if (item != null)
        {
            _itemId = item.Id;
            _name = item.Name;
            // A code that is not in the list falls back to the empty entry, so the selection is
            // always one of GtuOptions.
            _selectedGtu = GtuCodes.Contains(item.GtuCode) ? item.GtuCode : GtuCodes[0];
            _unit = item.Unit;
            _description = item.Description;
            _price = item.Price;
            _useGrossPrice = item.PriceBase == InvoiceModel.PriceCalculation.Gross;
            // When Find returns null, the first option is used.
            _selectedVatRate = VatRateOption.Find(item.VatRateType, item.VatRate) ?? VatRateOption.All[0];
        }
    }

    public string Title { get; }
    public WarehouseItem? SavedItem { get; private set; }

    public IReadOnlyList<string> GtuOptions { get; } = GtuCodes;
    public IReadOnlyList<VatRateOption> VatRateOptions { get; } = VatRateOption.All;

    [ObservableProperty]
    private string _itemId = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _selectedGtu = GtuCodes[0];

    [ObservableProperty]
    private string _unit = "szt.";

    [ObservableProperty]
    private string _description = string.Empty;

    /// <summary>
    /// Null becomes 0. A value below 0 or above 10,000,000 is dropped without any notification, so
    /// setting -5 keeps the previous price. The getter never returns null.
    /// </summary>
    public decimal? Price
    {
        get => _price;
        set
        {
            var newValue = value ?? 0m;
            if (newValue < 0m || newValue > 10_000_000m) return;
            _price = newValue;
            OnPropertyChanged(nameof(Price));
        }
    }

    [ObservableProperty]
    private bool _useGrossPrice;

    /// <summary>
    /// UseNetPrice is derived from UseGrossPrice, so bindings to it must be told when it changes.
    /// </summary>
    partial void OnUseGrossPriceChanged(bool value)
    {
        OnPropertyChanged(nameof(UseNetPrice));
    }

    public bool UseNetPrice
    {
        get => !UseGrossPrice;
        // Only true has an effect, because it clears UseGrossPrice. Setting false does nothing, so
        // unchecking the net option of the radio pair cannot switch to gross.
        set
        {
            if (value)
            {
                UseGrossPrice = false;
            }
        }
    }

    [ObservableProperty]
    private VatRateOption _selectedVatRate = VatRateOption.All[0];

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool TrySave()
    {
        ErrorMessage = string.Empty;
        // Cleared before validation so that a failed attempt never leaves an item from an earlier
        // save.
        SavedItem = null;

        var itemId = (ItemId ?? string.Empty).Trim();
        var name = (Name ?? string.Empty).Trim();
        var unit = (Unit ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(itemId))
        {
            ErrorMessage = "Identyfikator towaru nie może być pusty.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = "Nazwa towaru nie może być pusta.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(unit))
        {
            ErrorMessage = "Jednostka miary nie może być pusta.";
            return false;
        }

        var vatRate = SelectedVatRate;
        if (vatRate == null)
        {
            ErrorMessage = "Wybierz stawkę VAT.";
            return false;
        }

        var item = new WarehouseItem
        {
            Id = itemId,
            Name = name,
            GtuCode = SelectedGtu,
            Unit = unit,
            Description = (Description ?? string.Empty).Trim(),
            Price = Price ?? 0m,
            PriceBase = UseGrossPrice ? InvoiceModel.PriceCalculation.Gross : InvoiceModel.PriceCalculation.Net,
            VatRateType = vatRate.Type,
            VatRate = vatRate.Rate
        };

        var result = _warehouseItemService.Save(item, _originalId);
        if (!result.Succeeded)
        {
            ErrorMessage = result.ErrorMessage;
            return false;
        }

        // Writes the trimmed values back so the form shows what was stored; for example, " ABC "
        // becomes "ABC".
        ItemId = item.Id;
        Name = item.Name;
        Unit = item.Unit;
        Description = item.Description;
        SavedItem = item;
        return true;
    }

}
