using System;

namespace Pridedor.Rendering.Models.InvoiceModel
{
    /// <summary>
    /// Dane faktury korygowanej.
    /// </summary>
    public class CorrectionInfo
    {
        /// <summary>Data wystawienia oryginalnej faktury.</summary>
        public DateTime? CorrectedInvoiceDate { get; init; }

        /// <summary>Numer oryginalnej faktury.</summary>
        public string? CorrectedInvoiceNumber { get; init; }

        /// <summary>Numer KSeF oryginalnej faktury.</summary>
        public string? CorrectedKsefNumber { get; init; }
    }
}
