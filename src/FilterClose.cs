/*
 * Reports the outcome of closing a filter, with OK at the implicit value 0.
 */
namespace valdario
{
    public enum FilterClose
    {
        OK, invalidFilterID
    }
}
