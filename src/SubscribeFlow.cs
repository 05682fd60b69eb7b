/*
 * Lists subscription flow modes, numbered implicitly from last at 0 to allZeroMasked at 3.
 */
namespace valdario
{
    public enum SubscribeFlow
    {
        last, all, lastZeroMasked, allZeroMasked
    }
}
