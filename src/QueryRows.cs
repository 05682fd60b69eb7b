/*
 * Lists outcomes of fetching query rows, numbered implicitly from OK at 0 to genericError at 4.
 */
namespace valdario
{
    public enum QueryRows
    {
        OK, wrongFirstRow, wrongRowNumber, wrongQueryID, genericError
    }
}
