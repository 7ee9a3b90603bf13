/*
 * Names four states, NEW 0 through UNKNOWN 3, in declared order.
 */
namespace BrakeCheckConnected.IOT
{
    public enum State
    {
        NEW,
        CANCELLED,
        COMPLETE,
        UNKNOWN
    }
}
