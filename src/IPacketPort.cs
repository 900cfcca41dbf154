using System;

namespace DeviceSDK
{
    /// <summary>
    /// 以数据包通讯的端口
    /// </summary>
    public interface IPacketPort
    {
        /// <summary>
        /// 打开端口
        /// </summary>
        bool Open();

        /// <summary>
        /// 关闭端口
        /// </summary>
        void Close();

        /// <summary>
        /// 是否打开
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// 最大包大小
        /// </summary>
        Int16 MaxPacketSize { get; }

        /// <summary>
        /// 发送数据包
        /// </summary>
        void SendDataPacket(RawPacket oPacket);

        /// <summary>
        /// 接收数据包
        /// </summary>
        RawPacket ResvDataPacket(byte nFrameOption, byte nFrameIndex);
    }

    /// <summary>
    /// 以字节通讯的端口
    /// </summary>
    public interface IBytePort
    {
        /// <summary>
        /// 是否打开
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// 读取一个字节，没有数据时返回-1
        /// </summary>
        int ReadByte();
    }
}
