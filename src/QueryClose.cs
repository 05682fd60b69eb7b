/*
 * Reports the outcome of closing a query, with OK at 0, wrongQueryID at 1 and error at 2.
 */
namespace valdario
{
    public enum QueryClose
    {
        OK, wrongQueryID, error
    }
}
