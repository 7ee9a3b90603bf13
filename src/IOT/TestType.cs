/*
 * Names two test types: STANDARD is 0, FAST_PASS is 1.
 */
namespace BrakeCheckConnected.IOT
{
    public enum TestType
    {
        STANDARD,
        FAST_PASS
    }
}
