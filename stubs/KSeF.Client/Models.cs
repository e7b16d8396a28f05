// Stand-in for the KSeF.Client library and the KSeF server: the data types, enums and exceptions
// the program's call sites use, written from those call sites.
using System.Net;
using KSeF.Client.Core.Models;

namespace KSeF.Client.Core.Models
{
    public class InvoiceStatusInfo
    {
        public int Code { get; set; }
        public string Description { get; set; } = "";
        public List<string>? Details { get; set; }
    }

    public class FileMetadata
    {
        public string HashSHA { get; set; } = "";
        public long FileSize { get; set; }
    }
}

namespace KSeF.Client.Core.Exceptions
{
    public class KsefApiException(string message, HttpStatusCode statusCode) : Exception(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }

    public class KsefRateLimitException(string message) : KsefApiException(message, HttpStatusCode.TooManyRequests);
}

namespace KSeF.Client.Core.Models.Authorization
{
    public class TokenInfo
    {
        public string Token { get; set; } = "";
        public DateTimeOffset ValidUntil { get; set; }
    }

    public class AuthenticationChallengeResponse
    {
        public string Challenge { get; set; } = "";
        public DateTimeOffset Timestamp { get; set; }
        public long TimestampMs { get; set; }
    }

    public class SignatureResponse
    {
        public string ReferenceNumber { get; set; } = "";
        public TokenInfo AuthenticationToken { get; set; } = new();
    }

    public class AuthStatus
    {
        public InvoiceStatusInfo Status { get; set; } = new();
    }

    public class AuthTokensResponse
    {
        public TokenInfo AccessToken { get; set; } = new();
        public TokenInfo RefreshToken { get; set; } = new();
    }

    public class RefreshTokenResponse
    {
        public TokenInfo AccessToken { get; set; } = new();
    }

    public class AuthKsefTokenRequest
    {
        public string Challenge { get; set; } = "";
        public AuthenticationTokenContextIdentifierType ContextType { get; set; }
        public string ContextValue { get; set; } = "";
        public string EncryptedToken { get; set; } = "";
    }

    public class AuthTokenRequest
    {
        public string Challenge { get; set; } = "";
        public AuthenticationTokenContextIdentifierType ContextType { get; set; }
        public string ContextValue { get; set; } = "";
        public AuthenticationTokenSubjectIdentifierTypeEnum SubjectIdentifierType { get; set; }
    }

    public enum AuthenticationTokenContextIdentifierType { Nip }

    public enum AuthenticationTokenSubjectIdentifierTypeEnum { CertificateSubject }
}

namespace KSeF.Client.Core.Models.Sessions
{
    public enum SessionType { Online, Batch }

    public enum SessionStatus { Processing, Succeeded, Failed }

    public class EncryptionInfo
    {
        public string EncryptedSymmetricKey { get; set; } = "";
        public string InitializationVector { get; set; } = "";
    }

    public class EncryptionData
    {
        public byte[] CipherKey { get; set; } = [];
        public byte[] CipherIv { get; set; } = [];
        public EncryptionInfo EncryptionInfo { get; set; } = new();
    }

    public class SendInvoiceRequest
    {
        public string InvoiceHash { get; set; } = "";
        public long InvoiceSize { get; set; }
        public string EncryptedInvoiceHash { get; set; } = "";
        public long EncryptedInvoiceSize { get; set; }
        public string EncryptedInvoiceContent { get; set; } = "";
    }

    public class SendInvoiceResponse
    {
        public string ReferenceNumber { get; set; } = "";
    }

    public class SessionStatusResponse
    {
        public InvoiceStatusInfo? Status { get; set; }
        public int? SuccessfulInvoiceCount { get; set; }
    }

    public class SessionInvoice
    {
        public string ReferenceNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public string KsefNumber { get; set; } = "";
        public string InvoiceHash { get; set; } = "";
        public DateTimeOffset? InvoicingDate { get; set; }
        public Uri? UpoDownloadUrl { get; set; }
        public InvoiceStatusInfo Status { get; set; } = new();
    }

