/*
 * A base for caches keyed by Nip, held in a dictionary and mirrored to storage under a file name
 * each subclass supplies. The stored dictionary is loaded lazily and at most once, through
 * EnsureInitialized, which is guarded by a one-slot semaphore with a double check. Subclasses
 * implement Get, while Clear removes one Nip's entry under the same lock and rewrites storage.
 */
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KSeFLibrary.Core.Interfaces
{
    public abstract class KSeFDataFetchBase<T,K> where T:class,new()
    {
        protected readonly IKSeFClient KSeFClient;
        private readonly IStorageService _storageService;
        /// <summary>
        /// One-slot semaphore that serialises loading and changes to _items. It is not reentrant,
        /// so code that already holds it must not wait on it again.
        /// </summary>
        protected readonly SemaphoreSlim _lock;
        protected bool _initialized;
        protected Dictionary<string, T> _items ;
        protected KSeFDataFetchBase(IKSeFClient KSeFClient,  IStorageService storageService)
        {
            this.KSeFClient = KSeFClient ?? throw new ArgumentNullException(nameof(IKSeFClient));
            _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
            _lock = new SemaphoreSlim(1, 1);
            // The ordinal comparer matches Nips by exact characters, so keys differing only in
            // case or whitespace are separate entries. It applies only until LoadFromStorage swaps
            // in the stored dictionary.
            _items = new(StringComparer.Ordinal);
        }
        protected DateTimeOffset _currentDate => DateTimeOffset.UtcNow;
        protected abstract string CacheFile { get; }
        protected async Task EnsureInitialized()
        {
            // This unlocked check skips the semaphore once loading is done. The second check
            // inside the lock stops a caller that waited from loading again after another caller
            // has finished.
            if (_initialized)
                return;

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_initialized)
                    return;

                LoadFromStorage();

                _initialized = true;
            }
            finally
            {
                _lock.Release();
            }
        }
        public abstract Task<K> Get(CredentialsData credentials);
        public async Task Clear(string nip)
        {
            if (string.IsNullOrWhiteSpace(nip))
                return;

            await EnsureInitialized().ConfigureAwait(false);

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Storage is rewritten only when an entry was actually removed, so clearing an
                // unknown Nip writes nothing.
                if (_items.Remove(nip))
                {
                    Persist();
                }
            }
            finally
            {
                _lock.Release();
            }
        }
        protected T GetItemData(string nip)
        {
            // A missing Nip gives a new T that is not added to _items, so changes to it are lost
            // unless stored separately.
            return _items.TryGetValue(nip, out var item) ? item : new T();
        }
        protected void LoadFromStorage()
        {
            var items = _storageService.Load<Dictionary<string, T>>(CacheFile);
            // A null result from storage keeps the current dictionary, which starts empty.
            if (items is null)
                return;

            _items = items;
        }
        protected void Persist()
        {
            // Clear calls this while holding _lock. An empty dictionary deletes the file instead
            // of saving an empty one.
            if (_items.Count == 0)
            {
                _storageService.Delete(CacheFile);
            }
            else
            {
                _storageService.Save(CacheFile, _items);
            }
        }
      
    }
}
