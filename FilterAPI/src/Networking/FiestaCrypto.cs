/*
 * Applies a rolling XOR cipher to buffers in place, using a byte table parsed from hex text and a
 * position counter that moves one step per byte. The counter persists in Xor between calls, so one
 * instance must see a stream's bytes in order. XOR is its own inverse, so the same call both
 * encrypts and decrypts when it starts from the same position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace FilterAPI.Networking
{
    public class FiestaCrypto
    {
        public Int16 Xor;
        private Byte[] XorTable;

        public FiestaCrypto(Authentication Auth, Int16 TransferXor, Boolean IsClient = true)
        {
            this.Xor = TransferXor;
            List<Byte> CryptoTable = new List<Byte>();

            if (IsClient)
            {
                // The table text must separate hex bytes with exactly ", ". For example, "0A, FF"
                // yields 10 and 255, while "0A,FF" fails to parse.
                foreach (string Hex in Auth.ConfigValues["ClientCryptoTable"].Split(new string[] { ", " }, StringSplitOptions.None))
                {
                    CryptoTable.Add(Byte.Parse(Hex, NumberStyles.HexNumber));
                }
            }
            else
            {
                foreach (string Hex in Auth.ConfigValues["ServerCryptoTable"].Split(new string[] { ", " }, StringSplitOptions.None))
                {
                    CryptoTable.Add(Byte.Parse(Hex, NumberStyles.HexNumber));
                }
            }

            this.XorTable = CryptoTable.ToArray();
        }

        public FiestaCrypto(Int16 TransferXor, String CryptoTable)
        {
            this.Xor = TransferXor;
            List<Byte> LocalCryptoTable = new List<Byte>();

            foreach (string Hex in CryptoTable.Split(new string[] { ", " }, StringSplitOptions.None))
            {
                LocalCryptoTable.Add(Byte.Parse(Hex, NumberStyles.HexNumber));
            }

            this.XorTable = LocalCryptoTable.ToArray();
        }

        /// <summary>
        /// Positions 0 to 498 are used, so the table needs at least 499 entries. Starting at 497
        /// with Length 3 uses positions 497, 498 and 0, and leaves Xor at 1.
        /// </summary>
        public void Crypt(Byte[] Buffer, Int32 Start, Int32 Length)
        {
            for (int Counter = 0; Counter < Length; Counter++)
            {
                Buffer[Start + Counter] ^= this.XorTable[this.Xor];

                this.Xor++;

                if (this.Xor == 499)
                {
                    this.Xor = 0;
                }
            }
        }

        /// <summary>
        /// Steps downward through the table, wrapping to 498 after position 0 has been used.
        /// </summary>
        public void CryptBackward(Byte[] Buffer, Int32 Start, Int32 Length)
        {
            for (int Counter = 0; Counter < Length; Counter++)
            {
                Buffer[Start + Counter] ^= this.XorTable[this.Xor];
                this.Xor--;

                if (this.Xor == -1)
                {
                    this.Xor = 498;
                }
            }
        }
    }
}
