/*
 * Names which limits applied: DEFAULT is 0, MANUFACTURER is 1.
 */
namespace BrakeCheckConnected.IOT
{
    public enum LimitsUsed
    {
        DEFAULT,
        MANUFACTURER
    }
}
