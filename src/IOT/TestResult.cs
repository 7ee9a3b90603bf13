/*
 * Names three results: PASS 0, FAIL 1, NOT_TESTED 2.
 */
namespace BrakeCheckConnected.IOT
{
    public enum TestResult
    {
        PASS,
        FAIL,
        NOT_TESTED
    }
}
