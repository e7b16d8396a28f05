using System;
using System.Globalization;
using System.IO;
using Avalonia;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using Pridedor.Models;
using Pridedor.Services;
using Serilog;
using Serilog.Core;

namespace Pridedor;

sealed class Program
{
    // Resolve the installed executable path, preferring the process path
    // over the entry assembly location.
    public static string ExecutablePath { get; } = GetExecutablePath();
    /// <summary>
    /// In the last fallback ExecutablePath is already a directory, so it is used as is instead of
    /// taking its parent.
    /// </summary>
    public static string RootFolder { get; } = Directory.Exists(ExecutablePath)
        ? ExecutablePath
        : Path.GetDirectoryName(ExecutablePath) ?? AppContext.BaseDirectory;

    [STAThread]
    public static void Main(string[] args)
    {
        // Culture is set before anything else runs, so this thread and every later thread use
        // pl-PL formatting.
        SetDefaultCulture();   
            
        // Destructuring rules keep token strings and the key password out of logs. Tokens appear
        // only as Valid or Invalid against the current time, or null when
        // missing, and credentials only as presence flags plus the listed fields. Files roll daily
        // with a date suffix, keep 31 files and cap each at 1073741824 bytes (1 GiB).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Destructure.ByTransforming<TokensData>(t => new
            {
                AccessToken = t.AccessToken?.Token != null ? t.AccessToken.ValidUntil > DateTimeOffset.UtcNow ? "Valid" : "Invalid" : null!,
                RefreshToken = t.RefreshToken?.Token != null ? t.RefreshToken.ValidUntil > DateTimeOffset.UtcNow ? "Valid" : "Invalid" : null!,
            })
            .Destructure.ByTransforming<CredentialsData>(t => new
            {
                HasToken = t.Token != null,
                HasKeyPassword = t.KeyPassword != null,
                t.Nip,
                t.License,
                t.LastMonthStartupCount,
            })
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(FileService.GetAllUserDocumentsPath(), "logs", "logs_"), rollingInterval: RollingInterval.Day, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", retainedFileCountLimit: 31, fileSizeLimitBytes: 1073741824)
            .CreateLogger();

        // The process is going down, so buffered log entries are flushed here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled AppDomain exception");
            Log.CloseAndFlush();
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Unobserved task exception");
            // Marking the exception observed limits a fire-and-forget failure, such as background
            // cleanup, to a log entry.
            e.SetObserved();
        };

        try
        {
            Log.Information("Starting application on version: {version}", ConfigService.APP_VERSION);
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application crashed");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static void SetDefaultCulture()
    {
        var defaultCulture = CultureInfo.GetCultureInfo("pl-PL");
        CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = defaultCulture;
        CultureInfo.CurrentCulture = defaultCulture;
        CultureInfo.CurrentUICulture = defaultCulture;
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Each lookup is wrapped so that a source that throws or returns empty falls through to the
    /// next one.
    /// </summary>
    private static string GetExecutablePath()
    {
        try
        {
            // .NET 7+: true native executable path (handles single-file/apphost)
            var processPath = typeof(Environment).GetProperty("ProcessPath")?.GetValue(null) as string;
            // Under "dotnet Pridedor.dll" or a test host the process is the dotnet host, not the program.
            if (!string.IsNullOrEmpty(processPath) && Path.GetFileNameWithoutExtension(processPath) != "dotnet")
                return Path.GetFullPath(processPath);
        }
        catch { }

        try
        {
            // Entry assembly location
            var entryLocation = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(entryLocation))
                return Path.GetFullPath(entryLocation);
        }
        catch { }

        try
        {
            // Process main module filename (fallback)
            var module = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(module))
                return Path.GetFullPath(module);
        }
        catch { }

        // Last-resort fallback: base directory
        return Path.GetFullPath(AppContext.BaseDirectory);
    }
}
