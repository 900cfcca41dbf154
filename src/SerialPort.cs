/*
 * Wraps a Win32 COM port handle. Constructors record the port name, baud rate and timeout, and
 * Open opens the port for exclusive use. Open then configures 8 data bits, no parity and one stop
 * bit at the stored baud, applies timeouts and resets the address to all 0xff. Timeout is stored
 * on every set but only pushed to the driver while a handle is open, which is why Open applies it
 * again. Byte I/O goes through ReadFile and WriteFile one call at a time, and m_hPort holding
 * INVALID_HANDLE_VALUE means closed.
 */
using System;

using DeviceSDK.Miscellaneous;

namespace DeviceSDK
{
    /// <summary>
    /// USB串口实现
    /// </summary>
    public partial class SerialPort : IPacketPort, IBytePort
    {
        protected IntPtr m_hPort = new IntPtr(Win32SDK.INVALID_HANDLE_VALUE);
        protected string m_strPort;
        protected int m_baudrate;
        protected bool m_bDisposed;

        /// <summary>
        /// Milliseconds, used as the constant part of the read timeout in ApplyTimeout.
        /// </summary>
        private UInt32 m_nTimeout;

        /// <summary>
        /// Reported as MaxPacketSize.
        /// </summary>
        protected Int16 m_packetSize = 60;
        /// <summary>
        /// Prepended to every outgoing raw packet by SendRawPacket; Open resets it to all 0xff.
        /// </summary>
        protected byte[] m_address = new byte[4] { 0xff, 0xff, 0xff, 0xff };

