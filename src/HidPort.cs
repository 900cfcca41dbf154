/*
 * Manages a Windows HID device handle for the packet port. The constructors accept a "USB" or
 * "HID" name with an optional numeric suffix and parse key=value parameters. Open finds a device
 * path through FindTheHID, opens it, and reads its capabilities and attributes. SendRaw and
 * RecvRaw exchange whole feature reports sized from those capabilities, so they rely on Open
 * having succeeded. m_hPort doubles as the open flag: INVALID_HANDLE_VALUE means closed, and
 * Close, Dispose and the finalizer all restore that value.
 */
using System;

using DeviceSDK;
using DeviceSDK.Miscellaneous;


namespace DeviceSDK
{
    public partial class HIDPort : IPacketPort
    {
        /// <summary>
        /// This value is written as byte 0 of every outgoing and incoming feature report, and Open
        /// may change it to 1.
        /// </summary>
        public byte ReportId { get { return m_reportId; } set { m_reportId = value; } }

        /// <summary>
        /// 设备句柄
        /// </summary>
        private IntPtr m_hPort = new IntPtr(Win32SDK.INVALID_HANDLE_VALUE);

        /// <summary>
        /// 设备能力
        /// </summary>
        private Win32SDK.HidCaps m_Capabilities;

        private string m_strPortName;
        private byte m_reportId;

        /// <summary>
        /// 是否被释放
        /// </summary>
        protected bool m_bDisposed;

