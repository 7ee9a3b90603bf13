using System;

namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// A run of code bytes from a firmware file and the flash address the first one goes to.
    /// </summary>
    public class CodeSpaceBlock
    {
        public UInt16 Addr;
        public Byte[] Code;
    }
}
