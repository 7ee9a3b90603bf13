/*
 * Names four fuel kinds, PETROL to HYBRID, numbered 0 to 3.
 */
namespace BrakeCheckConnected.IOT
{
    public enum FuelType
    {
        PETROL,
        DIESEL,
        LPG,
        HYBRID
    }
}
