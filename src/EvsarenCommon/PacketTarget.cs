namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// The kind of device a bootloader reports when it identifies its hardware.
    /// </summary>
    public enum PacketTarget
    {
        PacketTargetTll1 = 1
    }
}
