using System;
using System.Collections;

namespace DeviceSDK
{
    /// <summary>
    /// ISO 11784 动物标识码及其 FDX-B 数据流
    /// </summary>
    public class ISO11784
    {
        /// <summary>
        /// National code in bits 0-37, country code in bits 38-47, data-block flag in bit 48 and
        /// animal flag in bit 63.
        /// </summary>
        private UInt64 m_aid;

        /// <summary>
        /// 扩展字段，3字节
        /// </summary>
        private byte[] m_trailer = new byte[3];

        public UInt64 AID { get { return m_aid; } set { m_aid = value; } }

        public byte[] Trailer { get { return m_trailer; } }

        /// <summary>
        /// The 3-digit country code followed by the 12-digit national code.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0:d3}{1:d12}", (m_aid >> 38) & 0x3FF, m_aid & 0x3FFFFFFFFFUL);
        }

        /// <summary>
        /// 128 bits: an 11-bit header, then the 8 ID bytes, the 2 CRC bytes and the 3 trailer
        /// bytes, each lowest bit first and followed by a one bit.
        /// </summary>
        public BitArray CreateFDXB()
        {
            byte[] oData = new byte[13];
            Array.Copy(BitConverter.GetBytes(m_aid), oData, 8);
            int nCrc = Assistant.GetCrc16L(oData, 0, 8);
            oData[8] = (byte)nCrc;
            oData[9] = (byte)(nCrc >> 8);
            Array.Copy(m_trailer, 0, oData, 10, 3);

            BitArray oBits = new BitArray(128);
            oBits[10] = true;
            for (int i = 0; i < 13; i++)
            {
                for (int j = 0; j < 8; j++)
                    oBits[11 + i * 9 + j] = (oData[i] & (1 << j)) != 0;
                oBits[11 + i * 9 + 8] = true;
            }
            return oBits;
        }

        /// <summary>
        /// 解析 FDX-B 数据流，起始码、停止位或CRC错误时返回null
        /// </summary>
        public static ISO11784 ParseFDXB(BitArray oBits)
        {
            // The header is exactly ten zero bits and a one bit, searched around the ring as
            // FDXMData.ParseFDXM does.
            int nIndex = -1;
            int nZeros = 0;
            for (int j = 0; j < oBits.Length + 10 && nIndex < 0; j++)
            {
                if (!oBits[j % oBits.Length])
                    nZeros++;
                else if (nZeros == 10)
                    nIndex = j + 1;
                else
                    nZeros = 0;
            }
            if (nIndex < 0)
                return null;

            byte[] oData = new byte[13];
            for (int i = 0; i < 13; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    if (oBits[(nIndex + i * 9 + j) % oBits.Length])
                        oData[i] |= (byte)(1 << j);
                }
                if (!oBits[(nIndex + i * 9 + 8) % oBits.Length])
                    return null;
            }

            // The CRC covers the 8 ID bytes and is read low byte first.
            if (Assistant.GetCrc16L(oData, 0, 8) != oData[8] + oData[9] * 256)
                return null;

            ISO11784 oCode = new ISO11784();
            oCode.m_aid = BitConverter.ToUInt64(oData, 0);
            Array.Copy(oData, 10, oCode.m_trailer, 0, 3);
            return oCode;
        }
    }
}