    public class SessionsFilter
    {
        public DateTimeOffset? DateCreatedFrom { get; set; }
        public DateTimeOffset? DateCreatedTo { get; set; }
        public List<SessionStatus>? Statuses { get; set; }
    }

    public class SessionListItem
    {
        public string ReferenceNumber { get; set; } = "";
        public DateTimeOffset DateCreated { get; set; }
        public SessionStatus Status { get; set; }
    }

    public class SessionsListResponse
    {
        public List<SessionListItem> Sessions { get; set; } = [];
        public string? ContinuationToken { get; set; }
    }

    public class SessionInvoicesResponse
    {
        public List<SessionInvoice> Invoices { get; set; } = [];
        public string? ContinuationToken { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Sessions.OnlineSession
{
    public class OpenOnlineSessionRequest
    {
        public string SystemCode { get; set; } = "";
        public string SchemaVersion { get; set; } = "";
        public string Value { get; set; } = "";
        public string EncryptedSymmetricKey { get; set; } = "";
        public string InitializationVector { get; set; } = "";
    }

    public class OpenOnlineSessionResponse
    {
        public string ReferenceNumber { get; set; } = "";
        public DateTimeOffset ValidUntil { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Invoices
{
    public enum SystemCode { FA3 }

    /// <summary>
    /// Each extension ignores its argument and returns the same fixed string. A second enum member
    /// would still get the "FA (3)", "1-0E" and "FA" values here, whereas the library gives each
    /// system code its own form code, schema version and value.
    /// </summary>
    public static class SystemCodeHelper
    {
        public static string GetSystemCode(this SystemCode code) => "FA (3)";
        public static string GetSchemaVersion(this SystemCode code) => "1-0E";
        public static string GetValue(this SystemCode code) => "FA";
    }

    public enum BuyerIdentifierType { Nip, VatUe, Other }

    public enum InvoicingMode { Online }

    public enum DateType { Invoicing }

    public enum InvoiceSubjectType { Subject1, Subject2 }

    public enum SortOrder { Asc, Desc }

    public class Seller
    {
        public string Nip { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class BuyerIdentifier
    {
        public BuyerIdentifierType Type { get; set; }
        public string Value { get; set; } = "";
    }

    public class Buyer
    {
        public BuyerIdentifier Identifier { get; set; } = new();
        public string Name { get; set; } = "";
    }

    public class InvoiceSummary
    {
        public string KsefNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset IssueDate { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public DateTimeOffset AcquisitionDate { get; set; }
        public DateTimeOffset PermanentStorageDate { get; set; }
        public Seller Seller { get; set; } = new();
        public Buyer Buyer { get; set; } = new();
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; } = "PLN";
        public InvoicingMode InvoicingMode { get; set; }
        public string InvoiceHash { get; set; } = "";
    }

    public class DateRange
    {
        public DateType DateType { get; set; }
        public DateTimeOffset From { get; set; }
        public DateTimeOffset To { get; set; }
    }

    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; } = new();
    }

    public class PagedInvoiceResponse
    {
        public List<InvoiceSummary> Invoices { get; set; } = [];
        public bool HasMore { get; set; }
    }
}

// Namespaces the callers import without using any of their types; a namespace exists in an
// assembly only if it holds a type.
namespace KSeF.Client.Extensions { public static class StandInNamespace; }
namespace KSeF.Client.Core.Interfaces { public static class StandInNamespace; }
namespace KSeF.Client.Core.Models.Certificates { public static class StandInNamespace; }
namespace KSeF.Client.Core.Models.Permissions { public static class StandInNamespace; }
namespace KSeF.Client.Core.Models.Online { public static class StandInNamespace; }
namespace KSeF.Client.Api.Builders.Certificates { public static class StandInNamespace; }
