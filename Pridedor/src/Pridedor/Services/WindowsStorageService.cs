/*
 * Keeps JSON-serialized objects as files in a folder under the user's local application data. The
 * files are encrypted with Windows DPAPI bound to the current user, so only that Windows account
 * can decrypt them. Save overwrites the file. Load returns default for a missing file and for any
 * read, decrypt or parse failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pridedor.Services;

class WindowsStorageService : IStorageService
{
    private readonly string _basePath;
    /// <summary>
    /// Must be the same for Protect and Unprotect; if it changes, existing files no longer decrypt
    /// and Load returns default.
    /// </summary>
    private static readonly byte[] _entropy = { 1, 2, 3, 4, 5, 6, 7, 8 };

    public WindowsStorageService()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        _basePath = Path.Combine(localAppData, "Pridedor");

        if (!Directory.Exists(_basePath))
            Directory.CreateDirectory(_basePath);
    }

    /// <summary>
    /// The filename is combined with the base folder unchanged; serialization or encryption errors
    /// propagate to the caller.
    /// </summary>
    public void Save<T>(string filename, T data)
    {
        string filePath = Path.Combine(_basePath, filename);

        string json = JsonSerializer.Serialize(data);
        byte[] plainBytes = Encoding.UTF8.GetBytes(json);

        byte[] encryptedBytes = ProtectedData.Protect(
            plainBytes,
            _entropy,
            DataProtectionScope.CurrentUser);

        File.WriteAllBytes(filePath, encryptedBytes);
    }

    public T? Load<T>(string filename)
    {
        string filePath = Path.Combine(_basePath, filename);

        if (!File.Exists(filePath))
            return default;

        try
        {
            byte[] encryptedBytes = File.ReadAllBytes(filePath);

            byte[] plainBytes = ProtectedData.Unprotect(
                encryptedBytes,
                _entropy,
                DataProtectionScope.CurrentUser);

            string json = Encoding.UTF8.GetString(plainBytes);
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return default;
        }
    }

    public void Delete(string filename)
    {
        string filePath = Path.Combine(_basePath, filename);

        // Deleting a file that is absent does nothing.
        if (File.Exists(filePath))
            File.Delete(filePath);
    }
}
