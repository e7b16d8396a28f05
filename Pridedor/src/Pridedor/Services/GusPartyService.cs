/*
 * Looks up a Polish taxpayer by NIP through the GUS BIR JSON endpoint and maps the result to a
 * Party. GetByNipAsync checks the NIP locally, downloads an API key, logs in for a session id,
 * searches by NIP, then fetches a full report for the REGON it finds to fill building and
 * apartment numbers, e-mail and phone. Whenever a session was obtained, it is logged out in a
 * finally block. Every remote call goes through SendJsonAsync, which posts JSON, sends the session
 * id in the sid header and unwraps the "d" property. XML payloads are parsed with DTDs prohibited.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Services;

/// <summary>
/// Retrieves taxpayer data from GUS BIR for a Polish NIP number.
/// </summary>
public sealed class GusPartyService
{
    /// <summary>
    /// Location from which the GUS API key is downloaded.
    /// </summary>
    public static readonly Uri ApiKeyEndpoint = new("https://www.dalnonex.pl/Wersje/Gus.txt");

    /// <summary>
    /// GUS BIR production endpoint.
    /// </summary>
    public static readonly Uri ProductionEndpoint =
        new("https://wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc/ajaxEndpoint/");

    /// <summary>
    /// Supplied by the caller and never disposed by this class.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Uri _apiKeyEndpoint;
    private readonly Uri _endpoint;

    /// <summary>
    /// Initializes a new instance of the <see cref="GusPartyService"/> class.
    /// </summary>
    /// <param name="httpClient">HTTP client instance.</param>
    /// <param name="endpoint">GUS BIR endpoint. When <c>null</c>, the production endpoint is used.</param>
    /// <param name="apiKeyEndpoint">API key endpoint. When <c>null</c>, the default API key location is used.</param>
    public GusPartyService(HttpClient httpClient, Uri? endpoint = null, Uri? apiKeyEndpoint = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Both endpoints can be overridden.
        _endpoint = endpoint ?? ProductionEndpoint;
        _apiKeyEndpoint = apiKeyEndpoint ?? ApiKeyEndpoint;
    }

    /// <summary>
    /// Retrieves a generic invoice party by a Polish 10-digit NIP.
    /// </summary>
    /// <param name="nip">Polish 10-digit NIP number. Spaces and dashes are accepted.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The retrieved party, or <c>null</c> when GUS does not find the taxpayer.</returns>
    public async Task<Party?> GetByNipAsync(string nip, CancellationToken cancellationToken = default)
    {
        // Validation runs before any network call, so malformed input throws ArgumentException
        // without logging in.
        var normalizedNip = NormalizeAndValidateNip(nip);

        // Declared outside the try so the finally block can see whether login succeeded.
        string? sessionId = null;

        try
        {
            sessionId = await LoginAsync(cancellationToken).ConfigureAwait(false);

            // Anonymous-object property names become the JSON keys unchanged, so they must match
            // the service's parameter names.
            var searchXml = await SendJsonAsync(
                    "daneSzukaj",
                    new
                    {
                        pParametryWyszukiwania = new
                        {
                            Nip = normalizedNip,
                            Regon = string.Empty
                        },
                        pObiektyPrawneWczytajPubl = "true"
                    },
                    sessionId,
                    cancellationToken)
                .ConfigureAwait(false);

            // An empty search payload is treated as "not found" rather than as an error.
            if (string.IsNullOrWhiteSpace(searchXml))
                return null;

            var searchDocument = ParseResponseXml(searchXml);
            // Matched by local name only, so any XML namespace on the response is ignored.
            var entities = searchDocument.Descendants()
                .Where(element => element.Name.LocalName == "dane")
                .ToArray();

            if (entities.Length == 0)
                return null;

            // More than one match is an error rather than a choice. The NIP is masked in the
            // message.
            if (entities.Length > 1)
            {
                throw new InvalidOperationException(
                    $"GUS returned more than one entity for NIP {MaskNip(normalizedNip)}.");
            }

            var entity = entities[0];
            var type = GetField(entity, "Typ");
            var regon = GetField(entity, "Regon");
            // The report is null when Regon is missing or Typ is neither "F" nor "P"; the lookup
            // still succeeds using the search fields only.
            var fullReport = await GetFullReportAsync(regon, type, sessionId, cancellationToken)
                .ConfigureAwait(false);

            // Prefers the NIP GUS returned and falls back to the normalized input.
            var returnedNip = GetField(entity, "Nip") ?? normalizedNip;
            var name = GetField(entity, "Nazwa")
                       ?? throw new InvalidOperationException(
                           $"GUS returned an entity for NIP {MaskNip(normalizedNip)} without a name.");

            // Tries the legal-person field, then the natural-person field from the full report,
            // then the search record's own building number.
            var buildingNumber = GetFirstField(
                fullReport,
                "praw_adSiedzNumerNieruchomosci",
                "fiz_adSiedzNumerNieruchomosci")
                ?? GetField(entity, "NrNieruchomosci");

            var apartmentNumber = GetFirstField(
                fullReport,
                "praw_adSiedzNumerLokalu",
                "fiz_adSiedzNumerLokalu")
                ?? GetField(entity, "NrLokalu");

            // CountryCode is always "PL". Email and Phone are null whenever no full report was
            // fetched.
            return new Party
            {
                NIP = returnedNip,
                Name = name,
                CountryCode = "PL",
                AddressLine = BuildAddressLine(entity, buildingNumber, apartmentNumber),
                Email = GetFirstField(fullReport, "praw_adresEmail", "fiz_adresEmail"),
                Phone = GetFirstField(fullReport, "praw_numerTelefonu", "fiz_numerTelefonu")
            };
        }
        finally
        {
            // Runs after success, after a null return and after an exception alike; failures while
            // logging out are swallowed.
            if (!string.IsNullOrWhiteSpace(sessionId))
                await TryLogoutAsync(sessionId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each lookup downloads the key again before logging in; the key itself is never cached.
    /// </summary>
    private async Task<string> LoginAsync(CancellationToken cancellationToken)
    {
        var apiKey = await GetApiKeyAsync(cancellationToken).ConfigureAwait(false);

        // No session id exists yet, so null is passed and no sid header is sent.
        var sessionId = (await SendJsonAsync(
                "Zaloguj",
                new { pKluczUzytkownika = apiKey },
                null,
                cancellationToken)
            .ConfigureAwait(false))
            .Trim();

        if (sessionId.Length == 0)
            throw new InvalidOperationException("GUS did not return a session identifier.");

        return sessionId;
    }

    private async Task<XDocument?> GetFullReportAsync(
        string regon,
        string type,
        string sessionId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(regon))
            return null;

        // "F" and "P" pick the two report names; any other type gives no full report.
        var reportName = type switch
        {
            "F" => "PublDaneRaportDzialalnoscFizycznejCeidg",
            "P" => "PublDaneRaportPrawna",
            _ => null
        };

        if (reportName == null)
            return null;

        var reportXml = await SendJsonAsync(
                "DanePobierzPelnyRaport",
                new
                {
                    pRegon = regon,
                    pNazwaRaportu = reportName
                },
                sessionId,
                cancellationToken)
            .ConfigureAwait(false);

        // An empty payload gives null instead of a parse failure.
        return string.IsNullOrWhiteSpace(reportXml)
            ? null
            : ParseResponseXml(reportXml);
    }

    private async Task<string> GetApiKeyAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _apiKeyEndpoint);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        // The key is read as raw bytes so that DecodeApiKey can choose the text encoding.
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // The key file is plain text; a trailing line break is not part of the key.
        var apiKey = DecodeApiKey(content).Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("The GUS API key endpoint returned an empty response.");

        return apiKey;
    }

    private async Task TryLogoutAsync(string sessionId)
    {
        try
        {
            // CancellationToken.None lets the logout be attempted even after the caller's token
            // has been cancelled.
            await SendJsonAsync("Wyloguj", new { pIdentyfikatorSesji = sessionId }, sessionId, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // Session cleanup must not hide the original GUS lookup failure.
        }
    }

    private async Task<string> SendJsonAsync(
        string method,
        object body,
        string? sessionId,
        CancellationToken cancellationToken)
    {
        // The method name is resolved against _endpoint, so the endpoint must end with "/";
        // otherwise its last segment would be replaced instead of extended.
        var requestUri = new Uri(_endpoint, method);
        var requestJson = JsonSerializer.Serialize(body);

        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
        };

        // An empty or whitespace session id adds no header.
        if (!string.IsNullOrWhiteSpace(sessionId))
            request.Headers.TryAddWithoutValidation("sid", sessionId);

        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // The body is read before the status check, but the error message carries only the status
        // code.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"GUS BIR method '{method}' returned HTTP {(int)response.StatusCode} ({response.StatusCode}).");
        }

        // A body that is not JSON makes JsonDocument.Parse throw JsonException.
        using var document = JsonDocument.Parse(responseJson);

        if (!document.RootElement.TryGetProperty("d", out var value))
        {
            throw new InvalidOperationException(
                $"GUS BIR method '{method}' returned a response without the 'd' property.");
        }

        // A string value is returned as its contents and a JSON null as "". Any other kind is
        // returned as raw JSON text, so the number 5 gives "5".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Null => string.Empty,
            _ => value.ToString()
        };
    }

    private static XDocument ParseResponseXml(string xml)
    {
        // Prohibit makes any DOCTYPE throw XmlException, and a null resolver stops external
        // resources from being fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        using var stringReader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(stringReader, settings);

        return XDocument.Load(xmlReader, LoadOptions.None);
    }

    private static string DecodeApiKey(byte[] content)
    {
        // Byte-order marks are checked first: FF FE means UTF-16 little-endian, FE FF means
        // big-endian, and EF BB BF means UTF-8. The mark is skipped before decoding.
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return Encoding.Unicode.GetString(content, 2, content.Length - 2);

        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2);

        if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            return Encoding.UTF8.GetString(content, 3, content.Length - 3);

        // With no mark, an even length of at least 4 bytes with zero bytes at odd indices in at
        // least a quarter of the length is read as UTF-16 LE. "AB12" in that form has 8 bytes and
        // 4 such zeros (4 >= 2). ASCII text has no zeros, so it decodes as UTF-8.
        return content.Length >= 4 &&
               content.Length % 2 == 0 &&
               content.Where((_, index) => index % 2 == 1).Count(value => value == 0) >= content.Length / 4
                    ? Encoding.Unicode.GetString(content)
                    : Encoding.UTF8.GetString(content);
    }

    private static string? BuildAddressLine(
        XElement entity,
        string? buildingNumber,
        string? apartmentNumber)
    {
        var street = GetField(entity, "Ulica");
        var postalCode = GetField(entity, "KodPocztowy");
        var city = GetField(entity, "Miejscowosc");
        // Empty parts are dropped at each level. Street "Lipowa", building "5", apartment "2",
        // code "00-001" and city "Kraków" give "Lipowa 5/2, 00-001 Kraków". When every part is
        // empty the result is "", not null.
        var buildingAndApartment = string.Join(
            "/", new[] { buildingNumber, apartmentNumber }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var street_and_building = string.Join(
            " ", new[] { street, buildingAndApartment }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var post_and_city = string.Join(
            " ", new[] { postalCode, city }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return string.Join(", ", new[] { street_and_building, post_and_city }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Searches every descendant of the report and takes the first element with each name in turn.
    /// Blank values fall through to the next name. A null document gives null.
    /// </summary>
    private static string? GetFirstField(XDocument? document, params string[] fieldNames)
    {
        if (document == null)
            return null;

        foreach (var fieldName in fieldNames)
        {
            var value = document.Descendants()
                .FirstOrDefault(element => element.Name.LocalName == fieldName)
                ?.Value.Trim();

            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    private static string? GetField(XElement entity, string fieldName)
    {
        // Only direct children of the entity are searched.
        var value = entity.Elements()
            .FirstOrDefault(element => element.Name.LocalName == fieldName)
            ?.Value
            .Trim();

        // Blank values become null so callers can chain ?? fallbacks.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string NormalizeAndValidateNip(string nip)
    {
        // A null NIP throws ArgumentNullException; an empty or whitespace NIP throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(nip);

        // Hyphens and whitespace are removed, so "123-456-32-18" becomes "1234563218".
        var normalized = new string(nip
            .Where(character => character != '-' && !char.IsWhiteSpace(character))
            .ToArray());

        if (normalized.Length != 10 || normalized.Any(character => !char.IsDigit(character)))
            throw new ArgumentException("A Polish NIP must contain exactly 10 digits.", nameof(nip));

        // Weighted sum of the first nine digits modulo 11 must equal the tenth. For 1234563218:
        // 6+10+21+8+15+24+15+12+7 = 118, and 118 mod 11 = 8, which matches the last digit.
        int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        var checksum = normalized
            .Take(9)
            .Select((character, index) => (character - '0') * weights[index])
            .Sum() % 11;

        if (checksum == 10 || checksum != normalized[9] - '0')
            throw new ArgumentException("The Polish NIP checksum is invalid.", nameof(nip));

        return normalized;
    }

    /// <summary>
    /// Keeps only the last four digits, so "1234563218" becomes "******3218". The input is already
    /// validated to 10 digits.
    /// </summary>
    private static string MaskNip(string nip) =>
        "******" + nip[^4..];
}
