using System;
using System.Collections;

namespace DeviceSDK
{
    /// <summary>
    /// 辅助函数：校验码、十六进制字符串与位流转换
    /// </summary>
    public static class Assistant
    {
        /// <summary>
        /// CRC-8 with the polynomial 0x1D, highest bit first.
        /// </summary>
        public static byte GetCrc8(byte bytSeed, byte[] buf, int nIndex, int nCount)
        {
            int nCrc = bytSeed;
            for (int i = nIndex; i < nIndex + nCount; i++)
            {
                nCrc ^= buf[i];
                for (int j = 0; j < 8; j++)
                    nCrc = ((nCrc & 0x80) != 0) ? ((nCrc << 1) ^ 0x1D) & 0xFF : (nCrc << 1) & 0xFF;
            }
            return (byte)nCrc;
        }

        /// <summary>
        /// ISO 11785 CRC: CCITT polynomial, reflected, initial value 0; sent low byte first.
        /// </summary>
        public static int GetCrc16L(byte[] buf, int nIndex, int nCount)
        {
            int nCrc = 0;
            for (int i = nIndex; i < nIndex + nCount; i++)
            {
                nCrc ^= buf[i];
                for (int j = 0; j < 8; j++)
                    nCrc = ((nCrc & 1) != 0) ? (nCrc >> 1) ^ 0x8408 : nCrc >> 1;
            }
            return nCrc;
        }

        /// <summary>
        /// 十六进制字符串转字节数组，如"0A1B"得到0x0A,0x1B
        /// </summary>
        public static byte[] HexToBytes(string strHex)
        {
            byte[] oBytes = new byte[strHex.Length / 2];
            for (int i = 0; i < oBytes.Length; i++)
                oBytes[i] = Convert.ToByte(strHex.Substring(i * 2, 2), 16);
            return oBytes;
        }

        /// <summary>
        /// 字节数组转大写十六进制字符串，没有分隔符
        /// </summary>
        public static string ToHexString(byte[] buf, int nIndex, int nCount)
        {
            return BitConverter.ToString(buf, nIndex, nCount).Replace("-", "");
        }

        /// <summary>
        /// 读取4字节无符号整数
        /// </summary>
        public static UInt32 ToUInt32(byte[] buf, int nIndex, bool bLittleEndian)
        {
            UInt32 nValue = 0;
            for (int i = 0; i < 4; i++)
                nValue |= (UInt32)buf[nIndex + (bLittleEndian ? i : 3 - i)] << (8 * i);
            return nValue;
        }

        /// <summary>
        /// 反转每个字节内的位序
        /// </summary>
        public static void ReverseBits(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                int nValue = 0;
                for (int j = 0; j < 8; j++)
                    nValue |= ((buf[i] >> j) & 1) << (7 - j);
                buf[i] = (byte)nValue;
            }
        }

        /// <summary>
        /// 字节转位流，每个字节最低位在前
        /// </summary>
        public static BitArray CreateBits(byte[] buf, int nIndex, int nCount)
        {
            byte[] oBytes = new byte[nCount];
            Array.Copy(buf, nIndex, oBytes, 0, nCount);
            return new BitArray(oBytes);
        }

        /// <summary>
        /// 位流转字节，bHighFirst为true时每个字节最高位在前，否则最低位在前
        /// </summary>
        public static byte[] ToBytes(BitArray oBits, int nIndex, int nCount, bool bHighFirst)
        {
            byte[] oBytes = new byte[nCount];
            for (int i = 0; i < nCount * 8; i++)
            {
                if (oBits[nIndex + i])
                    oBytes[i / 8] |= (byte)(1 << (bHighFirst ? 7 - i % 8 : i % 8));
            }
            return oBytes;
        }

        /// <summary>
        /// 比较两个数组的指定部分
        /// </summary>
        public static bool IsEqual(byte[] a, int ia, byte[] b, int ib, int nCount)
        {
            for (int i = 0; i < nCount; i++)
            {
                if (a[ia + i] != b[ib + i])
                    return false;
            }
            return true;
        }
    }
}
