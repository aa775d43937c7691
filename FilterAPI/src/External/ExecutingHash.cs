using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace FilterAPI.External
{
    /// <summary>
    /// Hashes file contents with MD5 and returns them as text.
    /// </summary>
    public class ExecutingHash
    {
        /// <summary>
        /// Gets the MD5 Hash of an EXE in full byte.
        /// </summary>
        /// <param name="Path">The path containing the .EXE</param>
        /// <returns>MD5 Hash 32-Characters</returns>
        public static string GetMD5OfExE(string Path)
        {
            return MD5(GetBytesOfExE(Path));
        }

        /// <summary>
        /// Gets the hash of the executing currently executing file.
        /// </summary>
        /// <returns></returns>
        public static string GetExecutingFileHash()
        {
            // The path assumes the running file sits in the base directory under its friendly
            // name. A missing file throws from File.OpenRead.
            return MD5(GetBytesOfExE(AppDomain.CurrentDomain.BaseDirectory+AppDomain.CurrentDomain.FriendlyName));
        }

        /// <summary>
        /// Converts the input into MD5
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string MD5(byte[] input)
        {
            return MD5(Encoding.ASCII.GetString(input));
        }

        /// <summary>
        /// Converts the input into MD5
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string MD5(string input)
        {
            // Use input string to calculate MD5 hash
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.Default.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Returns the byte array of a file.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static byte[] GetBytesOfExE(string path)
        {
            FileStream bytesOfExE = File.OpenRead(path);
            byte[] dataToSend = new byte[bytesOfExE.Length];
            bytesOfExE.Read(dataToSend, 0, dataToSend.Length);
            bytesOfExE.Close();

            return dataToSend;
        }
    }
}
