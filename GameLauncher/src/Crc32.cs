/*
 * Computes the standard reflected CRC-32 as a HashAlgorithm. A static lookup table is built once,
 * HashCore folds each input byte into the running _crc, and HashFinal inverts it and returns four
 * bytes. Initialize restores the 0xFFFFFFFF start value and must run before each new hash.
 */
using System.Security.Cryptography;

namespace GameLauncher
{
    public class Crc32 : HashAlgorithm
    {
        private uint _crc;
        private static readonly uint[] Table;

        static Crc32()
        {
            Table = new uint[256];

            // Entry i holds the CRC of the single byte i after eight shift-and-xor steps, so
            // Table[0] is 0.
            for (uint i = 0; i < Table.Length; i++)
            {
                uint c = i;

                for (int j = 0; j < 8; j++)
                {
                    if ((c & 1) == 1)
                    {
                        c = (c >> 1) ^ 0xEDB88320;
                    }
                    else
                    {
                        c >>= 1;
                    }
                }

                Table[i] = c;
            }
        }

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            _crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                byte index = (byte)(_crc & 0xFF ^ array[i]);
                _crc = (_crc >> 8) ^ Table[index];
            }
        }

        protected override byte[] HashFinal()
        {
            // For the check input "123456789" the final value is 0xCBF43926, returned least
            // significant byte first as 26 39 F4 CB.
            _crc ^= 0xFFFFFFFF;
            return new byte[]
            {
                (byte)(_crc & 0xFF),
                (byte)((_crc >> 8) & 0xFF),
                (byte)((_crc >> 16) & 0xFF),
                (byte)((_crc >> 24) & 0xFF)
            };
        }
    }
}
