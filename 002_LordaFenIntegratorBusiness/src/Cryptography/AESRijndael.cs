/*
 * Turns a string into AES cipher bytes and back with the key and IV the caller passes. The text
 * goes through a StreamWriter or StreamReader layered on a CryptoStream over a MemoryStream.
 */
using System.IO;
using System.Security.Cryptography;

namespace LordaFen.Integrator.Cryptography
{
    /// <summary>
    /// AES (Rijndael) with the key and IV it is handed; the text is UTF-8 inside the cipher bytes.
    /// </summary>
    public static class AESRijndael
    {
        public static byte[] EncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
            using (var rijndael = new RijndaelManaged { Key = key, IV = iv })
            using (var msEncrypt = new MemoryStream())
            {
                // The writer and CryptoStream must be disposed before ToArray, because disposing
                // them writes the final padded block; reading the MemoryStream earlier would miss
                // it.
                using (var csEncrypt = new CryptoStream(msEncrypt, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }

                return msEncrypt.ToArray();
            }
        }

        public static string DecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            using (var rijndael = new RijndaelManaged { Key = key, IV = iv })
            using (var msDecrypt = new MemoryStream(cipherText))
            using (var csDecrypt = new CryptoStream(msDecrypt, rijndael.CreateDecryptor(), CryptoStreamMode.Read))
            using (var srDecrypt = new StreamReader(csDecrypt))
            {
                // Cipher text that is not a whole number of blocks fails the padding check here
                // and throws.
                return srDecrypt.ReadToEnd();
            }
        }
    }
}
