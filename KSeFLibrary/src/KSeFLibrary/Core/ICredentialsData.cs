/*
 * Declares the choice between token and certificate authentication, and a contract for credential
 * data holding a Nip, a token or certificate, that validates itself.
 */
using System.Security.Cryptography.X509Certificates;

namespace KSeFLibrary.Core
{
    public enum AuthMethod { Token, Certificate }
}

namespace KSeFLibrary.Core.Interfaces
{
    public interface ICredentialsData
    {
        string Nip { get; init; }
        AuthMethod authMethod { get; }
        string? Token { get; set; }
        X509Certificate2 Certificate { get; set; }
        void Validate();
    }
}
