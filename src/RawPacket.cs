/*
 * Represents one link-layer packet: a control byte, an option byte whose top two bits are the
 * frame id and low six bits the packet count, an index byte, a one-byte payload length, the
 * payload, and a CRC-8 seeded with 0xff over header and payload. One constructor parses and checks
 * a received packet; the other allocates an outgoing one that ToBytes later writes out with its
 * CRC.
 */
using System;

namespace DeviceSDK
{
    /// <summary>
    /// 数据包
    /// </summary>
    public class RawPacket
    {
        //帧头
        private byte m_framectl;
        private byte m_frameoption;
        private byte m_frameindex;

        //帧尾
        private short m_len;
        private byte[] m_buffer;

        //判断是否为数据包
        public bool IsDataPacket()  {   return (0x80 & m_framectl) == 0; }

        public bool IsLastPacket()
        {
            if (FrameCount == 0) { return true; }   //存在为0的数据链

            if ((FrameIndex + 1) == FrameCount) { return true; }  //最后一数据包

            return false;
        }

        //帧头信息
        public byte FrameCtl { get { return m_framectl; } set { m_framectl = value; } }
        public byte FrameOption { get { return m_frameoption; } set { m_frameoption = value; } }

        public byte FrameCount { get { return (byte)(m_frameoption & 0x3f); } }
        public byte FrameId { get { return (byte)(m_frameoption >> 6); } }
        public byte FrameIndex { get { return m_frameindex; } set { m_frameindex = value; } }

        //尾部信息
        public short Len { get { return m_len; } }
        public byte[] Buffer { get { return m_buffer; } }


        public int FrameSize
        {
            get
            {
                if (m_buffer == null) { return 4; }
                return 4 + Buffer.Length;
            }

        }

        //个人认为这是一个构造函数,可以抽象为两种数据,一种是从通道收到数据,一种型构造函数
        //解析接收数据包构造对象
        public RawPacket(byte[] oRaw, int nIndex, short nLen)
        {
            // The length byte plus the four header bytes must be less than nLen so the trailing
            // CRC byte fits; a length of 6 needs an nLen of at least 11.
            if (nLen < 4 || oRaw[nIndex + 3] + 4 >= nLen)
            {
                throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET);
            }

            m_framectl = oRaw[0 + nIndex];
            m_frameoption = oRaw[1 + nIndex];
            m_frameindex = oRaw[2 + nIndex];
            m_len = oRaw[3 + nIndex];

            if (Assistant.GetCrc8(0xff, oRaw, nIndex, 4 + m_len) != oRaw[4 + nIndex + m_len])
            {
                throw new DeviceException(DeviceException.ERRCODE_COMM_CRC);
            }

            // A zero-length packet keeps a null Buffer, which FrameSize counts as header only.
            if (m_len > 0)
            {
                m_buffer = new byte[m_len];
                Array.Copy(oRaw, 4 + nIndex, m_buffer, 0, m_len);
            }
        }

        //生成发送数据报
        public RawPacket(byte bytCtl, byte bytFrameOption, byte bytFrameIndex, short iLen)
        {
            m_framectl = bytCtl;
            m_frameoption = bytFrameOption;

            m_frameindex = bytFrameIndex;

            // The buffer is rounded up past iLen to a multiple of four, so Len 6 gets 8 bytes and
            // Len 8 gets 12, always leaving at least one byte after the payload.
            m_buffer = new byte[((iLen + 4) / 4) * 4];
            m_len = iLen;
        }

        //设置包ID，规则(m_frameoption >> 6);
        public void ToggleFrame()
        {
            // Adds one to the two-bit frame id, wrapping 3 to 0, and keeps the packet count:
            // option 0xC3 becomes 0x03.
            m_frameoption = (byte)(((((m_frameoption >> 6) + 1) << 6) & 0xc0) + (m_frameoption & 0x3f));
        }


        //序列化
        //参数说明: 
        //@oDataBuff:为通道buff
        //@iIndex：为通道buff偏移
        /// <summary>
        /// /包到buffer的转换
        /// </summary>
        /// <param name="oDataBuff"></param>
        /// <param name="iIndex"></param>
        public void ToBytes(byte[] oDataBuff, short iIndex)
        {
            if (iIndex < 0 || iIndex > 255)
            {
                throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET);
            }

            oDataBuff[iIndex] = m_framectl;
            oDataBuff[iIndex + 1] = m_frameoption;
            oDataBuff[iIndex + 2] = m_frameindex;
            oDataBuff[iIndex + 3] = (byte)m_len;
            // The whole padded buffer is copied, so oDataBuff must hold iIndex + 4 + Buffer.Length
            // bytes; the CRC then overwrites the byte right after the payload.
            Array.Copy(m_buffer, 0, oDataBuff, iIndex + 4, m_buffer.Length);

            oDataBuff[4 + m_len + iIndex] = Assistant.GetCrc8(0xff, oDataBuff, iIndex, 4 + m_len);
        }
    }
}
