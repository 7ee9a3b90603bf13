/*
 * Names two ignition kinds: SPARK is 0 and COMPRESSION is 1.
 */
namespace BrakeCheckConnected.IOT
{
    public enum IgnitionType
    {
        SPARK,
        COMPRESSION
    }
}
