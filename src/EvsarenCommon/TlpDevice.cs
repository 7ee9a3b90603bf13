namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// A device whose link is packetized from the start: its packets always go out in binary
    /// framing.
    /// </summary>
    public class TlpDevice : PacketDevice
    {
        public TlpDevice()
        {
            BinaryMode = true;
        }
    }
}
