/*
 * Builds, checks and unpacks byte frames laid out as the magic byte 0xAA, a length field, a
 * payload of at least two bytes and one checksum byte. MakePackage produces a frame from a
 * payload. ValidPackage checks a received frame, and ParsePackage then copies its payload out
 * without checks of its own. The length field comes from LengthToBytes and is read back by
 * BytesToLength: values below 128 take one byte, and larger values take a 0x80|n prefix followed
 * by n big-endian bytes. The checksum is the complement of the XOR over the length field and the
 * payload.
 */
using System;

namespace EvdevanService
{
    public class PackageUtils
    {
        //
        // Package construction & Checking
        //
        public static readonly byte MagicNumber = 0xAA;
        public static readonly int MagicNumberSize = 1;
        public static readonly int LengthMinSize = 1;
        public static readonly int DataMinSize = 2;
        public static readonly int CheckSumSize = 1;
        /// <summary>
        /// The smallest frame is 5 bytes: the magic byte, one length byte, two payload bytes and
        /// the checksum.
        /// </summary>
        public static readonly int PackageMinSize = (MagicNumberSize + LengthMinSize + DataMinSize + CheckSumSize);

        /// <summary>
        /// Returns null for a null or empty buffer, an offset outside it, a payload under two bytes
        /// or a range running past its end. Example: payload {0x01, 0x02} gives AA 02 01 02 FE,
        /// because 0x02^0x01^0x02 = 0x01 and its complement is 0xFE.
        /// </summary>
        public static byte[] MakePackage(byte[] dataBuffer, int dataOffset, int dataCount)
        {
            if (dataBuffer == null || dataBuffer.Length < 1) { return null; }
            if (dataOffset < 0 || dataOffset >= dataBuffer.Length) { return null; }
            if (dataCount < DataMinSize || dataOffset + dataCount > dataBuffer.Length) { return null; }

            byte[] baLen = LengthToBytes((ulong)dataCount);
            byte[] packageBuffer = new byte[MagicNumberSize + baLen.Length + dataCount + CheckSumSize];
            int packageOffset = 0;
            int packageCount = packageBuffer.Length;

            packageBuffer[packageOffset] = MagicNumber;
            packageOffset += MagicNumberSize;
            packageCount -= MagicNumberSize;

            Buffer.BlockCopy(baLen, 0, packageBuffer, packageOffset, baLen.Length);
            packageOffset += baLen.Length;
            packageCount -= baLen.Length;

            if (dataCount > 0)
            {
                Buffer.BlockCopy(dataBuffer, dataOffset, packageBuffer, packageOffset, dataCount);
                packageOffset += dataCount;
                packageCount -= dataCount;
            }

            // The checksum covers the length field and the payload but not the magic byte.
            // packageOffset now points at the last slot, which is kept free for the checksum.
            byte checkSum = GeneratingCheckSum(packageBuffer, MagicNumberSize, (packageOffset - MagicNumberSize));
            packageBuffer[packageOffset] = checkSum;
            packageOffset += CheckSumSize;
            packageCount -= CheckSumSize;

            return packageBuffer;
        }

        /// <summary>
        /// Returns 0 for a well-formed frame, -1 for bad arguments or fewer than 5 bytes, -2 for a
        /// wrong magic byte, -4 for a declared payload under two bytes, -5 when the declared size
        /// is not exactly packageCount, and -6 for a checksum mismatch.
        /// </summary>
        public static int ValidPackage(byte[] packageBuffer, int packageOffset, int packageCount)
        {
            if (packageBuffer == null || packageBuffer.Length < 1) { return -1; }
            if (packageOffset < 0 || packageOffset >= packageBuffer.Length) { return -1; }
            if (packageCount < PackageMinSize || packageOffset + packageCount > packageBuffer.Length) { return -1; }

            if (packageBuffer[packageOffset] != MagicNumber) { return -2; }

            int lengthSize = GetLengthSize(packageBuffer[packageOffset + MagicNumberSize]);
            if (lengthSize < LengthMinSize) { return -3; }

            int dataSize = (int)BytesToLength(packageBuffer, packageOffset + MagicNumberSize, (packageCount - MagicNumberSize));
            if (dataSize < DataMinSize) { return -4; }

            // An exact match is required, so trailing bytes after a frame fail here just as a
            // short frame does.
            if (MagicNumberSize + lengthSize + dataSize + CheckSumSize != packageCount) { return -5; }

            if (!CheckingCheckSum(packageBuffer, packageOffset + MagicNumberSize, (packageCount - MagicNumberSize)))
            {
                return -6;
            }

            return 0;
        }

