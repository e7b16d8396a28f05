/*
 * Holds the editable fields of one invoice line for the creation form and converts them to and
 * from the InvoiceLine model. An editor starts empty, is copied from an existing InvoiceLine, or
 * is built from a warehouse item. For a warehouse item, the item's price is first converted to the
 * invoice's price base by running a one-unit preview line through the shared calculator.
 * ToInvoiceLine trims the text fields and turns a missing price into zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pridedor.Invoices;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Models;

namespace Pridedor.ViewModels.InvoiceCreation
{
    public partial class InvoiceLineEditorViewModel : ObservableObject
    {
        private static readonly InvoiceCalculator Calculator = new();
        /// <summary>
        /// The option list is an empty entry followed by GTU_01 through GTU_13 (Range(1, 13)
        /// formatted as two digits), so the first entry means no code is selected.
        /// </summary>
        private static readonly IReadOnlyList<string> GtuCodes = Enumerable.Range(1, 13)
            .Select(number => $"GTU_{number:00}")
            .Prepend(string.Empty)
            .ToArray();

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _unit = "szt.";
        [ObservableProperty] private decimal _quantity = 1;

        private decimal _unitPrice;
        public decimal? UnitPrice
        {
            get => _unitPrice;
            set
            {
                // Values below zero or above ten million are dropped silently, which keeps the
                // previous price and raises no change notification. Null passes this check because
                // comparisons with null are false, and it is stored as 0.
                if (value < 0 || value > 10_000_000)
                        return;
                _unitPrice = value ?? 0;
                OnPropertyChanged();
            }
        }

        [ObservableProperty] private string _gtuCode = string.Empty;
        [ObservableProperty] private VatRateOption _selectedVatRate = VatRateOption.All[0];
        public IReadOnlyList<VatRateOption> VatRateOptions { get; init; } = VatRateOption.All;
        public IReadOnlyList<string> GtuOptions { get; } = GtuCodes;

        /// <summary>
        /// The caller supplies the line number and price base because the editor does not hold
        /// them.
        /// </summary>
        public InvoiceLine ToInvoiceLine(int lineNumber, PriceCalculation priceCalculation) =>
            new()
            {
                LineNumber = lineNumber,
                Name = Name.Trim(),
                Unit = Unit.Trim(),
                gtuCode = GtuCode?.Trim() ?? string.Empty,
                Quantity = Quantity,
                PriceBase = priceCalculation,
                UnitPrice = UnitPrice ?? 0,
                VatRate = SelectedVatRate.ToVatRate()
            };

        public static InvoiceLineEditorViewModel FromInvoiceLine(InvoiceLine line) =>
            new()
            {
                Name = line.Name,
                Unit = line.Unit,
                GtuCode = line.gtuCode,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                SelectedVatRate = VatRateOption.From(line.VatRate)
            };

        /// <summary>
        /// Returns false with a user-facing message when no item is given or the item's VAT type
        /// and rate match no option. On success, line is set, errorMessage stays empty and the
        /// quantity starts at 1.
        /// </summary>
        public static bool TryFromWarehouseItem(WarehouseItem item,
            PriceCalculation invoicePriceBase,
            [NotNullWhen(true)] out InvoiceLineEditorViewModel? line,
            out string errorMessage)
        {
            line = null;
            errorMessage = string.Empty;

            if (item is null)
            {
                errorMessage = "Nie wybrano towaru.";
                return false;
            }

            var vatRateOption = VatRateOption.Find(item.VatRateType, item.VatRate);
            if (vatRateOption is null)
            {
                errorMessage = "Towar ma nieobsługiwaną stawkę VAT.";
                return false;
            }

            line = new InvoiceLineEditorViewModel
            {
                Name = item.Name,
                Unit = item.Unit,
                GtuCode = item.GtuCode,
                Quantity = 1,
                UnitPrice = ConvertWarehousePrice(item, invoicePriceBase),
                SelectedVatRate = vatRateOption
            };
            return true;
        }

        /// <summary>
        /// When the bases match, the stored price is returned unchanged. Otherwise a one-unit line
        /// in the item's own base goes through the calculator, and the unit price for the invoice's
        /// base is taken from the result.
        /// </summary>
        private static decimal ConvertWarehousePrice(WarehouseItem item, PriceCalculation invoicePriceBase)
        {
            if (item.PriceBase == invoicePriceBase)
            {
                return item.Price;
            }
            var previewLine = new InvoiceLine
            {
                LineNumber = 1,
                Name = item.Name,
                Unit = item.Unit,
                gtuCode = item.GtuCode,
                Quantity = 1,
                PriceBase = item.PriceBase,
                UnitPrice = item.Price,
                VatRate = new VatRate
                {
                    Type = item.VatRateType,
                    Rate = item.VatRate
                }
            };

            var amounts = Calculator.Calculate(previewLine);
            // Any invoice base other than Gross takes the net unit price.
            return invoicePriceBase is PriceCalculation.Gross
                ? amounts.UnitGrossPrice
                : amounts.UnitNetPrice;
        }
    }
}
