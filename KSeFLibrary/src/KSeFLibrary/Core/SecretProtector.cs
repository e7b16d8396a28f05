/*
 * Implements ISecretProtector on ASP.NET Core Data Protection, using one fixed purpose string.
 */
using KSeFLibrary.Core.Interfaces;
using Microsoft.AspNetCore.DataProtection;

namespace KSeFLibrary.Core
{
    public class SecretProtector : ISecretProtector
    {
        private readonly IDataProtector _protector;

        public SecretProtector(IDataProtectionProvider provider)
        {
            // Text protected under a different purpose string cannot be unprotected here, so
            // changing this string makes earlier protected secrets unreadable.
            _protector = provider.CreateProtector("MyApplication.SecretKeys.V1");
        }

        public string Protect(string plainText)
        {
            return _protector.Protect(plainText);
        }

        public string Unprotect(string cipherText)
        {
            // Data Protection throws on input that was tampered with or protected elsewhere.
            return _protector.Unprotect(cipherText);
        }
    }
}
