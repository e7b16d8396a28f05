/*
 * Checks for a newer release, then downloads and runs its installer. The public constructor picks
 * the version and installer addresses, preferring configured endpoints over the built-in ones. It
 * then starts a background fetch of the remote version string. When the fetch succeeds,
 * FetchedAppVersion is set and UpdateStatusChanged is raised, and from then on the availability
 * properties compare that string with the running version. StartUpdate streams the installer to
 * the temp folder while reporting percent progress; on Windows it then launches the installer with
 * elevation and ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Pridedor.Models;

namespace Pridedor.Services;

public class UpdateService
{
    private readonly ILogger<UpdateService> _logger;
    /// <summary>
    /// One client shared by all instances, so the 15-second timeout applies to both the version
    /// fetch and the installer request.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private const string INSTALLERURL = "https://downloads.example/pridedor_setup.exe";

    private const string VERSIONURL = "https://www.downloads.example/Wersje/pridedor.ver";
    private readonly Uri _installerUrl;
    private readonly Uri _versionUrl;

    public string? FetchedAppVersion { get; private set; } = null;
    public string AppVersion { get; }
    /// <summary>
    /// Stays false until the background fetch has stored a version, so listeners should re-read it
    /// on UpdateStatusChanged.
    /// </summary>
    public bool IsUpdateAvailable => FetchedAppVersion != null && IsVersionNewer(AppVersion, FetchedAppVersion);
    public bool IsMajorOrMinorUpdateAvailable => FetchedAppVersion != null && IsMajorOrMinorVersionNewer(AppVersion, FetchedAppVersion);

    public event EventHandler? UpdateStatusChanged;

    public UpdateService(ILogger<UpdateService> logger, ServiceEndpoints endpoints)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        AppVersion = ConfigService.APP_VERSION;
        _installerUrl = endpoints.UpdateInstallerUrl ?? new Uri(INSTALLERURL);
        _versionUrl = endpoints.UpdateVersionUrl ?? new Uri(VERSIONURL);
        // Not awaited: the constructor returns before the fetch ends, and InitializeAsync catches
        // every failure, so a network error only logs a warning and leaves FetchedAppVersion null.
        InitializeAsync();
    }

    /// <summary>
    /// Sets both versions directly and starts no fetch, so the availability properties work on the
    /// given strings alone.
    /// </summary>
    internal UpdateService(ILogger<UpdateService> logger, string appVersion, string? fetchedAppVersion)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        AppVersion = appVersion;
        FetchedAppVersion = fetchedAppVersion;
    }

    private async Task InitializeAsync()
    {
        try
        {
            FetchedAppVersion = await FetchAppVersion();
            UpdateStatusChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to fetch app version. {ex}", ex.Message);
        }
    }

    /// <summary>
    /// Compares all components, where a missing one counts as lower: remote "1.2.10" beats "1.2.3",
    /// and "1.2.0" beats "1.2". Text that Version cannot parse, such as "v1.2", gives false.
    /// </summary>
    public static bool IsVersionNewer(string? currentVersion, string? remoteVersion)
    {
        if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(remoteVersion))
            return false;

        if (Version.TryParse(currentVersion, out Version? currentParsed) &&
            Version.TryParse(remoteVersion, out Version? remoteParsed))
        {
            return remoteParsed.CompareTo(currentParsed) > 0;
        }

        return false;
    }

    /// <summary>
    /// Ignores build and revision. With current 2.3.9, remote 2.4.0 is true and 2.3.10 is false.
    /// When the majors differ, only the major decides, so remote 1.9 against 2.0 is false. Null or
    /// unparsable input fails TryParse and gives false.
    /// </summary>
    public static bool IsMajorOrMinorVersionNewer(string? currentVersion, string? remoteVersion)
    {
        if (Version.TryParse(currentVersion, out Version? currentParsed) &&
            Version.TryParse(remoteVersion, out Version? remoteParsed))
        {
            return remoteParsed.Major != currentParsed.Major ? remoteParsed.Major > currentParsed.Major : remoteParsed.Minor > currentParsed.Minor;
        }

        return false;
    }

    /// <summary>
    /// Trimming drops surrounding whitespace, such as a trailing newline in the version file,
    /// before the text is stored and compared. Network errors propagate to InitializeAsync.
    /// </summary>
    private async Task<string?> FetchAppVersion()
    {
        string version = await _httpClient.GetStringAsync(_versionUrl).ConfigureAwait(false);
        return version.Trim();
    }

    public event EventHandler<double>? DownloadProgressChanged;

    public async Task StartUpdate()
    {
        // Fixed name, so every download overwrites the previous file through FileMode.Create.
        string tempPath = Path.Combine(Path.GetTempPath(), "PridedorSetup.exe");

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                _installerUrl,
                HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            // Null when the server sends no length; in that case no progress events are raised.
            long? totalBytes = response.Content.Headers.ContentLength;

            await using Stream contentStream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);

            await using FileStream fileStream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                8192,
                true);

            long totalRead = 0;
            byte[] buffer = new byte[8192];
            bool isMoreToRead = true;

            while (isMoreToRead)
            {
                int read = await contentStream.ReadAsync(buffer, 0, buffer.Length)
                    .ConfigureAwait(false);

                if (read == 0)
                {
                    contentStream.Close();
                    isMoreToRead = false;
                    continue;
                }

                await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                totalRead += read;

                if (totalBytes.HasValue)
                {
                    // A percentage from 0 to 100: 4 MB read of 16 MB gives 25.
                    double progress = (double)totalRead / totalBytes.Value * 100;
                    DownloadProgressChanged?.Invoke(this, progress);
                }
            }

            // Releases the file handle before the installer is started from that path.
            fileStream.Close();

            // Starting the .exe installer is Windows' part; elsewhere the download is where it ends.
            if (!OperatingSystem.IsWindows())
                return;

            // Verb "runas" asks Windows for elevation and needs UseShellExecute; Environment.Exit
            // then ends the app right away so the installer can replace its files.
            var startInfo = new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(startInfo);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success status from EnsureSuccessStatusCode, is logged
            // and reported to the caller as a generic exception whose message is meant for the
            // user.
            _logger.LogError("Failed to start update process: {message}", ex.Message);
            throw new Exception("Nie można zaktualizować aplikacji");
        }
    }
}
