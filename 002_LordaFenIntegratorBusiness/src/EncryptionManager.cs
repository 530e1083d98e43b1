/*
 * Wraps the AESRijndael helpers with one fixed key and IV. It offers encryption from a string to
 * Base64 text, the matching decryption from Base64, and byte-array variants of both. Utilities
 * uses it to store settings on disk.
 */
using System;
using System.Text;

namespace LordaFen.Integrator.Business
{
    public class EncryptionManager
    {
        /// <summary>
        /// The key and IV are the same for every instance and every call, so text encrypted by one
        /// instance decrypts with any other.
        /// </summary>
        private Byte[] _key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER0");
        private Byte[] _IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER00");
     

        public string Encrypt(string plainText)
        {

            Byte[] cipherBytes = LordaFen.Integrator.Cryptography.AESRijndael.EncryptStringToBytes(plainText, _key, _IV);
            return Convert.ToBase64String(cipherBytes);
        }



        public byte[] EncryptToByteArray(string plainText)
        {

            return LordaFen.Integrator.Cryptography.AESRijndael.EncryptStringToBytes(plainText, _key, _IV);
        }

        public string Decrypt(string cipherText)
        {

            Byte[] cipherArray = Convert.FromBase64String(cipherText);
            return LordaFen.Integrator.Cryptography.AESRijndael.DecryptStringFromBytes(cipherArray, _key, _IV);
        }

        public string DecryptFromByteArray(byte[] cipherArray)
        {

            
            return LordaFen.Integrator.Cryptography.AESRijndael.DecryptStringFromBytes(cipherArray, _key, _IV);
        }



    }
}
