/*
 * Plain record of an on-board diagnostics readout: odometer and VIN kept as text, the MilOn flag,
 * trouble codes with a count, the ignition type and a status for each of fifteen monitors.
 */
using System.Collections.Generic;

namespace BrakeCheckConnected.IOT
{
    public class OBDTestResult
    {
        public string Odometer { get; set; }
        public string Vin { get; set; }
        public bool MilOn { get; set; }
        /// <summary>
        /// Dtcs is null until assigned, and DtcCount is set separately, so nothing here keeps the
        /// count equal to the list length.
        /// </summary>
        public List<string> Dtcs { get; set; }
        public int DtcCount { get; set; }
        public IgnitionType IgnitionType { get; set; }
        public MonitorStatus MisfireMonitorStatus { get; set; }
        public MonitorStatus FuelSystemMonitorStatus { get; set; }
        public MonitorStatus ComponentsMonitorStatus { get; set; }
        public MonitorStatus CatalystMonitorStatus { get; set; }
        public MonitorStatus HeatedCatalystMonitorStatus { get; set; }
        public MonitorStatus EvaporativeSystemMonitorStatus { get; set; }
        public MonitorStatus SecondaryAirSystemMonitorStatus { get; set; }
        public MonitorStatus OxygenSensorMonitorStatus { get; set; }
        public MonitorStatus OxygenSensorHeaterMonitorStatus { get; set; }
        public MonitorStatus EgrSystemMonitorStatus { get; set; }
        public MonitorStatus NmhcCatalystMonitorStatus { get; set; }
        public MonitorStatus NoxScrAftertreatmentMonitorStatus { get; set; }
        public MonitorStatus BoostPressureMonitorStatus { get; set; }
        public MonitorStatus ExhaustGasSensorMonitorStatus { get; set; }
        public MonitorStatus PmFilterMonitorStatus { get; set; }
    }
}
