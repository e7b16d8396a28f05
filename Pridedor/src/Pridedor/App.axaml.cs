/*
 * Starts the desktop app. It makes sure a per-user folder with appsettings.json exists, builds
 * configuration and the service container, and starts file cleanup in the background. It then
 * shows a splash screen whose view model gets two delegates. initFunc shows release notes when
 * earlier data exists, records the current version, initializes the main window's view model and
 * stores it in the splash screen's Tag. uiFunc reads that Tag on the UI thread to swap the splash
 * for the main window. Services must be built before the splash view model is constructed, because
 * the view model's arguments are resolved from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Pridedor.Models;
using Pridedor.Services;
using Pridedor.ViewModels;
using Pridedor.Views;
using KSeF.Client.Core.Models.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Pridedor;

public partial class App : Application
{
    /// <summary>
    /// Holds null until OnFrameworkInitializationCompleted builds the container, so resolving
    /// services before then fails.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after the XAML load, so the environment value wins over any theme variant set in
        // markup.
        ApplyThemeOverride();
    }

    // Test/dev escape hatch: PRIDEDOR_THEME=dark|light overrides the OS theme.
    // Unset = inherit the current theme.
    private void ApplyThemeOverride()
    {
        var env = Environment.GetEnvironmentVariable("PRIDEDOR_THEME");
        // Input is trimmed and lower-cased, so " Dark " selects Dark. Any other value, such as
        // "blue", reassigns the current variant and changes nothing.
        RequestedThemeVariant = env?.Trim().ToLowerInvariant() switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => RequestedThemeVariant,
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            string configFilesPath;
            bool configFileExisted;
            (configFilesPath, configFileExisted) = CreateConfigPath();
            var config = new ConfigurationBuilder()
                .SetBasePath(configFilesPath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(config);
            services.AddApplicationServices(config);
            Services = services.BuildServiceProvider();
            var fileService = Services.GetRequiredService<FileService>();
            // Fire-and-forget: neither task is awaited, so startup does not wait on cleanup.
            _ = Task.Run(() => fileService.deletePublicFiles());
            _ = Task.Run(() => fileService.deleteAppDataFiles());

            // Declared before the view model so both lambdas capture this variable. It is assigned
            // only after the view model is built.
            SplashScreen? splashScreen = null;
            var viewModel = new SplashScreenViewModel(
                initFunc: async () =>
                {
                    var configService = Services.GetRequiredService<ConfigService>();
                    var lastVersion = configService.Config.LastVersion;
                    // On a first run the config file is freshly created and LastVersion is null,
                    // so no notes are shown. If the file already existed but has no LastVersion,
                    // notes are compared against "0.0.0".
                    var hasPreviousVersionData = lastVersion != null || configFileExisted;
                    var notes = hasPreviousVersionData
                        ? await ReleaseNotesParser.RelevantNotes(lastVersion ?? "0.0.0")
                        : new List<ReleaseNote>();
                    if (notes.Count > 0)
                    {
                        var dialogService = Services.GetRequiredService<DialogService>();
                        dialogService.ShowReleaseNotes(notes);
                    }
                    // Stored after the notes are chosen, so later starts compare against this
                    // version.
                    configService.Config = configService.Config with { LastVersion = ConfigService.APP_VERSION };

                    var mainWindowViewModel = Services.GetRequiredService<MainWindowViewModel>();
                    await mainWindowViewModel.Initialize();
                    // Tag is the hand-off that uiFunc reads to find the initialized view model.
                    if (splashScreen != null)
                        splashScreen.Tag = mainWindowViewModel;

                    var queryService = Services.GetRequiredService<KsefQueryService>();
                    // Not awaited, so the splash step finishes without waiting for the refresh.
                    // Failures are only logged as warnings.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await queryService.RefreshDatabaseInvoices();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Could not refresh pending sent invoices on start");
                        }
                    });
                },
                uiFunc: async () =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Without a view model in Tag, no main window is created and the splash
                        // stays open.
                        if (splashScreen?.Tag is not MainWindowViewModel viewModel)
                        {
                            Log.Error("MainWindowViewModel is null");
                            return;
                        }
                        var mainWindow = new MainWindow { DataContext = viewModel };
                        desktop.MainWindow = mainWindow;
                        // Shown before the splash closes, so a window stays open throughout the
                        // swap.
                        mainWindow.Show();
                        splashScreen?.Close();
                        Log.Information("MainWindow shown");
                    });
                },
                credentialService: Services.GetRequiredService<CredentialService>(),
                dialogService: Services.GetRequiredService<DialogService>());

            splashScreen = new SplashScreen { DataContext = viewModel };
            desktop.MainWindow = splashScreen;

            base.OnFrameworkInitializationCompleted();
        }
    }

    private (string configFilesPath, bool configFileExisted) CreateConfigPath()
    {
        string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var configFilesPath = Path.Combine(rootPath, "Pridedor");
        if (!Directory.Exists(configFilesPath))
        {
            Directory.CreateDirectory(configFilesPath);
        }

        var appsettingsPath = Path.Combine(configFilesPath, "appsettings.json");
        var configFileExisted = File.Exists(appsettingsPath);
        if (!configFileExisted)
        {
            // Writes an empty JSON object so the required file parses as empty configuration.
            File.WriteAllText(appsettingsPath, "{}");
        }

        return (configFilesPath, configFileExisted);
    }
}
