using System;
using System.IO;
using LiteDB;
using Pridedor.Models;

namespace Pridedor.Services
{
    /// <summary>
    /// Stores the paid flag for each invoice in a LiteDB file in the application data folder. The
    /// service owns the database and must be disposed.
    /// </summary>
    public class InvoiceInfoService : IDisposable
    {
        private readonly LiteDatabase _db;
        private readonly ILiteCollection<InvoiceInfo> _payments;
        private const string DbFile = "invoice_info.db";

        public InvoiceInfoService(FileService fileService)
        {

            if (fileService == null)
                throw new ArgumentNullException(nameof(fileService));

            var path = Path.Combine(fileService.AppDataPath, DbFile);

            // Connection=shared lets several processes open the same database file
            _db = new LiteDatabase($"Filename={path};Connection=shared");
            _payments = _db.GetCollection<InvoiceInfo>("invoice_info");

        }

        /// <summary>
        /// Returns true if the invoice (by KSeF Number) is marked as paid, false otherwise.
        /// </summary>
        public bool IsPaid(string ksefNumber)
        {
            if (string.IsNullOrWhiteSpace(ksefNumber))
                return false;

            // The KSeF number is the document id, so each invoice has at most one record.
            var invoice = _payments.FindById(ksefNumber);
            return invoice?.IsPaid ?? false;
        }

        /// <summary>
        /// Sets the paid state for the given invoice. If a record already exists, updates it; otherwise inserts a new record.
        /// </summary>
        /// <param name="ksefNumber">KSeF number of the invoice (unique key)</param>
        /// <param name="isPaid">True to mark as paid, false to mark as unpaid</param>
        public void SetPaid(string ksefNumber, bool isPaid)
        {
            // A blank number is ignored without error, which matches IsPaid reporting false for
            // it.
            if (string.IsNullOrWhiteSpace(ksefNumber))
                return;

            // Any other fields of an existing record are replaced. The whole document is written,
            // with the edit time in UTC.
            var record = new InvoiceInfo
            {
                Id = ksefNumber,
                IsPaid = isPaid,
                lastEdited = DateTime.UtcNow
            };

            _payments.Upsert(record);
        }

        /// <summary>
        /// Disposes the underlying LiteDB database connection.
        /// </summary>
        public void Dispose()
        {
            _db?.Dispose();
        }
    }
}
