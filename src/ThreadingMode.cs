/*
 * Lists threading modes, numbered implicitly from singleThread at 0 to multipleThreads at 2.
 */
namespace valdario
{
    public enum ThreadingMode
    {
        singleThread, singleThreadSafe, multipleThreads
    }
}
