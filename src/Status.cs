/*
 * Lists lifecycle states in their implicit order, from init at 0 to disposed at 4.
 */
namespace valdario
{
    public enum Status
    {
        init, opening, running, closing, disposed
    }
}
