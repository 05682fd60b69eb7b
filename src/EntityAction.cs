/*
 * Lists the entity actions as fixed codes from add at 0 to kil at 3.
 */
namespace valdario
{
    public enum EntityAction
    {
        add = 0, del = 1, rwt = 2, kil = 3
    }
}
