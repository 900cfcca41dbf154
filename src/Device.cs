using System;
using System.Collections.Generic;

namespace DeviceSDK
{
    /// <summary>
    /// 设备基类：通过一个包端口发送命令并接收响应
    /// </summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// 设备使用的通讯端口
        /// </summary>
        protected IPacketPort m_oPort;

        /// <summary>
        /// 是否被释放
        /// </summary>
        protected bool m_bDisposed;

        /// <summary>
        /// The frame id rolls 0..3 from one command to the next.
        /// </summary>
        private int m_nFrameId;

        /// <summary>
        /// 构造函数，没有加载任何通讯端口
        /// </summary>
        public Device()
        {
        }

        /// <summary>
        /// 构造函数，使用指定的通讯端口
        /// </summary>
        /// <param name="oPort">通讯端口</param>
        public Device(IPacketPort oPort)
        {
            Attach(oPort);
        }

        /// <summary>
        /// 构造函数，USB或HID名称使用HIDPort，其他名称使用SerialPort
        /// </summary>
        /// <param name="strPortName">端口名称</param>
        /// <param name="strParams">端口其他参数</param>
        public Device(string strPortName, string strParams)
        {
            string strName = strPortName.ToUpper();
            if (strName.StartsWith("USB") || strName.StartsWith("HID"))
                Attach(new HIDPort(strPortName, strParams));
            else
                Attach(new SerialPort(strPortName, strParams));
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~Device()
        {
            Dispose(false);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="bDispose">是否由Dispose调用，否则由析构函数调用。</param>
        protected virtual void Dispose(bool bDispose)
        {
            if (!m_bDisposed)
            {
                m_bDisposed = true;
                Close();
            }
        }

        /// <summary>
        /// 通讯端口
        /// </summary>
        public IPacketPort Port
        {
            get { return m_oPort; }
        }

        /// <summary>
        /// 加载通讯端口
        /// </summary>
        /// <param name="oPort">通讯端口</param>
        public void Attach(IPacketPort oPort)
        {
            m_oPort = oPort;
        }

        /// <summary>
        /// 关闭通讯端口
        /// </summary>
        public virtual void Close()
        {
            if (m_oPort != null)
                m_oPort.Close();
        }

        /// <summary>
        /// 发送命令，并接收其响应
        /// </summary>
        /// <param name="oCmd">命令</param>
        /// <returns>响应</returns>
        public virtual Response ExecuteCmd(Command oCmd)
        {
            // MaxPacketSize is only known once the port is open.
            if (!m_oPort.IsOpen)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);
            // The payload leaves room for the 4-byte header and the CRC, so one HID packet fills
            // one feature report exactly.
            RawPacket[] oPackets = oCmd.ToDataPackets((short)(m_oPort.MaxPacketSize - 5), m_nFrameId);
            m_nFrameId = (m_nFrameId + 1) & 0x03;

            foreach (RawPacket oPacket in oPackets)
                m_oPort.SendDataPacket(oPacket);

            List<RawPacket> oReplies = new List<RawPacket>();
            RawPacket oReply = m_oPort.ResvDataPacket(oPackets[0].FrameOption, 0);
            oReplies.Add(oReply);
            while (!oReply.IsLastPacket())
            {
                oReply = m_oPort.ResvDataPacket(oReply.FrameOption, (byte)(oReply.FrameIndex + 1));
                oReplies.Add(oReply);
            }

            return Response.CreateFromPackets(oReplies);
        }
    }
}
