/*
 * Names three overall outcomes: PASS 0, FAIL 1, ABORTED 2.
 */
namespace BrakeCheckConnected.IOT
{
    public enum OverallTestResult
    {
        PASS,
        FAIL,
        ABORTED
    }
}
