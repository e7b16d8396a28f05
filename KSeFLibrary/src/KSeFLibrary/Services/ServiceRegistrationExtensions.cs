/*
 * Registers Serilog logging and a KSeF client with a fixed base URL. It picks the storage
 * implementation by application name and adds certificate fetching and a cryptography client with
 * blocking warmup. It finishes by registering the library's own services through AddKSeFLibrary.
 */
using KSeF.Client.Api.Services;
using KSeF.Client.Api.Services.Internal;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.DI;
using KSeFLibrary.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace KSeFLibrary.Services;

public static class ServiceRegistrationExtensions
{
    public static IServiceCollection AddApplicationServices(this IServiceCollection serviceCollection, string appName)
    {
        serviceCollection.AddLogging(logging => logging.AddSerilog());

        serviceCollection.AddKSeFClient(options =>
        {
            options.BaseUrl = "https://api.ksef.mf.gov.pl";
        });

        // The comparison ignores case, so KSeF_Client also gets no-op storage and nothing is
        // written to disk through IStorageService.
        if (appName.Equals("ksef_client", StringComparison.OrdinalIgnoreCase))
            serviceCollection.AddSingleton<IStorageService, NoOpStorageService>();
        else
            serviceCollection.AddSingleton<IStorageService, WindowsStorageService>();

        serviceCollection.AddSingleton<ICertificateFetcher, DefaultCertificateFetcher>();
        serviceCollection.AddCryptographyClient(CryptographyServiceWarmupMode.Blocking);

        return serviceCollection.AddKSeFLibrary();
    }

    public static IServiceCollection AddKSeFLibrary(this IServiceCollection serviceCollection)
    {
        return serviceCollection
            .AddSingleton<KSeFService>()
            .AddSingleton<global::KSeFLibrary.Rendering.InvoiceOperations>()
            .AddSingleton<KSeFTokenService>()
            .AddSingleton<global::KSeFLibrary.Core.Interfaces.IKSeFAuthService>(x => x.GetRequiredService<KSeFTokenService>())
            .AddSingleton<ICredentialsData, global::KSeFLibrary.Core.CredentialsData>()
            .AddSingleton<CredentialsService<global::KSeFLibrary.Core.CredentialsData>>()
            .AddSingleton(x => new CertificateStoreService("ksef"))
            .AddSingleton<KSeFSessionService>()
            .AddTransient<KSeFLibrary>();
    }
}
