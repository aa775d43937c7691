using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace FilterAPI.External
{
    public class MD5String
    {
        /// <summary>
        /// Converts a string into MD5 (#x)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string CreateMD5(string input, string format)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Characters outside ASCII become '?' before hashing, so such inputs can share a
                // hash.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // format is applied to each of the 16 bytes. "x2" gives 32 lowercase
                    // characters and "X2" uppercase. "x" drops leading zeros, so the length
                    // varies.
                    sb.Append(hash[i].ToString(format));
                }
                return sb.ToString();
            }
        }
    }
}
