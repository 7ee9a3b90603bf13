/*
 * Plain record of a vehicle's identifying details; the registration date and fuel type are kept as
 * strings, not parsed values.
 */
namespace BrakeCheckConnected.IOT
{
    public class Vehicle
    {        
        public string Make { get; set; }
        public string Model { get; set; }
        public string Vin { get; set; }
        public string Vrm { get; set; }
        public string VehicleClass { get; set; }
        public string FirstRegistrationDate { get; set; }
        public string FuelType { get; set; }
    }
}
