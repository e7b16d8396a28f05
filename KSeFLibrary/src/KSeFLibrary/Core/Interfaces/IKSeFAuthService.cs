/*
 * A contract to get a nullable string for given credentials, and to clear what is kept for a Nip.
 */
using KSeF.Client.Core.Models.Authorization;
using KSeFLibrary.Core.Exceptions;
using System.Threading.Tasks;

namespace KSeFLibrary.Core.Interfaces
{
    public interface IKSeFAuthService
    {
        Task<string?> Get(CredentialsData credentials);
        Task Clear(string nip);
    }
}
