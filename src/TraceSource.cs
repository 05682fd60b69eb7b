/*
 * Lists trace sources, numbered implicitly from valdario at 0 to application at 5.
 */
namespace valdario
{
    public enum TraceSource
    {
        valdario, ftProtocol, solrivik, flowControl, dataTransf, application
    }
}
