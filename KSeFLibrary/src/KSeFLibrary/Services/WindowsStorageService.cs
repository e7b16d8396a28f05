/*
 * Stores any value as JSON, encrypted with Windows DPAPI for the current user, in files under the
 * application's base directory. Load treats a missing, unreadable or undecryptable file as absent
 * and returns default.
 */
using KSeFLibrary.Core.Interfaces;
using System.Security.Cryptography;
using System.Text.Json;

namespace KSeFLibrary.Services
{
    public class WindowsStorageService : IStorageService
    {
        private readonly string _basePath;
        /// <summary>
        /// Protect and Unprotect receive the same entropy bytes; data protected with different
        /// entropy cannot be unprotected.
        /// </summary>
        private static readonly byte[] _entropy = System.Text.Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        public WindowsStorageService()
        {
            _basePath = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Save<T>(string filename, T data)
        {
            var path = Path.Combine(_basePath, filename);
            var json = JsonSerializer.Serialize<T>(data);
            var dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(json);

            // CurrentUser scope means only the same Windows user can decrypt the file.
            var encryptedBytes = ProtectedData.Protect(dataToEncrypt, _entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encryptedBytes);
        }

        public T? Load<T>(string filename)
        {
            var path = Path.Combine(_basePath, filename);

            if (!File.Exists(path)) return default;

            try
            {
                var encryptedBytes = File.ReadAllBytes(path);
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, _entropy, DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                // Any failure, including corrupt JSON or a file protected by another user, returns
                // default just like a missing file.
                return default;
            }
        }

        public void Delete(string filename)
        {
            var path = Path.Combine(_basePath, filename);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
