/*
 * Drives the settings view model, the credential service and the config service against the
 * services from LocalServer.Services(), and checks what each one keeps. The certificate test
 * writes a freshly generated certificate and encrypted key to disk and adds them through the view
 * model's command. It then reads state back from the view model, the credential service and
 * storage, and finally deletes the certificate. The licence test builds fresh CredentialService
 * instances over one storage, so each assertion sees only what was persisted. The config test
 * writes through one provider, disposes it, and builds a second provider from the JSON file as the
 * next start would.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using KSeF.Client.Core.Models.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Models;
using Pridedor.Services;
using Pridedor.ViewModels;
using Xunit;

namespace Pridedor.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SettingsAddACertificateWithTheNipDroppingCachedTokensAndDeleteIt()
    {
        using var provider = LocalServer.Services();
        var storage = provider.GetRequiredService<IStorageService>();
        // A cached token pair is stored first, so the later null check shows that adding a
        // certificate removes it.
        storage.Save("token.token", new TokensData(new TokenInfo { Token = "stary" }, new TokenInfo { Token = "stary" }));
        var credentials = provider.GetRequiredService<CredentialService>();
        var settings = provider.GetRequiredService<SettingsViewModel>();

        var (certPath, keyPath) = (Path.Combine(TestEnvironment.Root, "ksef.crt"), Path.Combine(TestEnvironment.Root, "ksef.key"));
        // A P-256 key and a self-signed certificate valid from yesterday to a year ahead, which
        // the credential service then reports as usable.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=Jan Testowy", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        // The key is PEM-encrypted with the same password later given as CertificatePassword, so
        // adding has to decrypt it with that password.
        File.WriteAllText(keyPath, key.ExportEncryptedPkcs8PrivateKeyPem("haslo",
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
        (settings.Nip, settings.CertificatePath, settings.KeyPath, settings.CertificatePassword) = ("5251234560", certPath, keyPath, "haslo");
        await settings.AddCertificateCommand.ExecuteAsync(null);
        // The subject shown is the CN of the generated certificate.
        Assert.Equal((true, "Jan Testowy"), (settings.HasCertificate, settings.CertificateSubject));
        Assert.Equal(("5251234560", true), (credentials.Nip, credentials.HasUsableCertificate));
        Assert.Null(storage.Load<TokensData>("token.token"));

        await settings.DeleteCertificateCommand.ExecuteAsync(null);
        Assert.False(settings.HasCertificate || credentials.HasUsableCertificate);
        // Deleting also removes the file at the path FileService.GetCertPath() returns.
        Assert.False(File.Exists(FileService.GetCertPath()));
    }

    [Fact]
    public void LicenceStaysOffWithoutAValidKeyAndForAnExpiredOrAnotherNipsLicence()
    {
        using var provider = LocalServer.Services();
        var storage = provider.GetRequiredService<IStorageService>();
        // Removing stored credentials makes the service start with no NIP, which the first
        // activation attempt relies on for its message.
        storage.Delete("credentials.data");
        var credentials = new CredentialService(storage);
        Assert.Equal("Najpierw zapisz NIP.", credentials.ActivateLicense("ABCD-EFGH-JKLM-NPQR"));
        credentials.SaveCredentials("5251234560", "token-ksef", null);
        Assert.Equal("Nieprawidłowy kod licencji.", credentials.ActivateLicense("ABCD-EFGH-JKLM-NPQR"));
        // A fresh service over the same storage still has no licence, so a rejected code is not
        // persisted.
        Assert.Null(new CredentialService(storage).License);

        // One licence dated wholly in the past for the stored NIP and one current licence for a
        // different NIP; neither may count as licensed.
        foreach (var license in new[]
        {
            new LicenseData("K", "5251234560", DateTime.Now.AddYears(-1), DateTime.Now.AddDays(-1)),
            new LicenseData("K", "1111111111", DateTime.Now, DateTime.Now.AddYears(1)),
        })
        {
            storage.Save("credentials.data", new CredentialsData { Nip = "5251234560", License = license });
            Assert.False(new CredentialService(storage).isLicensed);
        }
    }

    [Fact]
    public void ConfigServiceWritesItsSettingsBackAndReadsThemOnTheNextStart()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pridedor", "appsettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is seeded with an endpoint override that has to survive the settings being
        // written back.
        File.WriteAllText(path, """{ "ServiceEndpoints": { "NbpEndpoint": "http://127.0.0.1:1/nbp/" } }""");
        using (var first = LocalServer.Services())
        {
            var configService = first.GetRequiredService<ConfigService>();
            // Assigning Config writes it to the file; the provider is disposed before the file is
            // read again.
            configService.Config = configService.Config with { LastVersion = "1.3.0", TimeFrame = TimeFrameType.PreviousMonth };
        }

        var config = new ConfigurationBuilder().AddJsonFile(path).Build();
        // A separate provider built only from the file acts as the next start.
        using var next = new ServiceCollection().AddApplicationServices(config).BuildServiceProvider();
        Assert.Equal(("1.3.0", TimeFrameType.PreviousMonth), (next.GetRequiredService<ConfigService>().Config.LastVersion,
            next.GetRequiredService<ConfigService>().Config.TimeFrame));
        Assert.Equal(new Uri("http://127.0.0.1:1/nbp/"), next.GetRequiredService<ServiceEndpoints>().NbpEndpoint);
    }
}
