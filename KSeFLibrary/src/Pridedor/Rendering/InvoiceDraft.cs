/*
 * Declares an empty internal class with no members in the Rendering namespace.
 */
namespace Pridedor.Rendering
{
    internal class InvoiceDraft
    {
    }
}
