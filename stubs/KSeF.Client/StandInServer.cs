// Stand-in for the KSeF.Client library and the KSeF server: an in-process, file-backed server
// behind IKSeFClient; it makes no network call. Its state lives in the folder named by
// KSEF_STANDIN_DIR (default <LocalApplicationData>/KSeFStandIn), shared by every program instance
// on this machine: the server key pair, sessions/<reference>.json and invoices/<KSeF number>.xml
// with its invoices/<KSeF number>.json index entry.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeF.Client.Api.Services.Internal;

/// <summary>
/// Emulates the KSeF authentication, online-session and invoice-reading calls inside the process. A
/// one-use challenge from GetAuthChallengeAsync must be redeemed by a token request or a signed-XML
/// request. The outcome of that request is held in memory until GetAccessTokenAsync trades it, once
/// only, for an access token and a refresh token. These tokens are HMAC-signed JSON that CheckToken
/// verifies, and every call made with an access token first passes Authorize, which also counts
/// requests per NIP. A session is opened with an RSA-wrapped AES key and stored as a file, and each
/// invoice sent to it is hash-checked, decrypted, judged by Process and appended to that file under
/// _sendLock. Challenges, authentication outcomes and request counts live only in this instance,
/// while sessions, invoices and the key are shared through the state folder.
/// </summary>
internal sealed class StandInServer : IKSeFClient
{
    // How long an authentication operation, the tokens and an online session stay valid.
    static readonly TimeSpan AuthLifetime = TimeSpan.FromMinutes(30), AccessLifetime = TimeSpan.FromHours(12),
        RefreshLifetime = TimeSpan.FromDays(7), SessionLifetime = TimeSpan.FromHours(12);
    static readonly ConcurrentDictionary<string, RSA> Keys = new();

    readonly string _dir = StateDir();
    readonly RSA _key;
    readonly byte[] _tokenKey;
    readonly int _requestsPerMinute = int.TryParse(Environment.GetEnvironmentVariable("KSEF_STANDIN_RATE_LIMIT"), out var n) ? n : 600;
    readonly ConcurrentDictionary<string, Queue<long>> _requests = new();
    readonly ConcurrentDictionary<string, long> _challenges = new();
    readonly ConcurrentDictionary<string, AuthOperation> _authOperations = new();
    readonly Lock _sendLock = new();

    public StandInServer()
    {
        _key = KeyFor(_dir);
        _tokenKey = SHA256.HashData(_key.ExportPkcs8PrivateKey());
    }

    internal static string StateDir() => Environment.GetEnvironmentVariable("KSEF_STANDIN_DIR") is { Length: > 0 } dir
        ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KSeFStandIn");

