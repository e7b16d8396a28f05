/*
 * Backs the invoice list's action commands: each takes the view's raw selection object, turns it
 * into invoice summaries through DocumentActionService, and hands them to KsefService for XML,
 * PDF, UPO, export, print, preview or correction work, or to SentInvoiceStore for removal. Most
 * commands follow one pattern, which ProcessInvoiceAction captures: resolve the selection, stop on
 * null or empty, raise IsBusy, run the work, report any exception through DialogService and clear
 * IsBusy in a finally block. GetSelection shows conversion errors itself and returns null, so
 * callers can simply return.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using KSeF.Client.Core.Models.Invoices;
using Pridedor.Invoices;
using Pridedor.Models;
using Pridedor.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pridedor.ViewModels.InvoiceCreation;

namespace Pridedor.ViewModels
{
    public partial class InvoiceActionsViewModel : ObservableObject
    {

        private readonly KsefService _ksefService;
        private readonly DocumentActionService _documentActionService;
        private readonly DialogService _dialogService;
        private readonly SentInvoiceStore sentInvoiceStore;

        /// <summary>
        /// Generated IsBusy property, set around long-running service calls and reset in finally
        /// blocks so an exception does not leave it set.
        /// </summary>
        [ObservableProperty] private bool _isBusy = false;

        public InvoiceActionsViewModel(KsefService ksefService, DocumentActionService documentActionService, DialogService dialogService, SentInvoiceStore sentInvoiceStore)
        {
            this._ksefService = ksefService ?? throw new ArgumentNullException(nameof(ksefService));
            this._documentActionService = documentActionService ?? throw new ArgumentNullException(nameof(documentActionService));
            this._dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.sentInvoiceStore = sentInvoiceStore;
        }

        /// <summary>
        /// A conversion failure is shown as an error dialog and turned into null, so callers treat
        /// null as already reported and return quietly, while an empty list means nothing was
        /// selected.
        /// </summary>
        private async Task<List<InvoiceSummary>?> GetSelection(object? items)
        {
            try
            {
                return await _documentActionService.SelectiontoList(items);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("Błąd", ex.Message);
                return null;
            }
        }

        [RelayCommand]
        private async Task SaveInvoiceXml(object? selectedItems)
        {
            var selectedList = await GetSelection(selectedItems);
            if (selectedList == null)
            {
                return;
            }
            if (selectedList.Count > 0)
            {
                // The XML export reads InvoiceSummaryWrapper items straight from the raw selection
                // rather than from selectedList; a cast error on an item of another type is raised
                // inside the try and shown in the catch below.
                if (selectedItems is System.Collections.IList items && selectedList is not null)
                {
                    try
                    {
                        IsBusy = true;
                        var list = items.Cast<InvoiceSummaryWrapper>().Select(inv => inv.Invoice).ToList();
                        await _ksefService.SaveInvoicesToXml(list);
                    }
                    catch (Exception ex)
                    {
                        await _dialogService.ShowErrorAsync("Błąd zapisu do xml", ex.Message);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
        }

        [RelayCommand]
        private async Task DeleteInvoice(object? selectedItems)
        {
            // Deletion needs the wrappers rather than plain summaries, because the store key comes
            // from the wrapper's sent record.
            var selectedList = await _documentActionService.SelectiontoWrapperList(selectedItems);
            if (selectedList == null || selectedList.Count == 0) return;

            // One invoice gets a singular prompt; several get a plural prompt that includes the
            // count, e.g. "(3)".
            var message = selectedList.Count == 1
                ? "Czy na pewno chcesz usunąć wybraną fakturę?"
                : $"Czy na pewno chcesz usunąć wybrane faktury ({selectedList.Count})?";

            // Nothing is removed unless the user confirms.
            var confirmation = await _dialogService.ShowConfirmationAsync("Usuń fakturę", message, "Usuń");
            if (!confirmation) return;

            try
            {
                foreach (var invoice in selectedList)
                {
                    // Each removal is keyed by the submission's invoice reference number, with an
                    // empty key when the chain yields null; an exception stops the loop and leaves
                    // earlier removals in place.
                    sentInvoiceStore.Remove(invoice?.SentRecord?.Submission.InvoiceReferenceNumber ?? "");
                }
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("Błąd usuwania", ex.Message);
            }
        }

        [RelayCommand]
        private async Task SaveInvoicePdf(object? selectedItems)
        {
            // Uses ProcessInvoiceAction for busy and error handling, but builds its own invoice
            // list from the wrappers in the raw selection instead of using the resolved list it is
            // given.
            await ProcessInvoiceAction(selectedItems, "Błąd zapisu do pdf", async list =>
            {
                if (selectedItems is System.Collections.IList items)
                {
                    var invoices = items.Cast<InvoiceSummaryWrapper>().Select(inv => inv.Invoice).ToList();
                    await _ksefService.SaveInvoicesToPdf(invoices);
                }
            });
        }

        [RelayCommand]
        private async Task SaveInvoiceUpo(object? selectedItems)
        {
            await ProcessInvoiceAction(selectedItems, "Błąd pobierania UPO", async list =>
            {
                // UPO export works directly on the resolved summaries.
                await _ksefService.SaveInvoicesUpoToPdf(list);
            });
        }
        [RelayCommand]
        private async Task CreateInvoiceCorrection(object? selectedItems)
        {
            var selectedList = await GetSelection(selectedItems);
            if (selectedList == null || selectedList.Count == 0) return;

            // Opens one correction window per selected invoice in turn; each invoice's XML is
            // fetched by KSeF number and parsed into a correction view model before its window
            // opens.
            foreach (var invoice in selectedList)
            {
                CorrectionCreationViewModel viewModel;
                try
                {
                    IsBusy = true;
                    var xml = await _ksefService.GetInvoiceXml(invoice.KsefNumber);
                    var parsed = CorrectionInvoiceParser.Parse(xml, invoice.KsefNumber);
                    viewModel = new CorrectionCreationViewModel(parsed);
                }
                catch (Exception ex)
                {
                    await _dialogService.ShowErrorAsync("Błąd wystawiania korekty", ex.Message);
                    // A fetch or parse failure ends the whole loop, so later invoices get no
                    // correction window.
                    break;
                }
                finally
                {
                    // IsBusy is cleared before the window is shown, so the busy state does not
                    // last while the user edits the correction.
                    IsBusy = false;
                }

                var saved = await _dialogService.ShowCorrectionWindowAsync(viewModel);
                // Closing a window without saving skips the rest; e.g. with three selected,
                // cancelling the second means the third never opens.
                if (!saved) break;
            }
        }
        /// <summary>
        /// Public rather than a generated command, because it needs a date range along with the
        /// selection.
        /// </summary>
        public async Task SaveExportList(object? selectedItems, DateFrame dateRange)
        {
            var selectedList = await GetSelection(selectedItems);
            if (selectedList == null || selectedList.Count == 0) return;

            try
            {
                await _ksefService.SaveExportList(selectedList, dateRange);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("Błąd generowania zestawienia", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task PrintInvoice(object? selectedItems)
        {
            var selectedList = await GetSelection(selectedItems);
            // Only null stops here; an empty selection goes on to the combined-PDF branch.
            if (selectedList == null) return;

            try
            {
                IsBusy = true;
                string? path = null;
                // A single invoice prints its own PDF; several are merged into one file first.
                if (selectedList.Count == 1)
                {
                    path = await _ksefService.GetInvoicePdfPath(selectedList[0].KsefNumber);
                }
                else
                {
                    try
                    {
                        path = await _ksefService.GetCombinedPdfPath(selectedList);
                    }
                    catch (Exception ex)
                    {
                        // A merge failure is reported here and leaves path null, so the "could not
                        // create file" error below is shown as well.
                        await _dialogService.ShowErrorAsync("Błąd drukowania", ex.Message);
                    }
                }

                if (path != null)
                {
                    try
                    {
                        await _documentActionService.ShowPrintDialog(path);
                    }
                    catch (Exception ex)
                    {
                        await _dialogService.ShowErrorAsync("Błąd drukowania", ex.Message);
                    }
                    finally
                    {
                        // Only the merged file is deleted after printing, whether or not printing
                        // succeeded; a single invoice's PDF is left in place.
                        if (selectedList.Count > 1 && System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    }
                }
                else
                {
                    await _dialogService.ShowErrorAsync("Błąd drukowania", "Nie udało się utworzyć pliku.");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }


        [RelayCommand]
        private async Task PreviewInvoice(object? selectedItems)
        {
            var selectedList = await GetSelection(selectedItems);
            if (selectedList == null) return;
            if (selectedList.Count == 0) return;

            try
            {
                IsBusy = true;
                // Each invoice opens in its own preview; a missing PDF is reported and the loop
                // goes on, but an exception stops the remaining invoices.
                foreach (var invoice in selectedList)
                {
                    var path = await _ksefService.GetInvoicePdfPath(invoice.KsefNumber);
                    if (path != null)
                    {
                        _documentActionService.PreviewPDF(path);
                    }
                    else
                    {
                        await _dialogService.ShowErrorAsync("Błąd podglądu",
                            $"Nie znaleziono pliku PDF dla faktury {invoice.KsefNumber}");
                    }
                }
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync("Błąd podglądu", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The action receives the resolved, non-empty selection; any exception it throws is
        /// reported with errorMessage and the exception's message, and IsBusy is cleared either
        /// way.
        /// </summary>
        private async Task ProcessInvoiceAction(object? selectedItems, string errorMessage, Func<List<InvoiceSummary>, Task> action)
        {
            var selectedList = await GetSelection(selectedItems);
            if (selectedList == null || selectedList.Count == 0) return;

            try
            {
                IsBusy = true;
                await action(selectedList);
            }
            catch (Exception ex)
            {
                await _dialogService.ShowErrorAsync(errorMessage, ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
