/*
 * Lists outcomes of opening a filter, numbered implicitly from OK at 0 to notImplemented at 5.
 */
namespace valdario
{
    public enum FilterOpen
    {
        OK, syntaxError, invalidFilterLen, invalidClass, invalidFilterType, notImplemented
    }
}