    /// <summary>The server's RSA key pair, made once per state folder and kept in it.</summary>
    internal static RSA KeyFor(string dir) => Keys.GetOrAdd(Path.GetFullPath(dir), d =>
    {
        Directory.CreateDirectory(d);
        var path = Path.Combine(d, "server-key.pem");
        if (!File.Exists(path))
            try { using var w = new StreamWriter(new FileStream(path, FileMode.CreateNew)); w.Write(RSA.Create(2048).ExportPkcs8PrivateKeyPem()); }
            catch (IOException) { } // another instance made it first
        var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(path));
        return rsa;
    });

    // ---- Authentication ----

    public Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default) => Run(() =>
    {
        var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var challenge = NewReference("CR");
        _challenges[challenge] = timestamp.ToUnixTimeMilliseconds();
        return new AuthenticationChallengeResponse { Challenge = challenge, Timestamp = timestamp, TimestampMs = timestamp.ToUnixTimeMilliseconds() };
    });

    /// <summary>The token arrives as RSA-OAEP("token|challenge timestamp ms"); any non-empty token is accepted.</summary>
    public Task<SignatureResponse> SubmitKsefTokenAuthRequestAsync(AuthKsefTokenRequest request, CancellationToken cancellationToken = default) => Run(() =>
    {
        string plain;
        try { plain = Encoding.UTF8.GetString(_key.Decrypt(Convert.FromBase64String(request.EncryptedToken), RSAEncryptionPadding.OaepSHA256)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { throw BadRequest("Nie można odszyfrować tokena KSeF."); }
        var separator = plain.LastIndexOf('|');
        var failure = !UseChallenge(request.Challenge, out var timestampMs) || separator < 0 || plain[(separator + 1)..] != timestampMs.ToString(CultureInfo.InvariantCulture)
            ? "Nieprawidłowe, wykorzystane lub niezgodne wyzwanie autoryzacyjne."
            : string.IsNullOrWhiteSpace(plain[..separator]) ? "Pusty token KSeF." : null;
        return StartAuthentication(request.ContextType == AuthenticationTokenContextIdentifierType.Nip ? request.ContextValue : null, failure);
    });

    /// <summary>The signed request must carry an enveloped XML signature over the whole document with the certificate in KeyInfo.</summary>
    public Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, bool verifyCertificateChain = false, bool strict = false, CancellationToken cancellationToken = default) => Run(() =>
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        try { doc.LoadXml(signedXml); }
        catch (XmlException e) { throw BadRequest($"Nieprawidłowy XML żądania uwierzytelnienia: {e.Message}"); }
        var context = doc.DocumentElement?["ContextIdentifier"]?.FirstChild as XmlElement;
        var failure = VerifySignature(doc, verifyCertificateChain)
            ?? (UseChallenge(doc.DocumentElement?["Challenge"]?.InnerText ?? "", out _) ? null : "Nieprawidłowe lub wykorzystane wyzwanie autoryzacyjne.");
        return StartAuthentication(context?.LocalName == nameof(AuthenticationTokenContextIdentifierType.Nip) ? context.InnerText : null, failure);
    });

    public Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        if (CheckToken(authenticationToken, "auth").Id != referenceNumber) throw Unauthorized();
        var operation = _authOperations.TryGetValue(referenceNumber, out var o) ? o : throw NotFound($"Uwierzytelnianie {referenceNumber} nie istnieje lub jego tokeny już pobrano.");
        return new AuthStatus { Status = new InvoiceStatusInfo { Code = operation.Code, Description = operation.Description } };
    });

    /// <summary>Redeems a successful authentication once for an access and a refresh token.</summary>
    public Task<AuthTokensResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var token = CheckToken(authenticationToken, "auth");
        if (!_authOperations.TryRemove(token.Id, out var operation) || operation.Code != 200)
            throw BadRequest("Uwierzytelnianie nie zakończyło się sukcesem albo jego tokeny już pobrano.");
        return new AuthTokensResponse
        {
            AccessToken = NewToken("access", token.Nip, token.Id, AccessLifetime),
            RefreshToken = NewToken("refresh", token.Nip, token.Id, RefreshLifetime)
        };
    });

    public Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var token = CheckToken(refreshToken, "refresh");
        return new RefreshTokenResponse { AccessToken = NewToken("access", token.Nip, token.Id, AccessLifetime) };
    });

    // ---- Online sessions and sending ----

    public Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var nip = Authorize(accessToken);
        // Only FA (3) is accepted here; other form codes that the KSeF server accepts are refused
        // with a 400.
        if (request.SystemCode != SystemCode.FA3.GetSystemCode() || request.SchemaVersion != SystemCode.FA3.GetSchemaVersion() || request.Value != SystemCode.FA3.GetValue())
            throw BadRequest($"Nieobsługiwany kod formularza {request.SystemCode} {request.SchemaVersion} {request.Value}.");
        byte[] key, iv;
        try
        {
            key = _key.Decrypt(Convert.FromBase64String(request.EncryptedSymmetricKey), RSAEncryptionPadding.OaepSHA256);
            iv = Convert.FromBase64String(request.InitializationVector);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { throw BadRequest("Nie można odszyfrować klucza symetrycznego sesji."); }
        if (key.Length != 32 || iv.Length != 16) throw BadRequest("Klucz sesji musi mieć 256 bitów, a wektor IV 128 bitów.");
        var now = DateTimeOffset.UtcNow;
        var session = new SessionRecord { ReferenceNumber = NewReference("SO"), Nip = nip, DateCreated = now, ValidUntil = now + SessionLifetime, Key = key, Iv = iv };
        Write("sessions", session.ReferenceNumber, ".json", JsonSerializer.SerializeToUtf8Bytes(session));
        return new OpenOnlineSessionResponse { ReferenceNumber = session.ReferenceNumber, ValidUntil = session.ValidUntil };
    });

    public Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var nip = Authorize(accessToken);
        lock (_sendLock)
        {
            var session = LoadSession(sessionReferenceNumber, nip);
            if (session.ValidUntil <= DateTimeOffset.UtcNow) throw BadRequest($"Sesja {sessionReferenceNumber} jest zamknięta.");
            byte[] encrypted, plain;
            try { encrypted = Convert.FromBase64String(request.EncryptedInvoiceContent); }
            catch (FormatException) { throw BadRequest("Treść faktury nie jest poprawnym Base64."); }
            CheckHash(encrypted, request.EncryptedInvoiceHash, request.EncryptedInvoiceSize, "zaszyfrowanej faktury");
            try
            {
                using var aes = Aes.Create();
                aes.Key = session.Key;
                plain = aes.DecryptCbc(encrypted, session.Iv);
            }
            catch (CryptographicException) { throw BadRequest("Nie można odszyfrować faktury kluczem sesji."); }
            CheckHash(plain, request.InvoiceHash, request.InvoiceSize, "faktury");
            // Checking here covers only the root element, the form code, the invoice number and
            // the seller NIP, and it finishes before the call returns; the KSeF server also
            // validates the invoice against the FA (3) XML schema.
            var invoice = Process(session, plain);
            session.Invoices.Add(invoice);
            Write("sessions", session.ReferenceNumber, ".json", JsonSerializer.SerializeToUtf8Bytes(session));
            return new SendInvoiceResponse { ReferenceNumber = invoice.ReferenceNumber };
        }
    });

    /// <summary>
    /// Accepts a well-formed FA (3) invoice with a number whose seller is the session's NIP and
    /// stores it exactly as sent; anything else is recorded as rejected.
    /// </summary>
    SessionInvoice Process(SessionRecord session, byte[] plain)
    {
        var result = new SessionInvoice { ReferenceNumber = NewReference("EE"), InvoiceHash = Convert.ToBase64String(SHA256.HashData(plain)) };
        XElement? root = null;
        string? error;
        try { root = XDocument.Load(new MemoryStream(plain)).Root; error = null; }
        catch (XmlException e) { error = $"Dokument nie jest poprawnym XML: {e.Message}"; }
        result.InvoiceNumber = Value(root, "Fa", "P_2");
        error ??= root?.Name.LocalName != "Faktura" ? "Element główny dokumentu nie jest elementem Faktura."
            : Child(Child(root, "Naglowek"), "KodFormularza")?.Attribute("kodSystemowy")?.Value != SystemCode.FA3.GetSystemCode() ? "Dokument nie jest fakturą FA (3)."
            : result.InvoiceNumber.Length == 0 ? "Brak numeru faktury (Fa/P_2)."
            : null;
        var seller = Value(root, "Podmiot1", "DaneIdentyfikacyjne", "NIP");
        if (error is not null)
        {
            result.Status = new InvoiceStatusInfo { Code = 450, Description = "Faktura odrzucona: nieprawidłowy dokument FA (3).", Details = [error] };
            return result;
        }
        if (seller != session.Nip)
        {
            result.Status = new InvoiceStatusInfo { Code = 410, Description = $"Faktura odrzucona: NIP sprzedawcy {seller} nie jest NIP-em sesji {session.Nip}.", Details = [] };
            return result;
        }
        var now = DateTimeOffset.UtcNow;
        var prefix = $"{seller}-{now:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(6))}";
        var ksefNumber = $"{prefix}-{SHA256.HashData(Encoding.ASCII.GetBytes(prefix))[0]:X2}";
        Write("invoices", ksefNumber, ".xml", plain);
        Write("invoices", ksefNumber, ".json", JsonSerializer.SerializeToUtf8Bytes(
            new InvoiceRecord(ksefNumber, seller, Value(root, "Podmiot2", "DaneIdentyfikacyjne", "NIP"), now, session.ReferenceNumber)));
        result.KsefNumber = ksefNumber;
        result.InvoicingDate = now;
        // The receipt link uses a private ksef-standin scheme that only GetUpoAsync in this class
        // resolves, whereas the KSeF server gives an HTTPS download address.
        result.UpoDownloadUrl = new Uri($"ksef-standin://upo/{session.ReferenceNumber}/{ksefNumber}");
        result.Status = new InvoiceStatusInfo { Code = 200, Description = "Sukces" };
        return result;
    }

    public Task<SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var session = LoadSession(sessionReferenceNumber, Authorize(accessToken));
        var open = session.ValidUntil > DateTimeOffset.UtcNow;
        return new SessionStatusResponse
        {
            Status = new InvoiceStatusInfo { Code = open ? 100 : 170, Description = open ? "Sesja otwarta" : "Sesja zamknięta" },
            SuccessfulInvoiceCount = session.Invoices.Count(i => i.Status.Code == 200)
        };
    });

    public Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
        LoadSession(sessionReferenceNumber, Authorize(accessToken)).Invoices.FirstOrDefault(i => i.ReferenceNumber == invoiceReferenceNumber)
        ?? throw NotFound($"Faktura {invoiceReferenceNumber} nie istnieje w sesji {sessionReferenceNumber}."));

    /// <summary>
    /// Online sessions of the token's NIP; a session lists as Succeeded with an accepted invoice,
    /// Failed with invoices but none accepted, otherwise Processing. There are no batch sessions.
    /// </summary>
    public Task<SessionsListResponse> GetSessionsAsync(SessionType type, string accessToken, int pageSize, string? continuationToken, SessionsFilter filter, CancellationToken cancellationToken = default) => Run(() =>
    {
        var nip = Authorize(accessToken);
        var sessions = (type == SessionType.Online ? ReadAll<SessionRecord>("sessions") : [])
            .Where(s => s.Nip == nip)
            .Select(s => new SessionListItem
            {
                ReferenceNumber = s.ReferenceNumber,
                DateCreated = s.DateCreated,
                Status = s.Invoices.Any(i => i.Status.Code == 200) ? SessionStatus.Succeeded : s.Invoices.Count > 0 ? SessionStatus.Failed : SessionStatus.Processing
            })
            .Where(s => !(s.DateCreated < filter.DateCreatedFrom) && !(s.DateCreated > filter.DateCreatedTo)
                && (filter.Statuses is not { Count: > 0 } statuses || statuses.Contains(s.Status)))
            .OrderBy(s => s.DateCreated).ToList();
        var (page, next) = Page(sessions, pageSize, continuationToken);
        return new SessionsListResponse { Sessions = page, ContinuationToken = next };
    });

    public Task<SessionInvoicesResponse> GetSessionInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize, string? continuationToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var (page, next) = Page(LoadSession(sessionReferenceNumber, Authorize(accessToken)).Invoices, pageSize, continuationToken);
        return new SessionInvoicesResponse { Invoices = page, ContinuationToken = next };
    });

    // ---- Reading invoices and receipts ----

    /// <summary>The invoice text exactly as sent (a byte order mark dropped), for its seller or buyer only.</summary>
    public Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
    {
        var nip = Authorize(accessToken);
        var path = FilePath("invoices", ksefNumber, ".json");
        var record = File.Exists(path) ? JsonSerializer.Deserialize<InvoiceRecord>(File.ReadAllBytes(path))! : throw NotFound($"Faktura {ksefNumber} nie istnieje.");
        if (record.SellerNip != nip && record.BuyerNip != nip) throw new KsefApiException($"Brak dostępu do faktury {ksefNumber}.", HttpStatusCode.Forbidden);
        return File.ReadAllText(FilePath("invoices", ksefNumber, ".xml"));
    });

    /// <summary>The receipt behind a download URL from <see cref="SessionInvoice.UpoDownloadUrl"/>.</summary>
    public Task<string> GetUpoAsync(Uri uri, CancellationToken cancellationToken = default) => Run(() =>
    {
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (uri.Scheme != "ksef-standin" || uri.Host != "upo" || segments.Length != 2) throw NotFound($"Nieznany adres UPO {uri}.");
        return Upo(LoadSession(Uri.UnescapeDataString(segments[0]), null), Uri.UnescapeDataString(segments[1]));
    });

    public Task<string> GetSessionInvoiceUpoByKsefNumberAsync(string sessionReferenceNumber, string ksefNumber, string accessToken, CancellationToken cancellationToken = default) => Run(() =>
        Upo(LoadSession(sessionReferenceNumber, Authorize(accessToken)), ksefNumber));

    static string Upo(SessionRecord session, string ksefNumber)
    {
        var invoice = session.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && i.Status.Code == 200)
            ?? throw NotFound($"Brak przyjętej faktury {ksefNumber} w sesji {session.ReferenceNumber}.");
        // The receipt is a short unsigned XML with only these fields, not the signed UPO document
        // that the KSeF server issues.
        return new XElement("Potwierdzenie",
            new XElement("NumerReferencyjnySesji", session.ReferenceNumber),
            new XElement("Dokument",
                new XElement("NipSprzedawcy", session.Nip),
                new XElement("NumerKSeFDokumentu", ksefNumber),
                new XElement("NumerFaktury", invoice.InvoiceNumber),
                new XElement("DataPrzydzieleniaNumeruKSeF", invoice.InvoicingDate),
                new XElement("SkrotDokumentu", invoice.InvoiceHash))).ToString();
    }

    /// <summary>
    /// Accepted invoices where the token's NIP is the seller (Subject1) or the buyer (Subject2),
    /// acceptance time within the range; <paramref name="pageOffset"/> is a page index.
    /// </summary>
    public Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int pageOffset, int pageSize, SortOrder sortOrder, CancellationToken cancellationToken = default) => Run(() =>
    {
        var nip = Authorize(accessToken);
        var range = filters.DateRange ?? throw BadRequest("Brak zakresu dat.");
        if (pageOffset < 0 || pageSize < 1) throw BadRequest("Nieprawidłowe stronicowanie.");
        var matches = ReadAll<InvoiceRecord>("invoices")
            .Where(r => (filters.SubjectType == InvoiceSubjectType.Subject1 ? r.SellerNip : r.BuyerNip) == nip
                && r.InvoicingDate >= range.From && r.InvoicingDate <= range.To);
        var sorted = (sortOrder == SortOrder.Desc ? matches.OrderByDescending(r => r.InvoicingDate) : matches.OrderBy(r => r.InvoicingDate)).ToList();
        return new PagedInvoiceResponse
        {
            Invoices = sorted.Skip(pageOffset * pageSize).Take(pageSize).Select(Summary).ToList(),
            HasMore = (pageOffset + 1) * pageSize < sorted.Count
        };
    });

    InvoiceSummary Summary(InvoiceRecord record)
    {
        var content = File.ReadAllBytes(FilePath("invoices", record.KsefNumber, ".xml"));
        var root = XDocument.Load(new MemoryStream(content)).Root;
        var fa = Child(root, "Fa");
        var buyer = Child(Child(root, "Podmiot2"), "DaneIdentyfikacyjne");
        var fields = fa?.Elements().ToList() ?? [];
        return new InvoiceSummary
        {
            KsefNumber = record.KsefNumber,
            InvoiceNumber = Value(fa, "P_2"),
            IssueDate = DateTimeOffset.TryParse(Value(fa, "P_1"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var issued) ? issued : record.InvoicingDate,
            InvoicingDate = record.InvoicingDate,
            AcquisitionDate = record.InvoicingDate,
            PermanentStorageDate = record.InvoicingDate,
            Seller = new Seller { Nip = record.SellerNip, Name = Value(root, "Podmiot1", "DaneIdentyfikacyjne", "Nazwa") },
            Buyer = new Buyer
            {
                Name = Value(buyer, "Nazwa"),
                Identifier = Value(buyer, "NIP") is { Length: > 0 } buyerNip ? new BuyerIdentifier { Type = BuyerIdentifierType.Nip, Value = buyerNip }
                    : Value(buyer, "NrVatUE") is { Length: > 0 } vatUe ? new BuyerIdentifier { Type = BuyerIdentifierType.VatUe, Value = Value(buyer, "KodUE") + vatUe }
                    : new BuyerIdentifier { Type = BuyerIdentifierType.Other, Value = Value(buyer, "NrID") }
            },
            NetAmount = fields.Where(e => e.Name.LocalName.StartsWith("P_13_")).Sum(e => Amount(e.Value)),
            VatAmount = fields.Where(e => e.Name.LocalName.StartsWith("P_14_") && !e.Name.LocalName.EndsWith('W')).Sum(e => Amount(e.Value)),
            GrossAmount = Amount(Value(fa, "P_15")),
            Currency = Value(fa, "KodWaluty") is { Length: > 0 } currency ? currency : "PLN",
            InvoicingMode = InvoicingMode.Online,
            InvoiceHash = Convert.ToBase64String(SHA256.HashData(content))
        };
    }

    // ---- Helpers ----

    sealed record AuthOperation(string Nip, int Code, string Description);
    sealed record TokenBody(string Kind, string Nip, string Id, long Expires);
    sealed record InvoiceRecord(string KsefNumber, string SellerNip, string BuyerNip, DateTimeOffset InvoicingDate, string SessionReferenceNumber);

    sealed class SessionRecord
    {
        public string ReferenceNumber { get; set; } = "";
        public string Nip { get; set; } = "";
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset ValidUntil { get; set; }
        public byte[] Key { get; set; } = [];
        public byte[] Iv { get; set; } = [];
        public List<SessionInvoice> Invoices { get; set; } = [];
    }

    /// <summary>Runs synchronous work with async semantics: failures surface from the awaited task.</summary>
    static Task<T> Run<T>(Func<T> work)
    {
        try { return Task.FromResult(work()); }
        catch (Exception e) { return Task.FromException<T>(e); }
    }

    static string NewReference(string kind) => $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}";

    bool UseChallenge(string challenge, out long timestampMs) => _challenges.TryRemove(challenge, out timestampMs)
        && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestampMs < 600_000;

    /// <summary>Records the outcome under a new reference; only a 10-digit NIP context is served.</summary>
    SignatureResponse StartAuthentication(string? nip, string? failure)
    {
        if (nip is not { Length: 10 } || !nip.All(char.IsAsciiDigit)) throw BadRequest($"Nieprawidłowy identyfikator kontekstu (NIP) {nip}.");
        var reference = NewReference("AU");
        _authOperations[reference] = failure is null
            ? new AuthOperation(nip, 200, "Uwierzytelnianie zakończone sukcesem")
            : new AuthOperation(nip, 450, $"Uwierzytelnianie zakończone niepowodzeniem: {failure}");
        return new SignatureResponse { ReferenceNumber = reference, AuthenticationToken = NewToken("auth", nip, reference, AuthLifetime) };
    }

    /// <summary>Checks the enveloped signature against the certificate it carries; null when valid, else the reason.</summary>
    static string? VerifySignature(XmlDocument doc, bool verifyCertificateChain)
    {
        if (doc.DocumentElement?["Signature", SignedXml.XmlDsigNamespaceUrl] is not { } element) return "Brak podpisu XML.";
        var signed = new SignedXml(doc);
        try { signed.LoadXml(element); }
        catch (CryptographicException e) { return $"Nieprawidłowa struktura podpisu: {e.Message}"; }
        var certificate = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates?.Cast<X509Certificate2>() ?? []).FirstOrDefault();
        if (certificate is null) return "Podpis nie zawiera certyfikatu.";
        if (signed.SignedInfo!.References.Cast<Reference>().All(r => r.Uri != "")) return "Podpis nie obejmuje całego dokumentu.";
        if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter) return "Certyfikat jest nieważny.";
        if (verifyCertificateChain && !certificate.Verify()) return "Nie można zweryfikować łańcucha certyfikatu.";
        Api.Services.EcdsaSha256Description.Register();
        AsymmetricAlgorithm? key = (AsymmetricAlgorithm?)certificate.GetRSAPublicKey() ?? certificate.GetECDsaPublicKey();
        try { return key is not null && signed.CheckSignature(key) ? null : "Nieprawidłowy podpis XML."; }
        catch (CryptographicException e) { return $"Nieprawidłowy podpis XML: {e.Message}"; }
    }

    /// <summary>Self-describing token: base64url(JSON body) "." base64url(HMAC-SHA256 under a key derived from the server key).</summary>
    TokenInfo NewToken(string kind, string nip, string id, TimeSpan lifetime)
    {
        var validUntil = DateTimeOffset.UtcNow + lifetime;
        // Tokens use this stub's own format, which only CheckToken here can read, not the JWTs
        // that the KSeF server issues.
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new TokenBody(kind, nip, id, validUntil.ToUnixTimeSeconds())));
        return new TokenInfo { Token = $"{body}.{Mac(body)}", ValidUntil = validUntil };
    }

    string Mac(string body) => Base64Url.EncodeToString(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(body)));

    TokenBody CheckToken(string? token, string kind)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 2 } || Mac(parts[0]) != parts[1]) throw Unauthorized();
        var body = JsonSerializer.Deserialize<TokenBody>(Base64Url.DecodeFromChars(parts[0]));
        return body is not null && body.Kind == kind && body.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? body : throw Unauthorized();
    }

    /// <summary>Checks an access token and the NIP's request rate (KSEF_STANDIN_RATE_LIMIT per minute, 600 by default).</summary>
    string Authorize(string accessToken)
    {
        var nip = CheckToken(accessToken, "access").Nip;
        var now = Environment.TickCount64;
        var window = _requests.GetOrAdd(nip, _ => new Queue<long>());
        lock (window)
        {
            while (window.Count > 0 && now - window.Peek() >= 60_000) window.Dequeue();
            if (window.Count >= _requestsPerMinute) throw new KsefRateLimitException($"Przekroczono limit {_requestsPerMinute} żądań na minutę dla NIP {nip}.");
            window.Enqueue(now);
        }
        return nip;
    }

    static void CheckHash(byte[] content, string hash, long size, string what)
    {
        if (content.LongLength != size || Convert.ToBase64String(SHA256.HashData(content)) != hash)
            throw BadRequest($"Skrót lub rozmiar {what} nie zgadza się z treścią.");
    }

    static (List<T> Page, string? Next) Page<T>(List<T> all, int pageSize, string? continuationToken)
    {
        var skip = string.IsNullOrEmpty(continuationToken) ? 0 : int.TryParse(continuationToken, out var s) && s >= 0 ? s : throw BadRequest("Nieprawidłowy token kontynuacji.");
        if (pageSize < 1) throw BadRequest("Nieprawidłowy rozmiar strony.");
        return (all.Skip(skip).Take(pageSize).ToList(), skip + pageSize < all.Count ? (skip + pageSize).ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>A session of the given NIP (any NIP when null); others' sessions count as missing.</summary>
    SessionRecord LoadSession(string referenceNumber, string? nip)
    {
        var path = FilePath("sessions", referenceNumber, ".json");
        var session = File.Exists(path) ? JsonSerializer.Deserialize<SessionRecord>(File.ReadAllBytes(path)) : null;
        return session is not null && (nip is null || session.Nip == nip) ? session : throw NotFound($"Sesja {referenceNumber} nie istnieje.");
    }

    IEnumerable<T> ReadAll<T>(string folder) => Directory.Exists(Path.Combine(_dir, folder))
        ? Directory.EnumerateFiles(Path.Combine(_dir, folder), "*.json").Select(f => JsonSerializer.Deserialize<T>(File.ReadAllBytes(f))!)
        : [];

    string FilePath(string folder, string name, string extension) =>
        name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains('\\')
            ? Path.Combine(_dir, folder, name + extension) : throw NotFound($"Nieprawidłowy identyfikator {name}.");

    /// <summary>Written beside and then moved in place, so other instances never read half a file.</summary>
    void Write(string folder, string name, string extension, byte[] content)
    {
        var path = FilePath(folder, name, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", content);
        File.Move(path + ".tmp", path, true);
    }

    static XElement? Child(XElement? parent, string localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    static string Value(XElement? element, params string[] path)
    {
        foreach (var name in path) element = Child(element, name);
        return element?.Value.Trim() ?? "";
    }

    static decimal Amount(string value) =>
        decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    static KsefApiException Unauthorized() => new("Token jest nieprawidłowy lub wygasł.", HttpStatusCode.Unauthorized);
    static KsefApiException NotFound(string message) => new(message, HttpStatusCode.NotFound);
    static KsefApiException BadRequest(string message) => new(message, HttpStatusCode.BadRequest);
}
