/*
 * A static, public and writable field holds an encryption key string.
 */
namespace BrakeCheckConnected.IOT
{
    public static class EncryptionHelper
    {
        public static string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";        
    }
}
