/*
 * Names three monitor states, COMPLETE 0 through NOT_SUPPORTED 2.
 */
namespace BrakeCheckConnected.IOT
{
    public enum MonitorStatus
    {
        COMPLETE,
        INCOMPLETE,
        NOT_SUPPORTED
    }
}
