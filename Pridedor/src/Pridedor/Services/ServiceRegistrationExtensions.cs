/*
 * Registers the application's services with the dependency injection container and returns the
 * same collection for chaining. This covers logging through Serilog, binding of the AppConfig
 * section, the KSeF client with a fixed base address and its cryptography client, and the app
 * services as singletons. It also adds one shared HttpClient and view models as transients,
 * created anew on each resolve. The GUS and NBP services are built by factories from the
 * ServiceEndpoints section.
 */
using KSeF.Client.DI;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Api.Services.Internal;
using KSeF.Client.Api.Services;
using KSeFLibrary.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Pridedor.Services;

public static class ServiceRegistrationExtensions
{
    public static IServiceCollection AddApplicationServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Logging (Serilog over Microsoft.Extensions.Logging)
        services.AddLogging(loggingBuilder => loggingBuilder.AddSerilog(dispose: true));

        // KSeF client
        services.Configure<Models.AppConfig>(configuration.GetSection("AppConfig"));

        services.AddKSeFClient(options =>
        {
            // The base address is fixed here and not read from configuration.
            options.BaseUrl = "https://api.ksef.mf.gov.pl";
        });
        services.AddSingleton<ICertificateFetcher, DefaultCertificateFetcher>();
        services.AddCryptographyClient(CryptographyServiceWarmupMode.EagerParallel);

        // Services
        services.AddSingleton<KsefService>();
        services.AddSingleton<KsefQueryService>();
        services.AddSingleton<DocumentActionService>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<IStorageService, WindowsStorageService>();
        services.AddSingleton<KsefTokenService>();
        services.AddSingleton<CredentialService>();
        services.AddSingleton<FileService>();
        services.AddSingleton<ConfigService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<InvoiceInfoService>();
        services.AddSingleton<SentInvoiceStore>();
        services.AddSingleton<WarehouseItemService>();
        // The library's own IStorageService interface is a different type from the app one above
        // and is given NoOpStorageService.
        services.AddSingleton<KSeFLibrary.Core.Interfaces.IStorageService, NoOpStorageService>();
        services.AddKSeFLibrary();

        // A single HttpClient is shared by every service that resolves HttpClient, including
        // GusPartyService and NbpExchangeRateService, and its 30-second timeout applies to each of
        // their requests.
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

        // ViewModels
        services.AddTransient<ViewModels.MainWindowViewModel>();
        services.AddTransient<ViewModels.InvoiceListViewModel>();
        services.AddTransient<ViewModels.SettingsViewModel>();
        services.AddTransient<ViewModels.SellerDataViewModel>();
        services.AddTransient<ViewModels.CreateInvoiceViewModel>();
        services.AddTransient<ViewModels.WarehouseItemsViewModel>();
        // Outside service addresses from section ServiceEndpoints; unset ones keep the services' defaults.
        var endpoints = configuration.GetSection("ServiceEndpoints").Get<Models.ServiceEndpoints>() ?? new();
        services.AddSingleton(endpoints);
        // Factories are needed because these constructors also take endpoint values the container
        // cannot supply; the values are read once, when registration runs, so later configuration
        // changes do not reach them.
        services.AddSingleton(sp => new GusPartyService(sp.GetRequiredService<HttpClient>(), endpoints.GusEndpoint, endpoints.GusApiKeyUrl));
        services.AddSingleton(sp => new NbpExchangeRateService(sp.GetRequiredService<HttpClient>(), endpoints.NbpEndpoint));

        return services;
    }
}
