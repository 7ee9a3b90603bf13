namespace BrakeCheckConnected.IOT
{
    /// <summary>
    /// One result from the brake tester.
    /// </summary>
    public class BrakeTesterResult
    {
    }
}
