/// <summary>
/// Contract for saving, loading and deleting typed data by file name.
/// </summary>
public interface IStorageService
{

    void Save<T>(string filename, T data);
    T Load<T>(string filename);
    void Delete(string filename);
}
