/*
 * Immutable pairing of a file name with its string content.
 */
namespace Pridedor.Models
{
    public record SaveItem(string FileName, string Data);
}
