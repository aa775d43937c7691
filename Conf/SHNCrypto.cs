namespace SHN
{
    /// <summary>
    /// The data-file decryption routine, compiled at run time (SHNCryptoFile / SHNCryptoName).
    /// </summary>
    public class SHNCrypto
    {
        public static void Decrypt(byte[] Data, int Offset, int Length)
        {
            byte Key = (byte)Length;
            for (int I = 0; I < Length; I++)
            {
                Data[Offset + I] ^= Key;
                Key = (byte)(Key * 11 + 7);
            }
        }
    }
}
