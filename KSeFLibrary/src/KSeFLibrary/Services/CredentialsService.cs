using KSeFLibrary.Core;
using KSeFLibrary.Core.Exceptions;
using KSeFLibrary.Core.Interfaces;

namespace KSeFLibrary.Services;

/// <summary>
/// Keeps credentials per NIP in memory and writes the whole map to one storage file after every
/// change.
/// </summary>
public class CredentialsService<T> where T : class, ICredentialsData
{       
        private readonly IStorageService _storageService;
        private readonly Dictionary<string, T> _data;
        
        /// <summary>
        /// The storage file name
        /// </summary>
        public const string FileName = "credentials.data";
        
        public CredentialsService(IStorageService storageService)
        {
            _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
            _data = LoadData(storageService);
        }

        /// <summary>
        /// Verifies the existence and validity of credentials for the specified NIP.
        /// </summary>
        /// <remarks>This method checks whether stored credentials exist for the given NIP and whether
        /// they are present in a usable form. It does not guarantee that the credentials are valid or
        /// authorized—only that they are available.</remarks>
        /// <param name="nip">The unique NIP (identifier) for which to check existing credentials.</param>
        /// <returns>true if valid credentials exist for the specified NIP; otherwise, false.</returns>
        public bool HasCredentials(string nip)
        {
            // A stored null entry counts as missing; otherwise the entry needs a non-blank Nip and
            // at least one usable secret, either a non-blank token or a certificate.
            if (!_data.TryGetValue(nip, out var entry) || entry is null)
                return false;

            return !string.IsNullOrWhiteSpace(entry.Nip) &&
                   (!string.IsNullOrWhiteSpace(entry.Token) || entry.Certificate is not null);
        }
        
        /// <summary>
        /// Retrieves the credentials associated with the specified NIP.
        /// </summary>
        /// <param name="nip">The NIP used to look up stored credentials. Cannot be null or empty.</param>
        /// <param name="credentials">When this method returns, contains the credentials associated with the specified NIP.</param>
        /// <exception cref="MissingCredentialsException">Thrown when no credentials are found for the specified NIP.</exception>
        public void GetCredentials(string nip, out T credentials)
        {
            // Unlike HasCredentials, this returns any stored entry, including a null one or one
            // without a token or certificate.
            if (!_data.TryGetValue(nip, out var entry))
            {
                throw new MissingCredentialsException($"Credentials for NIP '{nip}' were not found.");
            }

            credentials = entry;
        }

        /// <summary>
        /// Retrieves a read-only list of NIP identifiers that match the specified criteria.
        /// </summary>
        /// <remarks>The returned list is a static snapshot. Modifications to the underlying data after
        /// the method is called are not reflected in the returned list.</remarks>
        /// <param name="predicate">A function used to test each NIP's associated data. Only NIPs for which the predicate returns <see
        /// langword="true"/> are included in the result.</param>
        /// <returns>A read-only list of NIP strings that satisfy the specified predicate. The list is empty if no matches are
        /// found.</returns>
        public IReadOnlyList<string> FindNips(Func<T, bool> predicate)
        {
            // ToList copies the matching keys, so later updates or removals do not change the
            // returned list.
            return _data
                .Where(entry => predicate(entry.Value))
                .Select(entry => entry.Key)
                .ToList();
        }

        /// <summary>
        /// Updates the credentials associated with the specified NIP.
        /// </summary>
        /// <remarks>If credentials already exist for the specified NIP, they are replaced with the
        /// provided credentials. The update is persisted immediately.</remarks>
        /// <param name="nip">The NIP (unique identifier) whose credentials are to be updated. Cannot be null or empty.</param>
        /// <param name="credentials">The new credentials to associate with the specified NIP. Cannot be null.</param>
        public void UpdateCredentials(string nip, T credentials)
        {
            // The indexer adds or replaces, so a repeated NIP overwrites the earlier entry, and
            // the whole dictionary is then written back.
            _data[nip] = credentials;
            Save();
        }

        /// <summary>
        /// Removes the credentials associated with the specified NIP, if they exist.
        /// </summary>
        /// <remarks>If no credentials are found for the specified NIP, the method performs no action.
        /// The changes take effect immediately and affect all subsequent lookups for the specified NIP.</remarks>
        /// <param name="nip">The NIP whose credentials are to be removed. Cannot be null or empty.</param>
        public void ClearCredentials(string nip)
        {
            // Removing an absent NIP is a no-op, but the file is still rewritten.
            _data.Remove(nip);
            Save();
        }
        
        private static Dictionary<string, T> LoadData(IStorageService storageService)
        {
            try
            {
                // A missing file (null) starts an empty store. A load failure is thrown, so unreadable
                // credentials are not replaced by an empty store at the next save.
                return storageService.Load<Dictionary<string, T>>(FileName) ?? new Dictionary<string, T>();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load credentials: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Saves the credential data to storage.
        /// </summary>
        /// <exception cref="Exception">Thrown when the save operation fails due to storage errors, permission issues, or other I/O problems. The
        /// original exception is wrapped with additional context.</exception>
        private void Save()
        {
            try
            {
                _storageService.Save<Dictionary<string, T>>(FileName, _data);
            }
            catch (Exception ex)
            {
                // The in-memory change is already applied when saving fails, so memory and file
                // can differ until the next successful save.
                throw new Exception($"Failed to save credentials: {ex.Message}", ex);
            }
        }
    }
