namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// One erasable flash sector of an MSP430 and whether this update has erased it yet.
    /// </summary>
    public struct MspFlashSector
    {
        public ushort StartAddr;
        public ushort EndAddr;
        public ushort Size;
        public bool ErasedThisUpdate;
        public string NameString;
    }
}
