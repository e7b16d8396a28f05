/*
 * Exercises the warehouse item list and editor view models, the item service, the invoice creation
 * view model and the seller data view model against services from LocalServer.Services(). Every
 * test begins from Start(), so each view model finds a seller already in the config. Items are
 * saved through the editor or the service and read back through the list view model. An item's
 * price is converted between net and gross as it lands on an invoice line. Seller data is checked
 * by parsing appsettings.json again with ConfigurationBuilder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Services;
using Pridedor.ViewModels;
using Xunit;

namespace Pridedor.Tests;

/// <summary>
/// Jobs J14 (warehouse items onto invoice lines) and J15 (seller data) through the view models and
/// services as the windows use them. A stored seller keeps every view model here off GUS.
/// </summary>
public class WarehouseTests
{
    /// <summary>
    /// Builds the service container and stores a seller profile in the config before any view model
    /// is resolved; the caller disposes the returned provider.
    /// </summary>
    private static ServiceProvider Start()
    {
        var provider = LocalServer.Services();
        var configService = provider.GetRequiredService<ConfigService>();
        configService.Config = configService.Config with
        {
            Seller = new SellerProfile { primaryInfo = new Party { NIP = "5261040828", Name = "Stara Firma", CountryCode = "PL", AddressLine = "ul. Krótka 1" } }
        };
        return provider;
    }

    [Fact]
    public void ItemsAreAddedEditedSearchedAndDeletedAndAnIdIsTakenOnce()
    {
        using var provider = Start();
        var list = provider.GetRequiredService<WarehouseItemsViewModel>();
        var editor = list.CreateEditor();
        (editor.ItemId, editor.Name, editor.Unit, editor.Price, editor.UseGrossPrice) = ("H8-KAWA", "Kawa ziarnista", "kg", 108m, true);
        editor.SelectedVatRate = VatRateOption.Find(VatRateType.Numeric, 8);
        Assert.True(editor.TrySave());

        // The padded lower-case ID is rejected as taken, so IDs are compared after trimming and
        // without regard to case.
        var taken = list.CreateEditor();
        (taken.ItemId, taken.Name) = (" h8-kawa ", "Inna kawa");
        Assert.False(taken.TrySave());
        Assert.Equal("Towar o podanym ID już istnieje.", taken.ErrorMessage);

        // A fragment of the name filters Items, and the filter stays set for the rest of the test.
        list.SearchText = "ziarn";
        var stored = Assert.Single(list.Items, item => item.Id == "H8-KAWA");
        Assert.Equal((PriceCalculation.Gross, VatRateType.Numeric, (int?)8), (stored.PriceBase, stored.VatRateType, stored.VatRate));
        // Editing the stored item under a new ID replaces it: after Reload only one item starts
        // with the old prefix, and it carries the new description.
        var edit = list.CreateEditor(stored);
        (edit.ItemId, edit.Description) = ("H8-KAWA-1KG", "Arabica");
        Assert.True(edit.TrySave());
        list.Reload();
        Assert.Equal("Arabica", Assert.Single(list.Items, item => item.Id.StartsWith("H8-KAWA")).Description);

        // Deleting the renamed item leaves the filtered list empty, so EmptyMessage shows the text
        // for a search with no hits.
        Assert.True(list.Delete(list.Items.Single(item => item.Id == "H8-KAWA-1KG")));
        Assert.Empty(list.Items);
        Assert.Equal("Nie znaleziono towarów o podanej nazwie.", list.EmptyMessage);
        // The earlier instance still has the old ID, which no longer exists, so Delete returns
        // false and sets StatusMessage.
        Assert.False(list.Delete(stored));
        Assert.Equal("Nie znaleziono towaru do usunięcia.", list.StatusMessage);
    }

    [Fact]
    public void AVatRateMustBeOneTheProgramKnows()
    {
        using var provider = Start();
        var service = provider.GetRequiredService<WarehouseItemService>();
        // Every case shares one ID, so the one that saves is removed again at the end.
        WarehouseItem Item(VatRateType type, int? rate) => new() { Id = "H8-VAT", Name = "Towar", Unit = "szt.", VatRateType = type, VatRate = rate };

        // A numeric rate the program does not list and an exempt type paired with a rate are both
        // refused, while ZeroWdt with no rate is accepted.
        Assert.Equal("Wybrana stawka VAT jest nieprawidłowa.", service.Save(Item(VatRateType.Numeric, 12)).ErrorMessage);
        Assert.Equal("Wybrana stawka VAT jest nieprawidłowa.", service.Save(Item(VatRateType.Zwolniona, 23)).ErrorMessage);
        Assert.True(service.Save(Item(VatRateType.ZeroWdt, null)).Succeeded);
        Assert.True(service.Delete("H8-VAT").Succeeded);
    }

    [Fact]
    public void AnItemLandsOnAnInvoiceLineInTheInvoicesPriceBase()
    {
        using var provider = Start();
        var gross = new WarehouseItem { Id = "H8-G", Name = "Kawa", Unit = "kg", Price = 108m, PriceBase = PriceCalculation.Gross, VatRate = 8 };
        var net = new WarehouseItem { Id = "H8-N", Name = "Kabel", Unit = "szt.", Price = 100m, PriceBase = PriceCalculation.Net, VatRate = 23 };

        var netInvoice = provider.GetRequiredService<CreateInvoiceViewModel>();
        // On a net-price invoice the gross item's unit price becomes 108 / 1.08 = 100, and the
        // total gross comes back to 108.
        Assert.True(netInvoice.TryAddWarehouseItem(gross, out _));
        var line = Assert.Single(netInvoice.Lines);
        Assert.Equal(("Kawa", "kg", 100m, "8"), (line.Name, line.Unit, line.UnitPrice, line.SelectedVatRate.Label));
        Assert.Equal(108m, netInvoice.TotalGross);

        // A second resolve has to give a new, empty view model, since the later Single() expects
        // only one line.
        var grossInvoice = provider.GetRequiredService<CreateInvoiceViewModel>();
        grossInvoice.UseGrossPrices = true;
        // With gross prices on, the net item's unit price becomes 100 × 1.23 = 123, while TotalNet
        // stays 100.
        Assert.True(grossInvoice.TryAddWarehouseItem(net, out _));
        Assert.Equal(123m, grossInvoice.Lines.Single().UnitPrice);
        Assert.Equal(100m, grossInvoice.TotalNet);
    }

    [Fact]
    public void SellerDataIsSavedIntoTheSettingsFile()
    {
        using var provider = Start();
        var credentials = provider.GetRequiredService<CredentialService>();
        // Saving credentials sets the signed-in NIP, which the seller save writes into the
        // profile.
        credentials.SaveCredentials("5261040828", "token-h8", null);
        var seller = provider.GetRequiredService<SellerDataViewModel>();
        // The view model starts from the seller stored by Start().
        Assert.Equal("Stara Firma", seller.Name);
        var closed = false;
        seller.CloseRequested += (_, _) => closed = true;
        (seller.Name, seller.AddressLine, seller.Email) = (" Nowa Firma sp. z o.o. ", "ul. Prosta 1, 00-001 Warszawa", "biuro@firma.test");
        (seller.BankName, seller.BankAccountNumber, seller.Swift) = ("Bank", "PL61109010140000071219812874", "TESTPLPW");
        // Saving raises CloseRequested and writes the profile into the AppConfig section of the
        // settings file, storing the name trimmed and keeping the country code of the stored
        // seller.
        seller.SaveCommand.Execute(null);

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pridedor", "appsettings.json");
        // The file is parsed afresh rather than read through ConfigService, so this checks what is
        // actually on disk.
        var stored = new ConfigurationBuilder().AddJsonFile(path).Build().GetSection("AppConfig").Get<AppConfig>()!.Seller!;
        Assert.True(closed);
        Assert.Equal(("5261040828", "Nowa Firma sp. z o.o.", "PL", "ul. Prosta 1, 00-001 Warszawa", "biuro@firma.test"),
            (stored.primaryInfo.NIP, stored.primaryInfo.Name, stored.primaryInfo.CountryCode, stored.primaryInfo.AddressLine, stored.primaryInfo.Email));
        Assert.Equal(("Bank", "PL61109010140000071219812874", "TESTPLPW"),
            (stored.BankAccount.BankName, stored.BankAccount.AccountNumber, stored.BankAccount.Swift));

        // The NIP changed in the settings: saving again stores the signed-in NIP, not the stored one.
        credentials.SaveCredentials("5251234560", "token-h8", null);
        // A newly resolved view model saves the stored name again, now with the new NIP.
        provider.GetRequiredService<SellerDataViewModel>().SaveCommand.Execute(null);
        stored = new ConfigurationBuilder().AddJsonFile(path).Build().GetSection("AppConfig").Get<AppConfig>()!.Seller!;
        Assert.Equal(("5251234560", "Nowa Firma sp. z o.o."), (stored.primaryInfo.NIP, stored.primaryInfo.Name));
    }
}
