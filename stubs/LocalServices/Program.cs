// Stand-in for GUS BIR (the API-key file and the BIR ajaxEndpoint), the NBP table A rates API and the update
// server (version file and installer): one HTTP server on 127.0.0.1 that looks everything up in data/.
// Paths are the real services' paths, so the program only needs its base addresses pointed here.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LOCALSERVICES_PORT") ?? "5080";
var data = Path.Combine(AppContext.BaseDirectory, "data");
var readOptions = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, PropertyNameCaseInsensitive = true };
var writeOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var sessions = new HashSet<string>();
const string GusPath = "/wsBIR/UslugaBIRzewnPubl.svc/ajaxEndpoint/", NbpPath = "/api/exchangerates/rates/a/";

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"LocalServices on http://127.0.0.1:{port}/ (data: {data})");

while (true)
{
    var context = await listener.GetContextAsync();
    var (request, response) = (context.Request, context.Response);
    try
    {
        var path = request.Url!.AbsolutePath;
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
        if (request.HttpMethod == "GET" && path == "/Wersje/Gus.txt")
            Send(response, 200, "text/plain", File.ReadAllBytes(Path.Combine(data, "gus-key.txt")));
        else if (request.HttpMethod == "GET" && path == "/Wersje/pridedor.ver")
            Send(response, 200, "text/plain", File.ReadAllBytes(Path.Combine(data, "pridedor.ver")));
        else if (request.HttpMethod == "GET" && path == "/pridedor_setup.exe")
            Send(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(data, "pridedor_setup.exe")));
        else if (request.HttpMethod == "POST" && path.StartsWith(GusPath) && Gus(path[GusPath.Length..], JsonNode.Parse(request.InputStream), request.Headers["sid"]) is { } d)
            Send(response, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(new { d }, writeOptions));
        else if (request.HttpMethod == "GET" && path.StartsWith(NbpPath))
            Nbp(response, path[NbpPath.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries));
        else
            Send(response, 404, "text/plain", "404 NotFound"u8.ToArray());
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex);
        Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
    }
}

// GUS BIR: "d" is the session id, the XML result, "" for no data (wrong key, unknown session, nothing found),
// or true for Wyloguj. An unknown method gives null, answered with 404.
object? Gus(string method, JsonNode? body, string? sid)
{
    if (method == "Zaloguj")
    {
        if ((string?)body?["pKluczUzytkownika"] != File.ReadAllText(Path.Combine(data, "gus-key.txt")).Trim())
            return "";
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        sessions.Add(id);
        return id;
    }
    if (method is not ("daneSzukaj" or "DanePobierzPelnyRaport" or "Wyloguj"))
        return null;
    if (sid == null || !sessions.Contains(sid))
        return "";
    if (method == "Wyloguj")
        return sessions.Remove(sid);

    var companies = JsonSerializer.Deserialize<Company[]>(File.ReadAllText(Path.Combine(data, "companies.json")), readOptions)!;
    if (method == "daneSzukaj")
    {
        var nip = (string?)body?["pParametryWyszukiwania"]?["Nip"];
        var c = companies.FirstOrDefault(c => c.Nip == nip);
        return c == null ? "" : Xml(null, ("Regon", c.Regon), ("Nip", c.Nip), ("Nazwa", c.Name), ("Ulica", c.Street),
            ("NrNieruchomosci", c.Building), ("NrLokalu", c.Apartment), ("KodPocztowy", c.PostalCode), ("Miejscowosc", c.City), ("Typ", c.Type));
    }

    var (regon, report) = ((string?)body?["pRegon"], (string?)body?["pNazwaRaportu"]);
    var (type, prefix) = report switch
    {
        "PublDaneRaportPrawna" => ("P", "praw_"),
        "PublDaneRaportDzialalnoscFizycznejCeidg" => ("F", "fiz_"),
        _ => ("", "")
    };
    var r = companies.FirstOrDefault(c => c.Regon == regon && c.Type == type);
    return r == null ? "" : Xml(prefix, ("adSiedzNumerNieruchomosci", r.Building), ("adSiedzNumerLokalu", r.Apartment),
        ("adresEmail", r.Email), ("numerTelefonu", r.Phone));
}

// NBP table A: {code}/{date} or {code}/{from}/{to}; no rate in the range gives 404, a malformed date 400.
void Nbp(HttpListenerResponse response, string[] parts)
{
    if (parts.Length is < 2 or > 3 || !parts[1..].All(p => DateOnly.TryParseExact(p, "yyyy-MM-dd", out _)))
    {
        Send(response, 400, "text/plain", "400 BadRequest - Błędny zakres dat"u8.ToArray());
        return;
    }
    var (code, from, to) = (parts[0].ToUpperInvariant(), parts[1], parts[^1]);
    var rates = JsonSerializer.Deserialize<Table[]>(File.ReadAllText(Path.Combine(data, "nbp-table-a.json")), readOptions)!
        .Where(t => string.CompareOrdinal(t.EffectiveDate, from) >= 0 && string.CompareOrdinal(t.EffectiveDate, to) <= 0 && t.Rates.ContainsKey(code))
        .Select(t => new { no = t.No, effectiveDate = t.EffectiveDate, mid = t.Rates[code] })
        .ToArray();
    if (rates.Length == 0)
        Send(response, 404, "text/plain", "404 NotFound - Not Found - Brak danych"u8.ToArray());
    else
        Send(response, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(new { table = "A", code, rates }, writeOptions));
}

static string Xml(string? prefix, params (string Name, string Value)[] fields) =>
    new XElement("root", new XElement("dane", fields.Select(f => new XElement(prefix + f.Name, f.Value)))).ToString(SaveOptions.DisableFormatting);

static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = contentType;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
    response.Close();
}

record Company(string Nip, string Regon, string Type, string Name, string Street, string Building, string Apartment,
    string PostalCode, string City, string Email, string Phone);

record Table(string No, string EffectiveDate, Dictionary<string, decimal> Rates);
