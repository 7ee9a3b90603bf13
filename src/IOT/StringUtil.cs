/*
 * Extension methods that encrypt a string with DES under a fixed key and IV, returning Base64, and
 * that reverse the process.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace BrakeCheckConnected.IOT
{
    public static class StringUtil
    {
        private static byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
        private static byte[] iv = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        static public string Crypt(this string text)
        {            
            ICryptoTransform transform = DES.Create().CreateEncryptor(key, iv);

            // Text is encoded as UTF-16, so "ab" is 4 bytes, padded to one 8-byte DES block and
            // returned as 12 Base64 characters.
            byte[] inputBytes = Encoding.Unicode.GetBytes(text);
            return Convert.ToBase64String(transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
        }
        static public string Decrypt(this string text)
        {            
            ICryptoTransform transform = DES.Create().CreateDecryptor(key, iv);

            // Input must be Base64 produced by Crypt; other text fails in FromBase64String or
            // during decryption.
            byte[] inputBytes = Convert.FromBase64String(text);
            byte[] outputBytes = transform.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Encoding.Unicode.GetString(outputBytes);
        }
    }
}
