/*
 * Lists transaction status results, numbered implicitly from OK at 0 to conversationClosed at 5.
 */
namespace valdario
{
    public enum TransactionStatus
    {
        OK, NO, invalSessionID, invalidTID, pending, conversationClosed
    }
}