        /// <summary>
        /// 构造函数，
        /// </summary>
        public SerialPort()
        {
            m_strPort = "COM1";
            m_baudrate = 57600;
            Timeout = 2000;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strPortName">端口名称</param>
        public SerialPort(string strPortName)
        {
            m_strPort = strPortName;
            m_baudrate = 57600;
            Timeout = 2000;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strPortName">端口名称</param>
        /// <param name="strParams">端口其他参数</param>
        public SerialPort(string strPortName, string strParams)
        {
            // Accepts "COM3" or "\\.\COM12" in any case.
            if (!strPortName.ToUpper().StartsWith("COM") &&
                !strPortName.ToUpper().StartsWith(@"\\.\COM"))
                throw new DeviceException(DeviceErrors.INVALID_PORT_PARAMS);

            // A bare "COM" is rejected, but any longer name with the prefix passes.
            if (strPortName.Length <= 3)
                throw new DeviceException(DeviceErrors.INVALID_PORT_PARAMS);

            m_strPort = strPortName;

            if (strParams != null)
            {
                String[] strArr = strParams.Split(new char[] { ';', ',' });
                foreach (String sParams in strArr)
                {
                    String[] Params = sParams.Split(new char[] { '=' });
                    // This constructor leaves the baud at 0 unless a BAUD entry supplies it, so
                    // the check below rejects a missing BAUD.
                    if (Params[0].ToUpper() == "BAUD")
                    {
                        Baud = Int32.Parse(Params[1]);
                    }
                    else if (Params[0].ToUpper() == "TIMEOUT")
                    {
                        Timeout = Int32.Parse(Params[1]);
                    }
                }
            }

            if (Baud == 0)
                throw new DeviceException(DeviceErrors.INVALID_PORT_PARAMS);

        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~SerialPort()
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

        public byte[] Address
        {
            get
            {
                // The live array is returned, so writing into it changes the address used by later
                // sends.
                return m_address;
            }
        }

        public void SetAddress(string strAddr)
        {
            // Only the first four bytes are used; fewer than four makes Array.Copy throw.
            byte[] addr = Assistant.HexToBytes(strAddr);
            Array.Copy(addr, m_address,4);
        }

        public string GetAddress()
        {
            // Formats the four address bytes with Assistant.ToHexString.
            return Assistant.ToHexString(m_address, 0,4);
        }

        /// <summary>
        /// 串口端口名称
        /// </summary>
        public string PortName
        {
            get { return m_strPort; }
            set { m_strPort = value; }
        }

        /// <summary>
        /// 最大包大小
        /// </summary>
        public Int16 MaxPacketSize
        {
            get
            {
                return m_packetSize;
            }
        }

        /// <summary>
        /// 串口波特率
        /// </summary>
        public int Baud
        {
            get { return m_baudrate; }
            set { m_baudrate = value; }
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        public bool Open()
        {
            // Closing first means reopening releases the old handle.
            Close();
            // Share mode 0 opens the port for exclusive use, so opening a port that another
            // instance holds fails and returns false.
            m_hPort = Win32SDK.CreateFile(m_strPort,
                Win32SDK.GENERIC_READ | Win32SDK.GENERIC_WRITE,
                0,
                IntPtr.Zero,
                Win32SDK.OPEN_EXISTING,
                0,
                IntPtr.Zero);

            if (m_hPort.ToInt32() == Win32SDK.INVALID_HANDLE_VALUE)
                return false;

            // Requests 1024-byte input and output driver buffers.
            Win32SDK.SetupComm(m_hPort, 1024, 1024);

            Win32SDK.DCB oDcb = new Win32SDK.DCB();
            Win32SDK.GetCommState(m_hPort, ref oDcb);
            oDcb.init(false, false, false, 0, false, false, false, false, 0);
            // Fixed framing: 8 data bits, no parity, one stop bit, with the XON/XOFF characters
            // set to zero.
            oDcb.BaudRate = m_baudrate;
            oDcb.ByteSize = 8;
            oDcb.Parity = Win32SDK.NONE_PARITY;
            oDcb.StopBits = Win32SDK.ONESTOPBIT;
            oDcb.XoffChar = 0;
            oDcb.XonChar = 0;
            // If the port rejects these settings it is closed, and Open reports failure.
            if (!Win32SDK.SetCommState(m_hPort, ref oDcb))
            {
                Close();
                return false;
            }

            // This replaces any timeout given before opening, such as a TIMEOUT parameter or the
            // 3000 set by ZigBeeDevice.
            Timeout = 2000;

            m_address[0] = m_address[1] = m_address[2] = m_address[3] = 0xff;

            return true;
        }

        /// <summary>
        /// Pushes the stored timeout to the driver as COMMTIMEOUTS, called from the Timeout setter
        /// while a handle is open.
        /// </summary>
        private void ApplyTimeout()
        {
            Win32SDK.COMMTIMEOUTS oTimeout;

            // The read total is this constant plus 100 ms per requested byte, so a one-byte
            // ReadByte waits at most 2000 + 100 = 2100 ms at the default.
            oTimeout.ReadTotalTimeoutConstant = m_nTimeout;
            oTimeout.ReadTotalTimeoutMultiplier = 100;
            oTimeout.ReadIntervalTimeout = 100;
            // Each write may take 100 ms plus 100 ms per byte.
            oTimeout.WriteTotalTimeoutMultiplier = 100;
            oTimeout.WriteTotalTimeoutConstant = 100;

            Win32SDK.SetCommTimeouts(m_hPort, ref oTimeout);
        }

        public int Timeout
        {
            get
            {
                return (int)m_nTimeout;
            }
            set
            {
                // A negative value becomes a very large unsigned timeout through this cast.
                m_nTimeout = (uint)value;
                if (m_hPort.ToInt32() != Win32SDK.INVALID_HANDLE_VALUE)
                    ApplyTimeout();
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Close()
        {
            if (m_hPort.ToInt32() != Win32SDK.INVALID_HANDLE_VALUE)
            {
                Win32SDK.CloseHandle(m_hPort);
                m_hPort = new IntPtr(Win32SDK.INVALID_HANDLE_VALUE);
            }
        }

        public bool IsOpen
        {
            get
            {
                if (m_hPort.ToInt32() == Win32SDK.INVALID_HANDLE_VALUE)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// 清理串口中的缓冲
        /// </summary>
        public void Clear()
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            // Aborts pending reads and writes and empties both driver buffers.
            Win32SDK.PurgeComm(m_hPort, Win32SDK.PURGE_TXABORT |
                Win32SDK.PURGE_RXABORT |
                Win32SDK.PURGE_TXCLEAR |
                Win32SDK.PURGE_RXCLEAR);
        }


        /// <summary>
        /// 从端口上读取一个字节
        /// </summary>
        /// <returns>从端口上读取的一个字节,如果没有数据，返回-1</returns>
        public int ReadByte()
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            byte[] arrByte = new byte[1];
            uint nRetVal = 0;

            // A timeout completes ReadFile with zero bytes, so timeouts and read errors both come
            // back as -1.
            if (Win32SDK.ReadFile(m_hPort, arrByte, 1, out nRetVal, IntPtr.Zero)
                && nRetVal == 1)
            {
                return arrByte[0];
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// 从端口上读指定个字节
        /// </summary>
        /// <param name="buffer">缓冲区</param>
        /// <param name="nOffset">偏移量</param>
        /// <param name="nCount">期望读入的字节数</param>
        /// <returns>实际读入的字节数</returns>
        public int ReadBytes(byte[] buffer, int nOffset, int nCount)
        {
            for (int i = 0; i < nCount; i++)
            {
                int n = ReadByte();
                // Stops at the first timeout and returns the count read so far. The buffer must
                // hold nOffset+nCount bytes.
                if (n < 0) return i;
                buffer[nOffset + i] = (byte)n;
            }
            return nCount;
        }

        /// <summary>
        /// 往端口上写一个字节
        /// </summary>
        /// <param name="bytVal"></param>
        public void WriteByte(byte bytVal)
        {
            byte[] oBytes = new byte[1];
            oBytes[0] = bytVal;
            // Every byte becomes its own WriteFile call, so SendRawPacket issues one call per
            // framed byte.
            WriteBytes(oBytes);
        }

        /// <summary>
        /// 往端口上写字节数组
        /// </summary>
        /// <param name="arrBytes"></param>
        public void WriteBytes(byte[] arrBytes)
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            UInt32 nBytesWritten = 0;

            // A short write counts as failure as well.
            if ((Win32SDK.WriteFile(m_hPort, arrBytes, (uint)arrBytes.Length, out nBytesWritten, IntPtr.Zero) == false) ||
                (nBytesWritten != arrBytes.Length))
                throw new DeviceException(DeviceErrors.PORT_WRITE_ERROR);
        }

        public void WriteBytes(byte[] buffer, int nOffset, int nCount)
        {
            byte[] arrBytes = new byte[nCount];
            Array.Copy(buffer, nOffset, arrBytes, 0, nCount);
            WriteBytes(arrBytes);
            // Only this overload flushes, and the flush result is not checked.
            Win32SDK.FlushFileBuffers(m_hPort);
        }
    }
}
