using System.Collections.Generic;

namespace BrakeCheckConnected.IOT
{
    /// <summary>
    /// The brake tester results of a work order, kept in the order they were added. It goes out
    /// in the work order's JSON as a list.
    /// </summary>
    public class BrakeTestResult : List<BrakeTesterResult>
    {
        public BrakeTestResult(BrakeTesterResult result)
        {
            AddResult(result);
        }

        public void AddResult(BrakeTesterResult result)
        {
            Add(result);
        }
    }
}
