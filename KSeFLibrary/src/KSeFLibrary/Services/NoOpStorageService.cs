/*
 * Storage that keeps nothing: saves and deletes do nothing, and every Load returns default.
 */
using KSeFLibrary.Core.Interfaces;

namespace KSeFLibrary.Services
{
    public class NoOpStorageService : IStorageService
    {
        public void Save<T>(string filename, T data) { }
        public T? Load<T>(string filename) => default;
        public void Delete(string filename) { }
    }
}
