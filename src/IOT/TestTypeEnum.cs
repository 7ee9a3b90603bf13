/*
 * Names three test types: BASIC 0, CATALYST 1, NON_CATALYST 2.
 */
namespace BrakeCheckConnected.IOT
{
    public enum TestTypeEnum
    {
        BASIC,
        CATALYST,
        NON_CATALYST
    }
}
