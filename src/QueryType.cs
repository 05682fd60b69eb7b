/*
 * Lists the query kinds: all is 0 and set is 1, while past is fixed at 6, so onTime follows at 7.
 */
namespace valdario
{
    public enum QueryType
    {
        all, @set, past=6, onTime
    }
}
