using System;
using System.Text;

namespace LordaFen.Integrator.Business
{
    public class EncryptionManager
    {
        private Byte[] _key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER0");
        private Byte[] _IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER00");
     

        public string Encrypt(string plainText)
        {

            Byte[] cipherBytes = LordaFen.Integrator.Cryptography.AESRijndael.EncryptStringToBytes(plainText, _key, _IV);
            return Convert.ToBase64String(cipherBytes);
        }



        public byte[] EncryptToByteArray(string plainText)
        {

            Byte[] cipherBytes = LordaFen.Integrator.Cryptography.AESRijndael.EncryptStringToBytes(plainText, _key, _IV);
            return cipherBytes;
        }

        public string Decrypt(string cipherText)
        {

            Byte[] cipherArray = Convert.FromBase64String(cipherText);
            string decryptedString = LordaFen.Integrator.Cryptography.AESRijndael.DecryptStringFromBytes(cipherArray, _key, _IV);
            return decryptedString;
        }

        public string DecryptFromByteArray(byte[] cipherArray)
        {

            
            string decryptedString = LordaFen.Integrator.Cryptography.AESRijndael.DecryptStringFromBytes(cipherArray, _key, _IV);
            return decryptedString;
        }



    }
}