        //==============================================================
        //
        /// <summary>
        /// 构造函数
        /// </summary>
        public HIDPort()
        {
            m_strPortName = "HID";
            m_reportId = 0;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strPortName">端口名称</param>
        /// <param name="strParams">其他参数</param>
        public HIDPort(string strPortName, string strParams)
        {
            // Names shorter than three characters make Substring throw before the prefix test
            // runs. The comparison ignores case, so "hid2" is accepted.
            if (strPortName.ToUpper().Substring(0,3) != "USB" &&
                strPortName.ToUpper().Substring(0,3) != "HID")
                throw new DeviceException(DeviceErrors.INVALID_PORT_PARAMS);

            int nPortNumber;
            // A bare "USB" or "HID" skips this check. Any suffix must parse as an int: "HID1"
            // passes and "HIDx" is rejected. The parsed number is discarded here and parsed again
            // in Open.
            if (strPortName.Length != 3 && !int.TryParse(strPortName.Substring(3,strPortName.Length-3),out nPortNumber))
                throw new DeviceException(DeviceErrors.INVALID_PORT_PARAMS);

            m_strPortName = strPortName;
            m_reportId = 0;

            if (strParams != null)
            {
                // Parameters look like "TIMEOUT=3000;REPORTID=1". Entries split on ';' or ',' and
                // then on '='. Unknown keys are ignored, while a known key with no '=' makes
                // Params[1] throw.
                String[] strArr = strParams.Split(new char[] { ';', ',' });
                foreach (String sParams in strArr)
                {
                    String[] Params = sParams.Split(new char[] { '=' });
                    if (Params[0].ToUpper() == "TIMEOUT")
                    {
                        // On this class Timeout always reads 0 and its setter stores nothing, so
                        // this assignment has no lasting effect.
                        Timeout = Int32.Parse(Params[1]);
                    }
                    else if (Params[0].ToUpper() == "REPORTID")
                    {
                        // Open overrides this value with 1 when the device reports version 0x200.
                        ReportId = Byte.Parse(Params[1]);
                    }
                }
            }

        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~HIDPort()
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
            // The flag makes Close run once, whether Dispose is called twice or the finalizer runs
            // after Dispose. bDispose is not consulted.
            if (!m_bDisposed)
            {
                m_bDisposed = true;
                Close();
            }
        }
        
        /// <summary>
        /// 端口名称
        /// </summary>
        public string PortName
        {
            get{return m_strPortName;}
        }

        /// <summary>
        /// 最大的包长度
        /// </summary>
        public Int16 MaxPacketSize
        {
            get
            {
                // One less than the feature report length, because byte 0 of each report carries
                // the report ID. For example, a 65-byte report allows 64-byte packets.
                return (Int16)(this.m_Capabilities.FeatureReportByteLength - 1);
            }
        }

        /// <summary>
        /// 打开端口
        /// </summary>
        public bool Open()
        {
            // Closing first means reopening an open port releases its previous handle.
            Close();
            string strDevicePath;

            // A suffix selects a specific match: "HID2" asks FindTheHID for the third device with
            // the built-in VID/PID.
            if(PortName.Length > 3)
            {
                int nPortNumber = int.Parse(PortName.Substring(3,PortName.Length-3));
                strDevicePath = FindTheHID(nPortNumber);
                if (strDevicePath == null)
                    return false;

                m_hPort = Win32SDK.CreateFile(
                    strDevicePath,
                    0,
                    0,
                    IntPtr.Zero,
                    Win32SDK.OPEN_EXISTING,
                    0,
                    IntPtr.Zero);
                // On failure m_hPort stays invalid, so IsOpen remains false.
                if (m_hPort.ToInt32() == Win32SDK.INVALID_HANDLE_VALUE)
                    return false;
            }
            else
            {
                // A bare name tries matching devices from index 0 upward until one opens, and
                // returns false once no further device path is found.
                int nPortNumber = 0;
                do 
                {
                    strDevicePath = FindTheHID(nPortNumber++);
                    if (strDevicePath == null)
                        return false;

                    m_hPort = Win32SDK.CreateFile(
                        strDevicePath,
                        0,
                        0,
                        IntPtr.Zero,
                        Win32SDK.OPEN_EXISTING,
                        0,
                        IntPtr.Zero);
                }while(m_hPort.ToInt32() == Win32SDK.INVALID_HANDLE_VALUE);
            }

            IntPtr hPreparsedData;
            // Capabilities supply the report length for every later send and receive. If preparsed
            // data cannot be read, the handle is closed and Open returns false.
            if (Win32SDK.HidD_GetPreparsedData(m_hPort, out hPreparsedData))
            {
                Win32SDK.HidP_GetCaps(hPreparsedData, out this.m_Capabilities);
                Win32SDK.HidD_FreePreparsedData(ref hPreparsedData);
                
                //如果verison_number=0x200，
                //那么该HID设备是老版本，因此设置reporid = 1;
                Win32SDK.HIDD_ATTRIBUTES oAttr = new Win32SDK.HIDD_ATTRIBUTES();
                Win32SDK.HidD_GetAttributes(m_hPort, ref oAttr);
                // Other version numbers leave ReportId as it was, including any REPORTID
                // parameter.
                if (0x200 == oAttr.VersionNumber)//USB1.X
                    ReportId = 1;

                Timeout = 2000;
                return true;
            }

            Close();
            return false;
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        public void Close()
        {
            // Guarding on the invalid value lets Close be called repeatedly, including from Open
            // and Dispose.
            if (m_hPort.ToInt32() != Win32SDK.INVALID_HANDLE_VALUE)
            {
                Win32SDK.CloseHandle(m_hPort);
                m_hPort = new IntPtr(Win32SDK.INVALID_HANDLE_VALUE);
            }
        }

        /// <summary>
        /// 超时
        /// </summary>
        public int Timeout { get { return 0; } set { } }

        /// <summary>
        /// 清除
        /// </summary>
        public void Clear()
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);
            Win32SDK.HidD_FlushQueue(m_hPort);
        }

        /// <summary>
        /// 是否打开
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return m_hPort.ToInt32() != Win32SDK.INVALID_HANDLE_VALUE;
            }
        }

        /// <summary>
        /// 发送原始包
        /// </summary>
        /// <param name="oPacket">原始数据包</param>
        protected void SendRaw(byte[] oPacket)
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            // The length passed is always the capability report length, so the buffer is expected
            // to hold a full report.
            if (!Win32SDK.HidD_SetFeature(m_hPort, oPacket, (uint)m_Capabilities.FeatureReportByteLength))
                throw new DeviceException(DeviceErrors.PACKET_SEND_ERROR);
        }

        /// <summary>
        /// 接收原始包
        /// </summary>
        protected byte[] RecvRaw(byte nReportId)
        {
            if (IsOpen == false)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            // HidD_GetFeature reads byte 0 as the ID of the report to fetch, so the buffer is
            // sized to the full report and pre-filled with nReportId.
            byte[] oPacket = new byte[m_Capabilities.FeatureReportByteLength];

            oPacket[0] = nReportId;

            if (!Win32SDK.HidD_GetFeature(m_hPort, oPacket, (uint)m_Capabilities.FeatureReportByteLength))
                throw new DeviceException(DeviceException.ERRCODE_COMM_RESV);

            return oPacket;
        }
    }
}
