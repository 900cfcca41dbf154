/*
 * Holds one outgoing command (a class byte, an instruction byte and a parameter array sized at
 * construction) and splits it into RawPacket objects for sending. The frame is four header bytes
 * (class, instruction and a little-endian parameter length) followed by the parameters, so
 * FrameSize is always ParamsLen plus four.
 */
using System;

namespace DeviceSDK
{
    public class Command
    {
        /// <summary>
        /// 响应错误码：成功
        /// </summary>
        public const int CMDERR_OK = 0;

        //包参数部分
        private byte m_cla;
        private byte m_ins;
        private byte[] m_params;

        public byte Cla { get { return m_cla; } set { m_cla = value; } }

        public byte Ins { get { return m_ins; } set { m_ins = value; } }

        public byte[] Params { get { return m_params; } }

        public short ParamsLen {
            get 
            {
                if (m_params == null) { return 0; }

                return (short)m_params.Length;
            }
        }

        //itself
        public short FrameSize { get { return (short)(ParamsLen + 4); } }

        /// <summary>
        /// A zero length leaves Params null rather than empty; callers fill Params by index, since
        /// only its size is fixed here.
        /// </summary>
        public Command(byte bytCla, byte bytIns, short iLen)
        {
            m_cla = bytCla;
            m_ins = bytIns;

            if (iLen == 0)
            {
                m_params = null;
                return;
            }

            m_params = new byte[iLen];
        }



        

        //序列化
        public RawPacket[] ToDataPackets(short iPacketSize, int iFrameId)
        {
            if (iPacketSize == 0) { throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET); }

            // Packet count is FrameSize divided by iPacketSize, rounded up: with 10 parameters
            // (FrameSize 14) and iPacketSize 8 this gives 2 packets.
            RawPacket[] oPackets = new RawPacket[(FrameSize + iPacketSize - 1) / iPacketSize];

            for (int i = 0; i < oPackets.Length; i++)
            {
                if (i == oPackets.Length - 1)
                {
                    // The last packet takes the remainder, 14 - 8 = 6 in the example, and the
                    // others take iPacketSize; the option byte holds the low two bits of iFrameId
                    // in its top two bits and the packet count in its low six.
                    oPackets[i] = new RawPacket(0x20, (byte)(((iFrameId & 0x03) << 6) + oPackets.Length), (byte)i, (short)(FrameSize - iPacketSize * i));
                }
                else
                {
                    oPackets[i] = new RawPacket(0x20, (byte)(((iFrameId & 0x03) << 6) + oPackets.Length), (byte)i, iPacketSize);
                }

                if(i==0)
                {
                    oPackets[i].Buffer[0] = m_cla;
                    oPackets[i].Buffer[1] = m_ins;
                    oPackets[i].Buffer[2] = (byte)(ParamsLen);
                    oPackets[i].Buffer[3] = (byte)(ParamsLen >> 8);

                    if ((oPackets[i].Len - 4) > 0)
                    {
                        Array.Copy(m_params, iPacketSize * i, oPackets[i].Buffer, 4, oPackets[i].Len - 4);
                    }
                }
                else if ((oPackets[i].Len) > 0)
                {
                    // Later packets carry only parameters, and the four header bytes in packet 0
                    // shift the source back by four, so packet 1 of the example copies parameters
                    // 4 to 9.
                    Array.Copy(m_params, iPacketSize * i - 4, oPackets[i].Buffer, 0, oPackets[i].Len);
                }
            }

            return oPackets;
        }
    }
}
