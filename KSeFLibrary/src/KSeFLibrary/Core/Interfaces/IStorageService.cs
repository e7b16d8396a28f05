/*
 * A contract to save, load and delete typed data by file name.
 */
namespace KSeFLibrary.Core.Interfaces
{
    public interface IStorageService
    {
        void Save<T>(string filename, T data);
        T? Load<T>(string filename);
        void Delete(string filename);
    }
}
