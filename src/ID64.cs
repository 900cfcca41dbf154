using System;
using System.Collections;

namespace DeviceSDK
{
    /// <summary>
    /// 125KHz 64位标识码 (Manchester, TTF64)：9位起始1，10行4位数据加偶校验，4位列校验，1位停止0
    /// </summary>
    public class ID64
    {
        /// <summary>
        /// 5字节数据
        /// </summary>
        private byte[] m_data = new byte[5];

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="offset">5字节数据的偏移</param>
        public ID64(byte[] data, int offset)
        {
            Array.Copy(data, offset, m_data, 0, 5);
        }

        /// <summary>
        /// 生成64位数据流
        /// </summary>
        public BitArray CreateFDX()
        {
            BitArray oBits = new BitArray(64);
            for (int i = 0; i < 9; i++)
                oBits[i] = true;

            // Data bit i, highest bit of byte 0 first, goes into row i / 4; each row ends with
            // its even parity and bits 59-62 hold the column parities.
            for (int i = 0; i < 40; i++)
            {
                bool bBit = (m_data[i / 8] & (0x80 >> (i % 8))) != 0;
                oBits[9 + (i / 4) * 5 + i % 4] = bBit;
                oBits[13 + (i / 4) * 5] ^= bBit;
                oBits[59 + i % 4] ^= bBit;
            }
            return oBits;
        }

        /// <summary>
        /// 解析64位数据流，起始码或校验错误时返回null
        /// </summary>
        public static ID64 ParseFDX(BitArray oBits)
        {
            byte[] oData = new byte[5];
            for (int i = 0; i < 40; i++)
            {
                if (oBits[9 + (i / 4) * 5 + i % 4])
                    oData[i / 8] |= (byte)(0x80 >> (i % 8));
            }

            // The stream is good only when rebuilding it from its data gives back every header,
            // parity and stop bit.
            ID64 oCode = new ID64(oData, 0);
            BitArray oCheck = oCode.CreateFDX();
            for (int i = 0; i < 64; i++)
            {
                if (oCheck[i] != oBits[i])
                    return null;
            }
            return oCode;
        }

        /// <summary>
        /// 10位十六进制
        /// </summary>
        public override string ToString()
        {
            return Assistant.ToHexString(m_data, 0, 5);
        }
    }
}
