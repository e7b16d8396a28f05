/*
 * Looks up a currency's mid exchange rate from the NBP web API for a given date, or for the latest
 * earlier date that has one. GetRateOnOrBeforeAsync limits the date to today, asks for every rate
 * in a 14-day window ending there, and returns the newest one. It returns null when the API
 * answers 404 or the reply holds no rates. The two nested classes give the shape the JSON reply is
 * read into.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pridedor.Services;

public sealed class NbpExchangeRateService(HttpClient httpClient, Uri? endpoint = null)
{
    /// <summary>
    /// Width in days of the requested window; if nothing was published in the 14 days up to the
    /// date, the lookup yields null.
    /// </summary>
    private const int LookbackDays = 14;

    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly Uri _endpoint = endpoint ?? ProductionEndpoint;

    public static readonly Uri ProductionEndpoint = new("https://api.nbp.pl/api/exchangerates/rates/a/");

    public async Task<NbpExchangeRate?> GetRateOnOrBeforeAsync(
        string currencyCode,
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);

        // date.Date drops the time of day, and a future date becomes today, so the window is
        // always [today-14, today] or earlier.
        var to = date.Date > DateTime.Today ? DateTime.Today : date.Date;
        var from = to.AddDays(-LookbackDays);
        // The relative path, such as "eur/<from>/<to>/?format=json", is resolved against
        // _endpoint, so the base must end with "/" or its last segment is replaced; invariant
        // culture keeps the dates in yyyy-MM-dd with ASCII digits.
        var uri = new Uri(
            _endpoint,
            string.Create(CultureInfo.InvariantCulture, $"{currencyCode.Trim().ToLowerInvariant()}/{from:yyyy-MM-dd}/{to:yyyy-MM-dd}/?format=json"));

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.ParseAdd("application/json");

        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A 404 is treated as "no rate" rather than an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"NBP API returned HTTP {(int)response.StatusCode} ({response.StatusCode}).");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var payload = await JsonSerializer.DeserializeAsync<NbpRatesResponse>(
            stream,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Sorting by EffectiveDate and taking the last picks the newest rate in the window; a
        // missing or empty array gives null.
        var rate = payload?.Rates?
            .OrderBy(rate => rate.EffectiveDate)
            .LastOrDefault();
        // A missing code in the reply falls back to the uppercased requested code, and a missing
        // table number becomes an empty string.
        return rate is null
            ? null
            : new NbpExchangeRate(payload?.Code ?? currencyCode.ToUpperInvariant(), rate.Mid, rate.EffectiveDate, rate.No ?? string.Empty);
    }

    private sealed class NbpRatesResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; init; }

        [JsonPropertyName("rates")]
        public NbpRate[]? Rates { get; init; }
    }

    private sealed class NbpRate
    {
        [JsonPropertyName("no")]
        public string? No { get; init; }

        [JsonPropertyName("effectiveDate")]
        public DateTime EffectiveDate { get; init; }

        [JsonPropertyName("mid")]
        public decimal Mid { get; init; }
    }
}
