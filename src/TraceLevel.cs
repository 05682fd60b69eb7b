/*
 * Lists trace levels, with undefined at 0 and then full through error at 4.
 */
namespace valdario
{
    public enum TraceLevel
    {
        undefined, full, normal, warning, error
    }
}
