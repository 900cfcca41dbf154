/*
 * Carries packets over a serial byte stream. SendRawPacket prefixes the 4-byte address and wraps
 * the bytes between 0x1a and 0x17, escaping any reserved byte with 0x1b. ResvRawPacket parses that
 * framing back into a RawPacket. Multi-frame transfers use a handshake: after each non-last frame,
 * the sender waits for an acknowledgement. The receiver sends a request for the next frame, and
 * re-requests a frame that arrives empty.
 */
using System;

namespace DeviceSDK
{
    public partial class SerialPort : IPacketPort
    {
        public void SendDataPacket(RawPacket oPacket)
        {
            SendRawPacket(oPacket);

            // The last frame is sent without waiting for a reply.
            if (!oPacket.IsLastPacket())
            {
                RawPacket oAck = ResvRawPacket();
                if (oAck.IsDataPacket())
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);
                // The acknowledgement must be a non-data packet with zero in the low four bits of
                // FrameCtl, and its index must be one past the sent frame; after frame 2 it must
                // carry 3.
                if ((oAck.FrameCtl & 0x0F) != 0)
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);
                if (oAck.FrameIndex != oPacket.FrameIndex + 1)
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);
            }
        }

        /// <summary>
        /// 发送长包请求
        /// </summary>
        /// <param name="nFrameOption">要请求的帧选项</param>
        /// <param name="nFrameIndex">要请求的帧索引</param>
        protected void RequestDataPacket(byte nFrameOption, byte nFrameIndex)
        {
            // The request is itself a raw packet built from the given option and index, sent with
            // the same framing as any other packet.
            SendRawPacket(new RawPacket(0xa0, nFrameOption, nFrameIndex, 0));
        }

        /// <summary>
        /// 接收长包
        /// </summary>
        /// <param name="nFrameOption">期望接收的帧选项</param>
        /// <param name="nFrameIndex">期望接收的帧索引</param>
        /// <returns>接收的包</returns>
        /// <remarks>
        /// 如果在 Timeout时间之内没有收到长包，但收到了其它数据包
        /// 或者抛出异常。
        ///
        /// 1.只要接收到一个包的数据包长度不为0,返回该包。
        /// 2.如果第二条命令的数据包长度为0，那么会发送一个请求包。
        /// </remarks>
        public RawPacket ResvDataPacket(byte nFrameOption, byte nFrameIndex)
        {
            RawPacket oPacket;
            while (true)
            {
                oPacket = ResvRawPacket();
                if (!oPacket.IsDataPacket())
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);//不是数据包就抛出错误

                // For frame index 0 only the frame id is compared, against the top two bits of
                // nFrameOption; later frames must match option and index exactly.
                if (nFrameIndex == 0)
                {
                    if (oPacket.FrameId != (nFrameOption >> 6))
                    {
                        throw new DeviceException(DeviceErrors.INVALID_PACKET);
                    }
                }
                else if (oPacket.FrameOption != nFrameOption || oPacket.FrameIndex != nFrameIndex)
                {
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);
                }
                    

                // An empty packet triggers a request for the same frame and another read. Only
                // ResvRawPacket's read timeout ends this loop.
                if (oPacket.FrameCount > 0)
                    break;//有实际包
                RequestDataPacket(nFrameOption, nFrameIndex);//没有实际包，去主机获得该包。
            }

            // Asking for the next index before returning lets the caller's next ResvDataPacket
            // call with index+1 find that frame. The byte cast wraps index 255 to 0.
            if (!oPacket.IsLastPacket())
                RequestDataPacket(oPacket.FrameOption, (byte)(oPacket.FrameIndex + 1));

            return oPacket;
        }

        /// <summary>
        /// 发送原始包
        /// </summary>
        /// <param name="oPacket">原始包</param>
        /// <remarks>
        /// 外加地址
        /// 加起始结束标识
        /// 替换 特殊字符。
        /// </remarks>
        public void SendRawPacket(RawPacket oPacket)
        {
            // Layout is the four address bytes followed by the packet's own bytes.
            byte[] buff = new byte[4 + oPacket.FrameSize];
            Array.Copy(m_address, buff, 4);
            oPacket.ToBytes(buff, 4);

            WriteByte(0x1a);
            for (int i = 0; i < buff.Length; i++)
            {
                // A reserved byte is sent as 0x1b followed by the byte with bit 7 set: 0x1a
                // becomes 0x1b 0x9a, 0x17 becomes 0x1b 0x97, and 0x1b becomes 0x1b 0x9b.
                if (buff[i] == 0x1a || /*起始标志*/
                    buff[i] == 0x17 || /*停止标志*/
                    buff[i] == 0x1b)   /*转义字符*/
                {
                    WriteByte(0x1b);
                    WriteByte((byte)(buff[i] | 0x80));
                }
                else
                {
                    WriteByte(buff[i]);
                }
            }

            WriteByte(0x17);
        }

        /// <summary>
        /// 接收原始包
        /// </summary>
        /// <returns>接收到的原始包</returns>
        public RawPacket ResvRawPacket()
        {
            //0x1a FrameSize 0x17 >0
            //0x1a 0xAA 0xBB FrameSize 0xDD 0x17 =0
            //0x1a FrameSize 0x1b 0x87 0x17 >0 0x87=0x80|0xaa  
            //0x1a FrameSize 0x1b 0x9B 0x17 >0 0x9B=0x80|0xBB
            //0x1a 0x1b 0xfa FrameSize 0x1b 0xfD 0x17 =0  0xfa=0x80|0xaa 0xfD=0x80|0xdD
            //0x1A-0x17 没有数据  读取失败
            int nStatus = 0;
            short nIndex = 0;
            int nByte;
            byte[] arrBytes = new byte[256];

            while (true)
            {
                nByte = ReadByte();

                // ReadByte returns -1 when the port timeout passes without a byte.
                if (nByte < 0)
                    throw new DeviceException(DeviceErrors.READ_TIMEOUT);//没有接到数据，抛出超时。

                // A start byte anywhere resets the index, discarding any partly read frame.
                if (nByte == 0x1a)//是否有起始标志
                {
                    nStatus = 0x41/*A*/;
                    nIndex = 0;
                }
                else if (nByte == 0x17)
                {
                    if (nIndex == 0)//没有数据的结束标志
                        throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET);
                    // The packet starts at offset 4, after the address bytes. The length passed is
                    // the total count of unescaped bytes collected, including the address.
                    return new RawPacket(arrBytes, 4, nIndex);
                }
                else if (nByte == 0x1b)//如果读到转义符  进入下面的转义分支 
                {
                    // The escape byte only changes state; the next ordinary byte is stored with
                    // bit 7 cleared, so 0x9a & 0x7f gives 0x1a.
                    nStatus = 0x42/*B*/;
                }
                else
                {
                    // Frames longer than the 256-byte buffer are rejected.
                    if (nIndex >= 256)
                        throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET);

                    if (nStatus == 0x42/*B*/)
                    {
                        arrBytes[nIndex] = (byte)(nByte & 0x7f);
                    }
                    else if (nStatus == 0x41/*A*/)
                    {
                        arrBytes[nIndex] = (byte)nByte;
                    }
                    else
                    {
                        // nStatus is still 0 when data arrives before any start byte, so such a
                        // byte is rejected.
                        throw new DeviceException(DeviceException.ERRCODE_COMM_PACKET);
                    }
                    
                    nIndex++;
                    nStatus = 0x41/*A*/;
                }
            }
        }
    }
}
