/*
 * Names the entity class kinds, with NONE as the zero default.
 */
namespace valdario
{
    public enum EntityClassType
    {
        NONE = 0, STRUCT = 1, ENUM = 2, UNION = 3
    }
}
