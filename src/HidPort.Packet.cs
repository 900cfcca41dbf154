/*
 * Sends and receives packets over a HID feature-report channel. Each outgoing packet is prefixed
 * with ReportId as byte 0, and each incoming report has that byte stripped before it becomes a
 * RawPacket. ResvDataPacket keeps reading until a data packet with a nonzero FrameCount arrives,
 * and checks each packet against the expected frame.
 */
using System;

namespace DeviceSDK
{
    public partial class HIDPort : IPacketPort
    {
        public void SendDataPacket(RawPacket oPacket)
        {
            SendRawPacket(oPacket);
        }

        /// <summary>
        /// 接收长包
        /// </summary>
        /// <param name="nFrameOption">期望接收的帧选项</param>
        /// <param name="nFrameIndex">期望接收的帧索引</param>
        /// <returns>接收的包</returns>
        /// <remarks>
        /// 只要接收到一个包的数据包长度不为0,返回该包。
        /// </remarks>
        public RawPacket ResvDataPacket(byte nFrameOption, byte nFrameIndex)
        {
            RawPacket oPacket;
            do 
            {
                // Any non-data packet or mismatched frame ends the wait with an exception. Empty
                // data packets (FrameCount 0) are skipped by reading again, with no separate retry
                // limit.
                oPacket = ResvRawPacket();
                if (!oPacket.IsDataPacket())
                    throw new DeviceException(DeviceErrors.INVALID_PACKET);//不是数据包就抛出错误

                // For frame index 0 only the frame id is compared, against the top two bits of
                // nFrameOption; for example, option 0xC5 gives 0xC5 >> 6 = 3. Later frames must
                // match both option and index exactly.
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
            } while (oPacket.FrameCount <= 0);

            return oPacket;
        }

        /// <summary>
        /// 发送原始包
        /// </summary>
        /// <param name="oPacket"></param>
        public void SendRawPacket(RawPacket oPacket)
        {
            SendRaw(HIDPort.CreateRaw(this.ReportId,oPacket));
        }

        /// <summary>
        /// 接收一个原始数据包
        /// </summary>
        /// <returns>接收到一个数据包</returns>
        public RawPacket ResvRawPacket()
        {
            byte[] buff = RecvRaw(this.ReportId);
            // Offset 1 and length buff.Length-1 skip the report-ID byte that RecvRaw placed at
            // index 0.
            return new RawPacket(buff, 1, (Int16)(buff.Length-1));
        }
    }
}
