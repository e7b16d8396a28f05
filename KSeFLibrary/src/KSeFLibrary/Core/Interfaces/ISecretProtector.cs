/*
 * A contract for turning plain text into protected text and back.
 */
namespace KSeFLibrary.Core.Interfaces
{
    public interface ISecretProtector
    {
        string Protect(string plainText);
        string Unprotect(string cipherText);
    }
}
