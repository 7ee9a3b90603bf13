/*
 * Represents a work order serialized to JSON with Newtonsoft: site and test numbers, the vehicle,
 * a brake test result and a state written as a string. The OBD and emissions results and the enum
 * state are left out of the JSON; the state travels only through WorkOrderStateStr, which converts
 * in both directions.
 */
using Newtonsoft.Json;
using System;

namespace BrakeCheckConnected.IOT
{
    public class WorkOrder
    {
        [JsonProperty("siteNumber")]
        public string SiteNumber { get; set; }

        [JsonProperty("testNumber")]
        public string TestNumber { get; set; }

        [JsonIgnore]
        public State WorkOrderState { get; set; }

        public Vehicle Vehicle { get; set; }

        [JsonProperty("brakeTestResult")]
        public BrakeTestResult BrakeTestResult { get; set; }

        [JsonIgnore]
        public OBDTestResult ObdTestResult { get; set; }

        [JsonIgnore]
        public EmissionsTestResult EmissionsTestResult { get; set; }

        [JsonProperty("workOrderState")]
        public string WorkOrderStateStr
        {

            // UNKNOWN and any other unmapped value serialize as "Invalid status", which the setter
            // reads back as UNKNOWN.
            get
            {
                string workOrderStateStr = string.Empty;

                switch (WorkOrderState)
                {
                    case State.NEW:
                        workOrderStateStr = "NEW";
                        break;
                    case State.CANCELLED:
                        workOrderStateStr = "CANCELLED";
                        break;
                    case State.COMPLETE:
                        workOrderStateStr = "COMPLETE";
                        break;
                    default:
                        workOrderStateStr = "Invalid status";
                        break;
                }
                return workOrderStateStr;
            }

            set
            {
                // Matching ignores case, so "complete" sets COMPLETE; a null value throws on
                // ToUpper.
                switch (value.ToUpper())
                {
                    case "NEW":
                        this.WorkOrderState = State.NEW;
                        break;
                    case "CANCELLED":
                        this.WorkOrderState = State.CANCELLED;
                        break;
                    case "COMPLETE":
                        this.WorkOrderState = State.COMPLETE;
                        break;
                    default:
                        this.WorkOrderState = State.UNKNOWN;
                        break;
                }
            }
        }


        public WorkOrder()
        {
        }

        /// <summary>
        /// Copies only SiteNumber and TestNumber; the state, vehicle and results of wo are not
        /// carried over, so WorkOrderState keeps its default value.
        /// </summary>
        public WorkOrder(WorkOrder wo, BrakeTesterResult result = null)
            : this()
        {
            this.SiteNumber = wo.SiteNumber;
            this.TestNumber = wo.TestNumber;
            if (result != null)
            {
                AddResult(result);
            }
        }
        public void AddResult(BrakeTesterResult result)
        {
            // The first result creates the BrakeTestResult; later results are handed to that
            // object's own AddResult.
            if (this.BrakeTestResult == null)
            {
                this.BrakeTestResult = new BrakeTestResult(result);
            }
            else
            {
                this.BrakeTestResult.AddResult(result);
            }
        }
    }
}
