/*
 * Resolves the services the start uses from the LocalServer.Services() container and checks that
 * the main window view model comes with its invoice list and actions set.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Services;
using Pridedor.ViewModels;
using Xunit;

namespace Pridedor.Tests;

public class StartTests
{
    [Fact]
    public void ServiceRegistrationResolvesWhatTheStartUses()
    {
        using var provider = LocalServer.Services();

        Assert.NotNull(provider.GetRequiredService<FileService>());
        Assert.NotNull(provider.GetRequiredService<ConfigService>());
        Assert.NotNull(provider.GetRequiredService<CredentialService>());
        Assert.NotNull(provider.GetRequiredService<DialogService>());
        Assert.NotNull(provider.GetRequiredService<KsefQueryService>());
        // Resolving the main view model builds its whole dependency graph, so a missing
        // registration throws here instead of failing an assertion.
        var main = provider.GetRequiredService<MainWindowViewModel>();
        Assert.NotNull(main.InvoiceList);
        Assert.NotNull(main.Actions);
    }
}
