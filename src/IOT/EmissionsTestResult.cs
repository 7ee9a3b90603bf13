/*
 * Plain record of one emissions test: vehicle details, engine temperature against its limit, the
 * spark and compression sub-results, the limits used, the overall outcome, and the equipment's
 * software version and calibration due date.
 */
using System;

namespace BrakeCheckConnected.IOT
{
    public class EmissionsTestResult
    {
        public string VehicleMake { get; set; }
        public string VehicleModel { get; set; }
        public string VehicleVRM { get; set; }
        public double VehicleOdometerReading { get; set; }
        public int VehicleEngineSize { get; set; }
        public FuelType VehicleFuelType { get; set; }
        public DateTime StartDateTime { get; set; }
        public int EngineTempMinLimit { get; set; }
        public int EngineTempValue { get; set; }
        public TestResult EngineTempTestResult { get; set; }
        public SparkTestResult SparkTestResult { get; set; }
        /// <summary>
        /// Either sub-result may be left null; nothing here requires one to be set.
        /// </summary>
        public CompressionTestResult CompressionTestResult { get; set; }        
        public LimitsUsed LimitsUsed { get; set; }
        public OverallTestResult OverallTestResult { get; set; }
        public string SoftwareVersion { get; set; }
        public DateTime CalibrationDueDate { get; set; }        
    }
}
