// Stand-in for PdfiumViewer (PdfDocument.Load, CreatePrintDocument) and Windows Forms printing (PrintDialog,
// DialogResult, the print document). The printer is a folder: PRIDEDOR_PRINT_SPOOL, default <temp>/pridedor-print-spool;
// the dialog answers OK and Print() puts the PDF there under the document's DocumentName.
// The print document lives in namespace PdfiumViewer, not System.Drawing.Printing, because the program also
// references System.Drawing.Common (through QRCoder), which has a type of that full name.
using PdfiumViewer;

namespace PdfiumViewer
{
    public sealed class PdfDocument : IDisposable
    {
        private readonly byte[] _content;

        private PdfDocument(byte[] content) => _content = content;

        public static PdfDocument Load(string path)
        {
            var content = File.ReadAllBytes(path);
            if (!content.AsSpan().StartsWith("%PDF-"u8))
                throw new InvalidDataException($"Not a PDF file: {path}");
            return new PdfDocument(content);
        }

        public PrintDocument CreatePrintDocument() => new(_content);

        public void Dispose() { }
    }

    public sealed class PrintDocument(byte[] content) : IDisposable
    {
        public string DocumentName { get; set; } = "document";

        public void Print()
        {
            var spool = Environment.GetEnvironmentVariable("PRIDEDOR_PRINT_SPOOL") is { Length: > 0 } dir
                ? dir : Path.Combine(Path.GetTempPath(), "pridedor-print-spool");
            Directory.CreateDirectory(spool);
            File.WriteAllBytes(Path.Combine(spool, Path.GetFileName(DocumentName)), content);
        }

        public void Dispose() { }
    }
}

namespace System.Windows.Forms
{
    public enum DialogResult { None, OK }

    public sealed class PrintDialog : IDisposable
    {
        public bool AllowSomePages { get; set; }
        public bool UseEXDialog { get; set; }
        public bool AllowPrintToFile { get; set; }
        public bool AllowSelection { get; set; }
        public bool AllowCurrentPage { get; set; }
        public PrintDocument? Document { get; set; }

        public DialogResult ShowDialog() => DialogResult.OK;

        public void Dispose() { }
    }
}
