/*
 * Turns a UI selection into invoice lists, and passes PDF files to the operating system for
 * viewing or to a Windows print dialog for printing. The selection methods expect an IList of
 * InvoiceSummaryWrapper items. The PDF methods work from a file path and keep no state.
 */
using Pridedor.Models;
using KSeF.Client.Core.Models.Invoices;
using PdfiumViewer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Pridedor.Services
{
    public class DocumentActionService
    {
        public async Task<List<InvoiceSummary>> SelectiontoList(object? selectedItems)
        {
            // Anything that is not an IList, null included, yields an empty list, while an empty
            // IList throws. Cast throws InvalidCastException for any item that is not an
            // InvoiceSummaryWrapper.
            if (selectedItems is IList selectedItemsList)
            {
                var list = selectedItemsList.Cast<InvoiceSummaryWrapper>().Select(inv => inv.Invoice).ToList();
                if (list.Count == 0)
                {
                    throw new Exception("Brak zaznaczonej faktury");
                }
                return list;
            }
            return [];
        }
        public async Task<List<InvoiceSummaryWrapper>> SelectiontoWrapperList(object? selectedItems)
        {

            // Same rules as SelectiontoList, but the wrappers themselves are returned instead of
            // their Invoice values.
            if (selectedItems is IList selectedItemsList)
            {
                
                if (selectedItemsList.Count == 0)
                {
                    throw new Exception("Brak zaznaczonej faktury");
                }
                return selectedItemsList.Cast<InvoiceSummaryWrapper>().ToList();
            }
            return [];
        }
        public void PreviewPDF(string filePath)
        {
            

            // With UseShellExecute, the file opens in whatever application the system associates
            // with it, and the started process is not awaited.
            var psi = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true,
                Verb = "open"
            };

            Process.Start(psi);
        }

        public async Task ShowPrintDialog(string filePath)
        {

            using var pdfDocument = PdfDocument.Load(filePath);

            // Utwórz dokument do wydruku z PdfiumViewer
            using var printDoc = pdfDocument.CreatePrintDocument();
            printDoc.DocumentName = Path.GetFileName(filePath);
           

                using var dialog = new PrintDialog();
            // Page ranges may be chosen, while selection, current page and print-to-file are
            // turned off.
            dialog.AllowSomePages = true;
            dialog.UseEXDialog = true;
            dialog.Document = printDoc;
            dialog.AllowPrintToFile = false;
            dialog.AllowSelection = false;
            dialog.AllowCurrentPage = false;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Printing happens only on OK. The using declarations dispose the print document
                // and the PDF when the method returns.
                printDoc.Print();
            }
            



        }

    }
}
