/*
 * Carries a numeric device error code in an ApplicationException, with optional message text; the
 * constants group codes by range: 0x20x for communication, 0x21x for protocol, 0x220 for bad
 * arguments and 0x300 for the low-frequency reader.
 */
using System;

namespace DeviceSDK
{
    /// <summary>
    /// 读写器异常类
    /// </summary>
    public class DeviceException : ApplicationException
    {
        public const int S_OK = 0x000;

        //LF 低频读写器异常
        public const int ERRCODE_LF_UNKNOWN = 0x300;

        //通信错误
        public const int ERRCODE_COMM_PORT = 0x200;
        public const int ERRCODE_COMM_OPEN = 0x201;
        public const int ERRCODE_COMM_READ = 0x202;
        public const int ERRCODE_COMM_WRITE = 0x203;
        public const int ERRCODE_COMM_SEND = 0x208;
        public const int ERRCODE_COMM_RESV = 0x209;
        public const int ERRCODE_COMM_PACKET = 0x20a;
        public const int ERRCODE_COMM_CRC = 0x20b;
        public const int ERRCODE_COMM_THREAD = 0x20c;

        //DEVICE 协议错误
        public const int ERRCODE_PROTOCOL_PACKET = 0x210;
        public const int ERRCODE_PROTOCOL_RSP = 0x211;

        //函数输入参数错误
        public const int ERRCODE_FUNCTION_PARAM = 0x220;


		private int m_iError;

        public int ErrorCode
        {
            get { return m_iError; }
        }

        public DeviceException(int iErroCode)
        {
            m_iError = iErroCode;
        }

        public DeviceException(int iErroCode, string strInfo)
            : base(strInfo)
        {
            m_iError = iErroCode;
        }

        public override string ToString()
        {
            // Reports only the code as four uppercase hex digits, so ERRCODE_COMM_PACKET prints as
            // 020A; any message text given to the constructor is left out.
            return "Error Code is " + m_iError.ToString("X4");
        }
    }
}
