using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace FilterAPI.External
{
    /// <summary>
    /// Password-based AES over strings. DecryptText accepts only Base64 text that EncryptText
    /// produced with the same password.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Encrypts an array of strings.
        /// </summary>
        /// <param name="DecryptedArray"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public static string[] EncryptStringArray(string[] DecryptedArray, string Password)
        {
            // The output keeps the input's order and length. A null entry throws
            // ArgumentNullException from UTF8.GetBytes.
            List<string> buffer = new List<string>();
            foreach (string entry in DecryptedArray)
            {
                buffer.Add(EncryptText(entry, Password));
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Decrypts an array of strings.
        /// </summary>
        /// <param name="EncryptedArray"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public static string[] DecryptStringArray(string[] EncryptedArray, string Password)
        {
            List<string> buffer = new List<string>();
            foreach (string entry in EncryptedArray)
            {
                buffer.Add(DecryptText(entry, Password));
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Encrypts a string with a password.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string EncryptText(string input, string password)
        {
            // Get the bytes of the string
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(input);
            // Hashing with SHA256 turns a password of any length, including empty, into exactly 32
            // bytes before key derivation.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // Hash the password with SHA256
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesEncrypted = AES_Encrypt(bytesToBeEncrypted, passwordBytes);

            string result = Convert.ToBase64String(bytesEncrypted);

            return result;
        }

        /// <summary>
        /// Decrypts a string with a password.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string DecryptText(string input, string password)
        {
            // Get the bytes of the string
            byte[] bytesToBeDecrypted = Convert.FromBase64String(input);
            // Input that is not Base64 has already thrown FormatException by this point.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesDecrypted = AES_Decrypt(bytesToBeDecrypted, passwordBytes);

            string result = Encoding.UTF8.GetString(bytesDecrypted);

            return result;
        }

        public static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            // Set your salt here, change it to meet your flavor:
            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // Key and IV come from one PBKDF2 stream with 1000 iterations. The first 256/8
                    // = 32 bytes become the key and the next 128/8 = 16 bytes the IV.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    // CBC uses the default PKCS7 padding, so output is rounded up to the next
                    // multiple of 16 bytes. For example, 20 bytes become 32 and 16 bytes also
                    // become 32.
                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Close flushes the final padded block. ms.ToArray must come after it or
                        // the last block is lost.
                        cs.Close();
                    }
                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// This must match AES_Encrypt exactly: key size, block size, iteration count and mode.
        /// With a wrong password, Close usually throws CryptographicException on bad padding.
        /// </summary>
        public static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            // Set your salt here, change it to meet your flavor:
            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }
    }
}