        /// <summary>
        /// Trusts packageCount to be the exact frame length, as ValidPackage ensures, and takes as
        /// payload whatever remains after the magic byte, the length field and the checksum.
        /// </summary>
        public static byte[] ParsePackage(byte[] packageBuffer, int packageOffset, int packageCount)
        {
            int lengthSize = PackageUtils.GetLengthSize(packageBuffer[packageOffset + PackageUtils.MagicNumberSize]);

            int dataSize = packageCount - PackageUtils.MagicNumberSize - lengthSize - PackageUtils.CheckSumSize;
            byte[] dataBuffer = new byte[dataSize];

            if (dataSize > 0)
            {
                int sourceOffset = packageOffset + PackageUtils.MagicNumberSize + lengthSize;
                Buffer.BlockCopy(packageBuffer, sourceOffset, dataBuffer, 0, dataSize);
            }

            return dataBuffer;
        }

        //
        // Length Utils
        //
        public static int GetLengthSize(int t)
        {
            // A first length byte below 128 is the length itself, so the field is one byte long.
            // Otherwise its low seven bits count the bytes that follow, so 0x82 gives 3.
            return (-1 < t && t < 128 ? 0 : t & 0x7F) + 1;
        }

        /// <summary>
        /// Example: 258 (0x0102) is split into eight big-endian bytes, and the first nonzero one
        /// sits at index 6, so realLenSize is 2 and the result is {0x82, 0x01, 0x02}. 128 becomes
        /// {0x81, 0x80}.
        /// </summary>
        public static byte[] LengthToBytes(ulong len)
        {
            if (len < 128)
            {
                return new byte[] { (byte)len };
            }

            byte[] ba8Len = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                ba8Len[8 - i - 1] = (byte)((len >> (i * 8)) & 0xFF);
            }

            int realLenSize = 0;
            for (int i = 0; i < 8; i++)
            {
                if (ba8Len[i] != 0)
                {
                    realLenSize = 8 - i;
                    break;
                }
            }

            byte[] baLen = new byte[realLenSize + 1];
            baLen[0] = (byte)(0x80 | realLenSize);
            for (int i = 0; i < realLenSize; i++)
            {
                baLen[1 + i] = ba8Len[8 - realLenSize + i];
            }

            return baLen;
        }

        /// <summary>
        /// Reverses LengthToBytes starting at offset, folding the following bytes in big-endian
        /// order. It returns 0 for a null or empty buffer, or when the prefix announces more bytes
        /// than the buffer holds.
        /// </summary>
        public static ulong BytesToLength(byte[] baLen, int offset, int count)
        {
            if (baLen == null || baLen.Length < 1) { return 0; }
            if (baLen[offset] < 128)
            {
                return baLen[offset];
            }

            int lenSize = baLen[offset] & 0x7F;
            if (baLen.Length < offset + 1 + lenSize) { return 0; }

            ulong len = 0;
            for (int i = 0; i < lenSize; i++)
            {
                len = (len << 8) | baLen[offset + 1 + i];
            }

            return len;
        }

        //
        // CheckSum Utils
        //
        public static byte GeneratingCheckSum(byte[] buffer, int offset, int count)
        {
            // Example from Test: over {0x01, 0x07} the XOR is 0x06, and its complement 0xF9 is
            // returned.
            byte checkSum = 0;
            for (int i = 0; i < count; i++)
            {
                checkSum = (byte)(checkSum ^ buffer[offset + i]);
            }

            return (byte)~checkSum;
        }

        /// <summary>
        /// Run over data plus its appended checksum, the XOR is 0xFF, because x ^ ~x sets every
        /// bit, so the complement is 0. For {0x01, 0x07, 0xF9} this gives true.
        /// </summary>
        public static bool CheckingCheckSum(byte[] buffer, int offset, int count)
        {
            byte checkSum = 0;
            for (int i = 0; i < count; i++)
            {
                checkSum = (byte)(checkSum ^ buffer[offset + i]);
            }

            checkSum = (byte)~checkSum;

            return checkSum == 0;
        }

        //
        // Test
        //
        public static void Test()
        {
            // Round-trips lengths on both sides of the 127/128 boundary and then values whose
            // encoding needs one to eight bytes after the prefix. It also checks one sample
            // checksum, printing Error on any mismatch.
            Check(0);
            Check(1);
            Check(127);
            Check(128);
            Check(129);
            Check(258);
            Check(66051);
            Check(16909060);
            Check(4328719365);
            Check(1108152157446);
            Check(283686952306183);
            Check(72623859790382856);

            byte[] buffer = new byte[] { 0x01, 0x07, 0xF9 };
            byte checkSum = PackageUtils.GeneratingCheckSum(buffer, 0, buffer.Length - 1);
            buffer[buffer.Length - 1] = checkSum;
            if (!PackageUtils.CheckingCheckSum(buffer, 0, buffer.Length))
            {
                Console.WriteLine("Error");
            }
        }

        private static void Check(ulong src)
        {
            byte[] bytes = PackageUtils.LengthToBytes(src);
            if (PackageUtils.BytesToLength(bytes, 0, bytes.Length) != src)
            {
                Console.WriteLine("Error");
            }
        }
    }
}
