/*
 * Lists user kinds starting at trader = 1, so masterSlave is 6 and 0 names none of them.
 */
namespace valdario
{
    public enum UserType
    {
        trader=1, autoTrader, monitor, view, controller, masterSlave	
    }
}
