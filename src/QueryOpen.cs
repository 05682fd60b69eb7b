/*
 * Lists outcomes of opening a query, numbered implicitly from OK at 0 to genericError at 3.
 */
namespace valdario
{
    public enum QueryOpen
    {
        OK, badParameters, wrongQueryID, genericError
    }
}
