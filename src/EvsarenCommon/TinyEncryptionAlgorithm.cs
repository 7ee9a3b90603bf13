namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// XTEA, the block cipher that firmware files are encrypted with.
    /// </summary>
    public class TinyEncryptionAlgorithm
    {
        private const uint Delta = 0x9E3779B9;
        private const int Cycles = 32;

        /// <summary>
        /// Decrypts each pair of words in place with the 128-bit key.
        /// </summary>
        public void DecryptArrayXTEA(uint[] values, uint[] key)
        {
            for (int i = 0; i + 1 < values.Length; i += 2)
            {
                uint v0 = values[i];
                uint v1 = values[i + 1];
                uint sum = unchecked(Delta * Cycles);
                for (int cycle = 0; cycle < Cycles; cycle++)
                {
                    v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                    sum -= Delta;
                    v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                }
                values[i] = v0;
                values[i + 1] = v1;
            }
        }
    }
}
