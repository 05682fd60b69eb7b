/*
 * Lists transaction states, numbered implicitly from flying at 0 to notManaged at 4.
 */
namespace valdario
{
    public enum TransactionNamStatus
    {
        flying, committed, aborted, Haborted, notManaged
    }
}
