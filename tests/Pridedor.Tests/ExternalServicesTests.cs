/*
 * Runs the LocalServices program inside the test process on a free loopback port and builds the
 * program's own service collection, via AddApplicationServices, with every external endpoint
 * pointed at that server. The tests then check the GUS company lookup, NBP exchange rates, the
 * update check and installer download, and the release-notes filter through those services. Url is
 * a static property that is started once, so every test class in the process shares one server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Models;
using Pridedor.Services;
using Xunit;

namespace Pridedor.Tests;

/// <summary>
/// The LocalServices stand-in (GUS, NBP, update server) run in this process on a free loopback
/// port, and the program's services built as the program builds them, pointed at it.
/// </summary>
internal static class LocalServer
{
    /// <summary>
    /// The first read of Url starts the server; later reads reuse the same URL.
    /// </summary>
    public static string Url { get; } = Start();

    private static string Start()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped at once so that
        // LocalServices can bind the port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var entry = Assembly.Load("LocalServices").EntryPoint!;
        // Calls the assembly's entry point on the thread pool without awaiting it, passing the
        // port as the single string in args.
        _ = Task.Run(() => entry.Invoke(null, [new[] { port.ToString() }]));
        var url = $"http://127.0.0.1:{port}/";
        using var http = new HttpClient();
        // Polls the version file up to 100 times, 50 ms apart (about 5 s). Any failure counts as
        // "not up yet".
        for (var i = 0; i < 100; i++)
        {
            try { http.GetStringAsync(url + "Wersje/pridedor.ver").Wait(); return url; }
            catch { Task.Delay(50).Wait(); }
        }
        throw new InvalidOperationException("LocalServices did not start.");
    }

    /// <summary>
    /// Each call builds a new provider that the caller must dispose. The installer parameter lets a
    /// test point the installer URL at a file the server lacks.
    /// </summary>
    public static ServiceProvider Services(string installer = "pridedor_setup.exe")
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ServiceEndpoints:GusApiKeyUrl"] = Url + "Wersje/Gus.txt",
            ["ServiceEndpoints:GusEndpoint"] = Url + "wsBIR/UslugaBIRzewnPubl.svc/ajaxEndpoint/",
            ["ServiceEndpoints:NbpEndpoint"] = Url + "api/exchangerates/rates/a/",
            ["ServiceEndpoints:UpdateVersionUrl"] = Url + "Wersje/pridedor.ver",
            ["ServiceEndpoints:UpdateInstallerUrl"] = Url + installer,
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        // AddApplicationServices receives the same in-memory configuration that is registered as
        // IConfiguration.
        services.AddApplicationServices(config);
        return services.BuildServiceProvider();
    }
}

public class ExternalServicesTests
{
    [Fact]
    public async Task GusFindsACompanyByNipAndRefusesABadNip()
    {
        using var provider = LocalServer.Services();
        var gus = provider.GetRequiredService<GusPartyService>();

        // A NIP written with dashes is still found.
        var party = await gus.GetByNipAsync("525-123-45-60");
        Assert.Equal("LIPOWA SERWIS SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ", party!.Name);
        Assert.Equal("ul. Lipowa 5/2, 00-001 Warszawa", party.AddressLine);
        Assert.Equal(("biuro@lipowa-serwis.example", "221234567"), (party.Email, party.Phone));
        // 1111111111 passes the NIP checksum (weighted sum 45, 45 mod 11 = 1, matching the last
        // digit) but is not a known company, so the lookup gives null.
        Assert.Null(await gus.GetByNipAsync("1111111111"));
        // 5251234561 fails the checksum: the weighted sum of its first nine digits is 187, and 187
        // mod 11 = 0, not 1. It is refused with ArgumentException instead of being looked up.
        await Assert.ThrowsAsync<ArgumentException>(() => gus.GetByNipAsync("5251234561"));
    }

    [Fact]
    public async Task GusRefusesAWrongKeyAndAMissingKeyFile()
    {
        var endpoint = new Uri(LocalServer.Url + "wsBIR/UslugaBIRzewnPubl.svc/ajaxEndpoint/");
        // The key URL serves the version file, so its text is used as a GUS key and the lookup is
        // refused with InvalidOperationException. A missing key file fails the key download itself
        // with HttpRequestException.
        var wrongKey = new GusPartyService(new HttpClient(), endpoint, new Uri(LocalServer.Url + "Wersje/pridedor.ver"));
        var noKey = new GusPartyService(new HttpClient(), endpoint, new Uri(LocalServer.Url + "Wersje/brak.txt"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => wrongKey.GetByNipAsync("5251234560"));
        await Assert.ThrowsAsync<HttpRequestException>(() => noKey.GetByNipAsync("5251234560"));
    }

    [Fact]
    public async Task NbpGivesTheLastRateOnOrBeforeTheDateOrNone()
    {
        using var provider = LocalServer.Services();
        var nbp = provider.GetRequiredService<NbpExchangeRateService>();

        // 6 December 2026 is a Sunday with no table, so the service returns the latest earlier
        // one, from Friday 4 December.
        var rate = await nbp.GetRateOnOrBeforeAsync("EUR", new DateTime(2026, 12, 6));
        Assert.Equal((4.2479m, "236/A/NBP/2026", new DateTime(2026, 12, 4)), (rate!.Rate, rate.TableNumber, rate.EffectiveDate));
        // No table exists on or before 15 January 2026, so the result is null.
        Assert.Null(await nbp.GetRateOnOrBeforeAsync("EUR", new DateTime(2026, 1, 15)));
    }

    [Fact]
    public async Task UpdateSeesANewerMinorVersionAndDownloadsTheInstaller()
    {
        using var provider = LocalServer.Services();
        var update = provider.GetRequiredService<UpdateService>();
        // The version is not awaited here, so the test polls FetchedAppVersion for up to about 5
        // s.
        for (var i = 0; i < 100 && update.FetchedAppVersion == null; i++)
            await Task.Delay(50);
        Assert.Equal("1.5.0", update.FetchedAppVersion);
        Assert.True(update.IsMajorOrMinorUpdateAvailable);
        // 1.4.0 to 1.4.7 changes only the patch number, which does not count as a major or minor
        // update.
        Assert.False(UpdateService.IsMajorOrMinorVersionNewer("1.4.0", "1.4.7"));

        var progress = new List<double>();
        update.DownloadProgressChanged += (_, p) => progress.Add(p);
        await update.StartUpdate();
        // The last progress report must be 100.
        Assert.Equal(100, progress[^1]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "pridedor_setup.exe")),
            File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "PridedorSetup.exe")));

        // Points the installer URL at a file the server does not have.
        using var missing = LocalServer.Services(installer: "brak.exe");
        // ThrowsAsync<Exception> matches only the exact type Exception, not a subclass.
        var error = await Assert.ThrowsAsync<Exception>(() => missing.GetRequiredService<UpdateService>().StartUpdate());
        Assert.Equal("Nie można zaktualizować aplikacji", error.Message);
    }

    [Fact]
    public async Task ReleaseNotesListOnlyVersionsNewerThanThePreviousOne()
    {
        var notes = await ReleaseNotesParser.RelevantNotes("1.3.0");
        // Only versions newer than the given previous version are listed; from 1.3.0 that is just
        // 1.4.0.
        Assert.Equal(["1.4.0"], notes.ConvertAll(n => n.Version));
        Assert.Empty(await ReleaseNotesParser.RelevantNotes(ConfigService.APP_VERSION));
    }
}
