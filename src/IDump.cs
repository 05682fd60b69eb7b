/*
 * Sets a contract for a text dump that takes a header switch and an offset.
 */
namespace valdario
{
    public interface IDump
    {
        string ToString(bool withHeader, uint offset);
    }
}
