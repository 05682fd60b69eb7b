/*
 * Lists outcomes of setting a filter, numbered implicitly from OK at 0 to alreadySet at 4.
 */
namespace valdario
{
    public enum FilterSet
    {
        OK, syntaxError, invalidFilterID, invalidFilterLen, alreadySet
    }
}
