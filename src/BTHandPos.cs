/*
 * Drives a handheld tag scanner over a packet port. Each device command method builds a Command
 * from the CLA_BTHANDPOS class byte, an instruction byte and little-endian parameters, sends it
 * through ExecuteCmd, and throws DeviceException when the reply has a nonzero error code. Scan
 * records arrive in one of two ways: binary replies go through ScanRecord.BuildRecord, which picks
 * a nested record subclass from a type byte, and text lines read by the background Monitor go
 * through ScanRecord.ParseTTF. The Monitor and the command methods share one port, and ExecuteCmd
 * refuses to run while the monitor thread is alive, so the monitor has to be stopped, for example
 * by Close, before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeviceSDK.Miscellaneous;

namespace DeviceSDK
{
    /// <summary>
    /// RFIDChip-03P Bluetooth手持PDA采集器类
    /// </summary>
    [Obsolete]
    public class BTHandPos : Device
    {
        /// <summary>
        /// 构造函数，使用默认通讯端口(没有加载任何通讯端口)
        /// </summary>
        public BTHandPos()
            : base()
        {
        }

        /// <summary>
        /// 构造函数，使用指定IPacketPort通讯端口初始化设备
        /// </summary>
        /// <param name="oPort">IPkcketPort型变量</param>
        public BTHandPos(IPacketPort oPort)
            : base(oPort)
        {
        }

        /// <summary>
        /// 构造函数，使用指定串行端口名称及波特率来初始化设备
        /// </summary>
        /// <param name="strPort">串行端口名称，如"COM1"</param>
        /// <param name="nBaud">波特率，如9600</param>
        public BTHandPos(string strPort, int nBaud)
        {
            // Any spelling of "usb" or "hid" selects an HIDPort and ignores nBaud. Any other
            // string is used as a serial port name together with the baud rate. A null strPort
            // throws at ToLower.
            IPacketPort oPort;

            if (strPort.ToLower() == "usb" || strPort.ToLower() == "hid")
            {
                oPort = new HIDPort();
            }
            else
            {
                // The variable is typed as the interface, so it has to be cast back to SerialPort
                // before Baud can be set.
                oPort = new SerialPort(strPort);
                ((SerialPort)oPort).Baud = nBaud;
            }
            // Both branches end here, so the device always has a port attached once construction
            // finishes.
            Attach(oPort);
        }

        /// <summary>
        /// 实现父类的Close虚方法，终止以及释放可能存在的监视线程
        /// </summary>
        public override void Close()
        {
            // The monitor is stopped and its reference cleared before the base port is closed. A
            // later TTFMonitor call then builds a fresh monitor instead of handing back the
            // stopped one.
            if (m_oMonitor != null)
            {
                m_oMonitor.Stop();
                m_oMonitor = null;
            }
            base.Close();
        }

        /// <summary>
        /// 实现父类的Dispose虚方法，释放标签监视对象
        /// </summary>
        /// <param name="bDispose">是否强制释放对象，一般传递false</param>
        protected override void Dispose(bool bDispose)
        {
            // The m_bDisposed guard turns a second Dispose into a no-op here. The monitor is
            // disposed only when bDispose is true; with false, only the base cleanup runs.
            if (!m_bDisposed)
            {
                if (bDispose && m_oMonitor != null)
                {
                    m_oMonitor.Dispose();
                    m_oMonitor = null;
                }
                base.Dispose(bDispose);
            }
        }

        /// <summary>
        /// 发送通用设备控制命令，并接收其响应。
        /// 如果当前处于主动监视设备状态，禁止调用此函数发送命令。
        /// </summary>
        /// <param name="oCmd">Command型变量</param>
        /// <returns>Response型变量</returns>
        public override Response ExecuteCmd(Command oCmd)
        {
            // While the monitor thread is alive it holds the port lock and reads every incoming
            // byte, so a command response would be taken by the monitor. Commands are therefore
            // refused with ERRCODE_COMM_THREAD until the monitor stops.
            if (m_oMonitor != null && m_oMonitor.IsAlive)
                throw new DeviceException(DeviceException.ERRCODE_COMM_THREAD);
            return base.ExecuteCmd(oCmd);
        }


        /// <summary>
        /// 获取标签扫描器设备返回的记录
        /// </summary>
        public abstract class ScanRecord
        {
            /// <summary>
            /// 构造函数，使用标签扫描设备返回的数据构造对象
            /// </summary>
            /// <param name="scanTime">标签扫描时间</param>
            /// <param name="scanData">标签扫描结果</param>
            protected ScanRecord(DateTime scanTime, byte[] scanData)
            {
                // The caller's array is stored by reference, so later changes the caller makes to
                // it show up in RawData and in every getter.
                m_datetime = scanTime;
                m_tagData = scanData;
            }

            /// <summary>
            /// 构造函数，使用报文解析出数据的方式构造对象
            /// </summary>
            /// <param name="oRaws">解析筹备的数据</param>
            protected ScanRecord(byte[] oRaws)
            {
                // The raw layout is: bytes 0 to 3 hold a timestamp, byte 4 holds the record type
                // (read by BuildRecord), byte 5 holds the tag data length, and the tag data starts
                // at byte 6.
                uint timestamp = Assistant.ToUInt32(oRaws, 0, true);

                // The timestamp counts seconds from 2000-01-01 00:00:00. For example, 86400 gives
                // 2000-01-02 00:00:00. The multiplication is done as a long, so even the largest
                // uint only reaches a date in the 2130s and cannot overflow.
                m_datetime = new DateTime(2000, 1, 1) + new TimeSpan(timestamp * TimeSpan.TicksPerSecond);
                // A length byte of 0 gives empty tag data. The raw array must hold at least 6 plus
                // that length bytes, otherwise Array.Copy throws.
                m_tagData = new byte[oRaws[5]];
                Array.Copy(oRaws, 6, m_tagData, 0, oRaws[5]);
            }

            /// <summary>
            /// 扫描记录类型
            /// </summary>
            public enum RecordType : byte
            {
                /// <summary>
                /// 未知型(比如是一个任务标识)
                /// </summary>
                RT_UNKNOWN = 0x00,
                /// <summary>
                /// HDX标签
                /// </summary>
                RT_HDX = 0x10,
                /// <summary>
                /// ID64标签
                /// </summary>
                RT_ID64 = 0x20,
                /// <summary>
                /// FDX-B标签
                /// </summary>
                RT_FDXB = 0x40,
                /// <summary>
                /// HITAGS标签
                /// </summary>
                RT_HITAG = 0x80,
                /// <summary>
                /// AUTH标签
                /// </summary>
                RT_AUTH = 0xA0,
                /// <summary>
                /// 任务类型
                /// </summary>
                RT_TASK = 0xFF
            };

            /// <summary>
            /// 解析效果同标签扫描配置的TTF方式相同，用于工具软件解码导入导出的ttf文件
            /// </summary>
            /// <param name="strTTF">标签扫描TTF字符串</param>
            /// <returns>解析出的标签扫描结果，如果格式匹配不成功，返回null</returns>
            public static ScanRecord ParseTTF(string strTTF)
            {
                // Only the text before the first '=' and the text between the first and second '='
                // are used. An input with no '=', such as an empty string, returns null.
                string[] strs = strTTF.Split('=');
                if (strs.Length < 2)
                    return null;
                // Trimming and upper-casing let " id64 " or "hitags" match as well.
                string strType = strs[0].Trim().ToUpper();
                byte[] bData = Assistant.HexToBytes(strs[1]);

                // Every record built from text is stamped with the current local time; no time is
                // read from the text. ScanTime can overwrite it afterwards.
                if (strType == "ID64")
                    return new ID64Record(DateTime.Now, bData);
                if (strType == "FDXB")
                    return new FDXBRecord(DateTime.Now, bData);
                if (strType == "HDX")
                    return new HDXRecord(DateTime.Now, bData);
                if (strType == "HITAGS")
                    return new HitagsRecord(DateTime.Now, bData);
                // Both "AUTH" and "CRYPT" produce an AuthRecord.
                if (strType == "AUTH" || strType == "CRYPT")
                    return new AuthRecord(DateTime.Now, bData);
                // Any type text not listed above still produces a record, so a line with '=' never
                // returns null.
                return new UnknownRecord(DateTime.Now, bData);
            }

            /// <summary>
            /// 依据数据构造具体关联码类别的记录
            /// </summary>
            /// <param name="oRaws">原始数据</param>
            /// <returns>关联码记录</returns>
            public static ScanRecord BuildRecord(byte[] oRaws)
            {
                // Byte 4 of the raw reply chooses the subclass. For example, 0x40 gives an
                // FDXBRecord and 0xFF gives a TaskRecord. A reply shorter than 5 bytes throws
                // here.
                switch (oRaws[4])
                {
                    case (byte)RecordType.RT_ID64:
                        return new ID64Record(oRaws);
                    case (byte)RecordType.RT_FDXB:
                        return new FDXBRecord(oRaws);
                    case (byte)RecordType.RT_HDX:
                        return new HDXRecord(oRaws);
                    case (byte)RecordType.RT_HITAG:
                        return new HitagsRecord(oRaws);
                    case (byte)RecordType.RT_AUTH:
                        return new AuthRecord(oRaws);
                    case (byte)RecordType.RT_TASK:
                        return new TaskRecord(oRaws);
                    default:
                        {
                            break;
                        }
                }
                // This line is reached for RT_UNKNOWN (0x00) and for any byte value not listed in
                // the switch.
                return new UnknownRecord(oRaws);
            }

            /// <summary>
            /// 获取侦听结果类别
            /// </summary>
            public abstract RecordType ScanType { get; }

            /// <summary>
            /// 获取侦测时间
            /// </summary>
            public virtual DateTime ScanTime
            {
                // The setter lets a caller replace the time that the constructors assigned.
                get { return m_datetime; }
                set { m_datetime = value; }
            }

            /// <summary>
            /// 获取该关联码记录对应的UID
            /// </summary>
            /// <returns>光电码系统的UID码</returns>
            public virtual string GetUID()
            {
                // Only AuthRecord and HitagsRecord override this, so callers must expect null from
                // the other record types.
                return null;
            }

            /// <summary>
            /// 获取错关联码系统的AID(ISO11784格式编码)
            /// </summary>
            /// <returns>返回AID</returns>
            public virtual ISO11784 GetAID()
            {
                // AuthRecord, ISO11784Record and HitagsRecord override this. HitagsRecord can
                // still return null when its configuration byte does not match.
                return null;
            }

            /// <summary>
            /// 获取ID64系统的ID64值
            /// </summary>
            /// <returns>AID</returns>
            public virtual ID64 GetID64()
            {
                // ID64Record and HitagsRecord override this. The HitagsRecord version returns null
                // unless its configuration byte matches.
                return null;
            }

            /// <summary>
            /// 获取原始的侦测数据
            /// </summary>
            public virtual byte[] RawData
            {
                // The stored array itself is returned, not a copy, so writing into it changes the
                // record.
                get { return m_tagData; }
            }

            /// <summary>
            /// 获取授权码，仅仅对AUTH记录有效
            /// </summary>
            public virtual string AuthCode
            {
                // Only AuthRecord overrides this property.
                get { return null; }
            }

            /// <summary>
            /// 标签侦测时间
            /// </summary>
            protected DateTime m_datetime;
            /// <summary>
            /// 标签侦测结果
            /// </summary>
            protected byte[] m_tagData;
        }

        /// <summary>
        /// 未知类型扫描记录
        /// </summary>
        public class UnknownRecord : ScanRecord
        {
            /// <summary>
            /// 构造函数，未知类型的扫描对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描内容</param>
            public UnknownRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定的报文数据构造对象
            /// </summary>
            /// <param name="oRaws">包含数据的报文</param>
            public UnknownRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_UNKNOWN;
                }
            }

            /// <summary>
            /// 实现父类的ToString方法
            /// </summary>
            /// <returns>返回类似TTF的文本格式</returns>
            public override string ToString()
            {
                // The text is "UNKNOWN" followed directly by the hex of all tag bytes, then the
                // time formatted as yyyy-MM-dd HH:mm:ss.
                return "UNKNOWN" + Assistant.ToHexString(m_tagData, 0, m_tagData.Length) +
                    ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
            }
        }

        /// <summary>
        /// 认证记录类
        /// </summary>
        public class AuthRecord : ScanRecord
        {
            /// <summary>
            /// 构造函数，使用认证记录构造对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描内容</param>
            public AuthRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定的报文构造对象
            /// </summary>
            /// <param name="oRaws">原始的报文</param>
            public AuthRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_AUTH;
                }
            }

            /// <summary>
            /// 实现父类的ToString属性
            /// </summary>
            /// <returns>返回类似TTF的文本格式</returns>
            public override string ToString()
            {
                // The auth code is read from tag bytes 12 to 19 and stops at the first zero byte.
                // Each byte is cast straight to a char, so bytes 'A','B',0 give "AB".
                string strAuth = "";
                for (int i = 0; i < 8; i++)
                {
                    if (m_tagData[12 + i] == 0x00)
                    {
                        break;
                    }
                    strAuth += (char)m_tagData[12 + i];
                }
                // Auth records are printed with the "FDX-B=" label, followed by the AID taken from
                // bytes 0 to 7.
                return "FDX-B=" + GetAID().ToString() + ",AUTH=" + strAuth +
                    ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
            }

            /// <summary>
            /// 实现父类的GetAID属性
            /// </summary>
            /// <returns>返回系统的AID码</returns>
            public override ISO11784 GetAID()
            {
                // Only the 64-bit AID is set. Unlike ISO11784Record.GetAID, no trailer bytes are
                // copied.
                ISO11784 oAID = new ISO11784();

                // BitConverter reads bytes 0 to 7 in the machine's byte order.
                oAID.AID = BitConverter.ToUInt64(m_tagData, 0);
                return oAID;
            }

            /// <summary>
            /// 实现父类的GetUID属性
            /// </summary>
            /// <returns>返回光电关联码的UID</returns>
            public override string GetUID()
            {
                // The UID is made from bytes 8 to 11 printed in reverse order. For example, bytes
                // 01 02 03 04 give "04030201".
                return String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    m_tagData[11], m_tagData[10], m_tagData[9], m_tagData[8]);
            }

            /// <summary>
            /// 实现父类的AuthCode属性
            /// </summary>
            public override string AuthCode
            {
                get
                {
                    if (ScanType != RecordType.RT_AUTH)
                        return null;

                    // This is the same null-terminated, at-most-8-character parse of bytes 12 to
                    // 19 that ToString uses.
                    string strAuth = "";
                    for (int i = 0; i < 8; i++)
                    {
                        if (m_tagData[12 + i] == 0x00)
                        {
                            break;
                        }
                        strAuth += (char)m_tagData[12 + i];
                    }
                    return strAuth;
                }
            }
        }

        /// <summary>
        /// 任务记录类
        /// </summary>
        public class TaskRecord : ScanRecord
        {
            /// <summary>
            /// 构造函数，使用扫描记录构造对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            public TaskRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定的通信报文构造任务记录类
            /// </summary>
            /// <param name="oRaws">原始通信报文</param>
            public TaskRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_TASK;
                }
            }

            /// <summary>
            /// 获取任务的标识
            /// </summary>
            /// <returns>返回任务标识</returns>
            public string GetTaskId()
            {
                // The task id is read from at most the first 16 tag bytes and stops at the first
                // zero. For example, 'T','1',0 gives "T1". Tag data shorter than 16 bytes with no
                // zero inside it throws.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 16; i++)
                {
                    if (m_tagData[i] == 0x00)
                    {
                        break;
                    }
                    sb.Append((char)m_tagData[i]);
                }
                return sb.ToString();
            }

            /// <summary>
            /// 实现父类的ToString方法
            /// </summary>
            /// <returns>返回TTF格式的文本</returns>
            public override string ToString()
            {
                // The text has the form TASK=<id>,TIME=yyyy-MM-dd HH:mm:ss.
                return "TASK=" + GetTaskId() + ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
            }
        }

        /// <summary>
        /// ISO11784系统关联码记录
        /// </summary>
        public abstract class ISO11784Record : ScanRecord
        {
            /// <summary>
            /// 构造函数，使用指定对象构造扫描记录
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            protected ISO11784Record(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定报文构造关联记录
            /// </summary>
            /// <param name="oRaws">原始报文</param>
            protected ISO11784Record(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的GetAID属性
            /// </summary>
            /// <returns>返回AID</returns>
            public override ISO11784 GetAID()
            {
                // FDXBRecord and HDXRecord share this code. The AID comes from bytes 0 to 7 in
                // machine byte order, and bytes 8 to 10 fill the trailer, so the tag data must
                // hold at least 11 bytes.
                ISO11784 oAID = new ISO11784();

                oAID.AID = BitConverter.ToUInt64(m_tagData, 0);
                oAID.Trailer[0] = m_tagData[8];
                oAID.Trailer[1] = m_tagData[9];
                oAID.Trailer[2] = m_tagData[10];
                return oAID;
            }

            /// <summary>
            /// 实现父类的ToString属性
            /// </summary>
            /// <returns>TTF格式的文本</returns>
            public override string ToString()
            {
                // HDX and FDX-B records both print with the same "FDX-B=" label; only ScanType
                // tells them apart.
                return "FDX-B=" + GetAID().ToString() +
                            ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
            }
        }

        /// <summary>
        /// FDXB扫描结果
        /// </summary>
        public class FDXBRecord : ISO11784Record
        {
            /// <summary>
            /// 构造函数，使用扫描记录构造的对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            public FDXBRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定报文构造FDXB记录对象
            /// </summary>
            /// <param name="oRaws">原始报文数据</param>
            public FDXBRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    // Each ScanType value equals the byte-4 code that BuildRecord maps to this
                    // class.
                    return RecordType.RT_FDXB;
                }
            }
        }

        /// <summary>
        /// HDX扫描结果
        /// </summary>
        public class HDXRecord : ISO11784Record
        {
            /// <summary>
            /// 构造函数，使用扫描记录构造的对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            public HDXRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定报文构造HDX记录对象
            /// </summary>
            /// <param name="oRaws">原始报文数据</param>
            public HDXRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_HDX;
                }
            }
        }

        /// <summary>
        /// ID64扫描记录
        /// </summary>
        public class ID64Record : ScanRecord
        {
            /// <summary>
            /// 构造函数，使用扫描记录构造的对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            public ID64Record(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用指定报文构造ID64对象
            /// </summary>
            /// <param name="oRaws">原始报文</param>
            public ID64Record(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_ID64;
                }
            }

            /// <summary>
            /// 实现父类的ID64属性
            /// </summary>
            /// <returns>返回ID64对象</returns>
            public override ID64 GetID64()
            {
                // The ID64 value is built from the tag data starting at offset 0.
                return new ID64(m_tagData, 0);
            }

            /// <summary>
            /// 实现父类的ToString属性
            /// </summary>
            /// <returns>返回TTF格式的文本</returns>
            public override string ToString()
            {
                return "ID64=" + GetID64().ToString() +
                            ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
            }
        }

        /// <summary>
        /// HITAGS 扫描记录类型
        /// </summary>
        public class HitagsRecord : ScanRecord
        {
            /// <summary>
            /// 构造函数，使用Hitag记录构造对象
            /// </summary>
            /// <param name="scanTime">扫描时间</param>
            /// <param name="scanData">扫描结果</param>
            public HitagsRecord(DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// 构造函数，使用原始报文构造对象
            /// </summary>
            /// <param name="oRaws">原始报文</param>
            public HitagsRecord(byte[] oRaws)
                : base(oRaws)
            {
            }

            /// <summary>
            /// 实现父类的ScanType属性
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_HITAG;
                }
            }

            /// <summary>
            /// 实现父类的ToString方法
            /// </summary>
            /// <returns>返回类似TTF的文本格式</returns>
            public override string ToString()
            {
                // Both lookups check configuration byte 5. When an AID is found it takes
                // precedence over an ID64, and when neither is found only the UID and time are
                // printed.
                ISO11784 oFDX = GetAID();
                ID64 oID64 = GetID64();

                if (oFDX != null)
                {
                    return "HITAGS=" + GetUID() +
                            ",FDX-B=" + oFDX.ToString() +
                            ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
                }
                else if (oID64 != null)
                {
                    return "HITAGS=" + GetUID() +
                            ",ID64=" + oID64.ToString() +
                            ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
                }
                else
                {
                    return "HITAGS=" + GetUID() +
                            ",TIME=" + String.Format("{0:yyyy-MM-dd HH:mm:ss}", m_datetime);
                }
            }

            /// <summary>
            /// 实现父类的GetUID方法，UID为前4字节，倒序输出
            /// </summary>
            /// <returns>标签UID</returns>
            public override string GetUID()
            {
                // The UID is made from tag bytes 0 to 3 in reverse order. For example, bytes 0A 0B
                // 0C 0D give "0D0C0B0A".
                return String.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                    m_tagData[3], m_tagData[2], m_tagData[1], m_tagData[0]);
            }

            /// <summary>
            /// 实现父类的GetID64属性
            /// </summary>
            /// <returns>如果是ID64格式，返回ID64对象</returns>
            public override ID64 GetID64()
            {
                // Byte 5, masked with HitagS.HTS_CONFIG_CODEMASK, must equal one of the two listed
                // codes. Only then are bytes 8 to 15 read, so this path needs at least 16 bytes of
                // tag data.
                if ((m_tagData[5] & HitagS.HTS_CONFIG_CODEMASK) == 0x24 || (m_tagData[5] & HitagS.HTS_CONFIG_CODEMASK) == 0x34)
                {
                    // The bytes are copied first so that Assistant.ReverseBits acts on the copy
                    // and never changes the record's own tag data.
                    byte[] oFDX = new byte[8];
                    Array.Copy(m_tagData, 8, oFDX, 0, 8);
                    Assistant.ReverseBits(oFDX);
                    return ID64.ParseFDX(Assistant.CreateBits(oFDX, 0, 8));
                }
                return null;
            }

            /// <summary>
            /// 实现父类的GetAID属性
            /// </summary>
            /// <returns>如果是ISO格式，返回ISO11784</returns>
            public override ISO11784 GetAID()
            {
                // This check masks byte 5 with a literal 0xFC rather than the named mask. When it
                // matches, 16 bytes starting at offset 8 are read, so this path needs at least 24
                // bytes of tag data.
                if ((m_tagData[5] & 0xFC) == 0x48)
                {
                    byte[] oFDX = new byte[16];
                    Array.Copy(m_tagData, 8, oFDX, 0, 16);
                    Assistant.ReverseBits(oFDX);
                    return ISO11784.ParseFDXB(Assistant.CreateBits(oFDX, 0, 16));
                }
                return null;
            }
        }

        /// <summary>
        /// 报文侦测对象类。
        /// </summary>
        public class Monitor : MonitorBase
        {
            /// <summary>
            /// 侦测到的标签信息通知委托类型定义。
            /// </summary>
            /// <param name="oSrc">事件宿主</param>
            /// <param name="oTagData">侦测到的并被设备返回回来的标签数据对象。</param>
            public delegate void RecordDelegate(MonitorBase oSrc, ScanRecord oTagData);

            /// <summary>
            /// 侦测到的标签信息通知事件。此时oTagData仅会返回UID数据，或UID+AID的信息。
            /// 用户程序应在此事件中进行标签数据的显示或处理逻辑，此事件中返回的数据，
            /// 如果进行的处理不当，可能会导致设备丢包，甚至死机;也可以使用Raw数据构造
            /// 其它标签对象使用。
            /// </summary>
            public event RecordDelegate RecordNotify;

            /// <summary>
            /// 文本输入输出通知委托类型定义。
            /// </summary>
            /// <param name="oSrc">事件宿主</param>
            /// <param name="strLine">川流不息的字符串行数据</param>
            public delegate void TextDelegate(MonitorBase oSrc, string strLine);

            /// <summary>
            /// 控制设备的I/O文本通知事件，用户可以侦听这个控制控制设备的输出来分析处理。
            /// </summary>
            public event TextDelegate TextNotify;

            /// <summary>
            /// 使用记录通知事件将侦测到的记录信息通知给外部
            /// </summary>
            /// <param name="oMonitor">MonitorBase型变量，通知消息的发生者实例</param>
            /// <param name="oRecord">ScanRecord型变量，侦测到的监测数据信息</param>
            protected void RecordNotifyRaise(MonitorBase oMonitor, ScanRecord oRecord)
            {
                // When an owner control is set and the call comes from the monitor thread, the
                // method calls itself again through Control.Invoke. Invoke is synchronous, so the
                // monitor stops reading the port until every handler has finished on the UI
                // thread.
                if (m_OwnerUI != null && m_OwnerUI.InvokeRequired)
                {
                    RecordDelegate oCall = new RecordDelegate(RecordNotifyRaise);
                    m_OwnerUI.Invoke(oCall, new object[] { oMonitor, oRecord });
                }
                else
                {
                    // With no subscribers the record is simply dropped.
                    if (RecordNotify != null)
                        RecordNotify(oMonitor, oRecord);
                }
            }

            /// <summary>
            /// 如果设备时处于设置状态，那么所有的I/O的数据可以用过这个函数通知给外界
            /// </summary>
            /// <param name="oMonitor">MonitorBase型变量，通知消息的发送者</param>
            /// <param name="strText">通过通信通道(RS-232C/USBHID/BULK)传入的文本字符串</param>
            protected void TextNotifyRaise(MonitorBase oMonitor, string strText)
            {
                // This uses the same UI-thread marshalling as RecordNotifyRaise, so slow text
                // handlers also hold up port reading.
                if (m_OwnerUI != null && m_OwnerUI.InvokeRequired)
                {
                    TextDelegate oCall = new TextDelegate(TextNotifyRaise);
                    m_OwnerUI.Invoke(oCall, new object[] { oMonitor, strText });
                }
                else
                {
                    if (TextNotify != null)
                        TextNotify(oMonitor, strText);
                }
            }

            /// <summary>
            /// 构造函数，使用指定的串行口对象来构造架侦测对象
            /// </summary>
            /// <param name="oPort"></param>
            public Monitor(IBytePort oPort)
                : base(oPort)
            {
            }

            /// <summary>
            /// 实现监视函数(监测线程自动启动此线程)
            /// </summary>
            protected override void MonitorFunction()
            {
                // This is a small line parser. A ':' starts a new line and clears the buffer, a
                // '\r' ends the line, and other bytes are kept only after a ':'. For example, the
                // input "xx:ID64=0102\r\n" drops "xx", collects "ID64=0102", reports it at '\r',
                // and ignores the '\n' because no line has been started.
                StringBuilder sbLine = new StringBuilder(256);
                int b;
                bool bStart = false;

                // The lock on Port is held for the whole time the loop runs, and the loop has no
                // exit of its own. Any other code that locks Port waits until this thread ends.
                lock (Port)
                {
                    while (true)
                    {
                        // A negative result means no byte was read. It is passed over and the loop
                        // reads again.
                        b = Port.ReadByte();
                        if (b >= 0)
                        {
                            switch ((char)b)
                            {
                                case ':':
                                    {
                                        sbLine.Remove(0, sbLine.Length);
                                        bStart = true;
                                        break;
                                    }
                                case '\r':
                                    {
                                        // This continue goes on to the next byte of the while
                                        // loop. A '\r' with an empty buffer fires nothing and
                                        // leaves bStart unchanged, so a ":\r" pair keeps the line
                                        // open.
                                        if (sbLine.Length == 0)
                                            continue;

                                        // Every completed line reaches TextNotify. Only lines that
                                        // ParseTTF accepts, meaning lines containing '=', also
                                        // reach RecordNotify.
                                        TextNotifyRaise(this, sbLine.ToString());
                                        ScanRecord oRecord = ScanRecord.ParseTTF(sbLine.ToString());
                                        if (oRecord != null)
                                            RecordNotifyRaise(this, oRecord);

                                        // After a line is reported, the parser waits for the next
                                        // ':' before it collects anything again.
                                        sbLine.Remove(0, sbLine.Length);
                                        bStart = false;
                                        
                                        break;
                                    }
                                default:
                                    // Each byte is cast straight to a char with no decoding.
                                    if (bStart)
                                    {
                                        sbLine.Append((char)b);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        };

        #region 专用设备命令

        /// <summary>
        /// Hand Pos 命令ID
        /// </summary>
        internal const byte CLA_BTHANDPOS = 0x41;
        /// <summary>
        /// 清除扫描记录
        /// </summary>
        internal const byte INS_CLEARRECORD = 0x00;
        /// <summary>
        /// 获取扫描记录数量
        /// </summary>
        internal const byte INS_GETRECORDCOUNT = 0x01;
        /// <summary>
        /// 获取扫描记录明细
        /// </summary>
        internal const byte INS_GETRECORD = 0x02;
        /// <summary>
        /// 获取自动关闭电源的分钟数
        /// </summary>
        internal const byte INS_GETSHUTDELAY = 0x03;
        /// <summary>
        /// 设置自动关闭电源的分钟数
        /// </summary>
        internal const byte INS_SETSHUTDELAY = 0x04;
        /// <summary>
        /// 获取标签扫描以及设备操作声音模式
        /// </summary>
        internal const byte INS_GETBEEPMODE = 0x05;
        /// <summary>
        /// 设置标签扫描以及设备操作声音模式
        /// </summary>
        internal const byte INS_SETBEEPMODE = 0x06;
        /// <summary>
        /// 获取标签扫描模式
        /// </summary>
        internal const byte INS_GETSCANMODE = 0x07;
        /// <summary>
        /// 设置标签扫描模式
        /// </summary>
        internal const byte INS_SETSCANMODE = 0x08;
        /// <summary>
        /// 创建任务
        /// </summary>
        internal const byte INS_CREATETASK = 0x09;
        /// <summary>
        /// 获取任务Id
        /// </summary>
        internal const byte INS_GETTASKID = 0x0A;
        /// <summary>
        /// 获取任务模式
        /// </summary>
        internal const byte INS_GETTASKMODE = 0x0B;
        /// <summary>
        /// 设置任务模式
        /// </summary>
        internal const byte INS_SETTASKMODE = 0x0C;
        /// <summary>
        /// 获取任务数量
        /// </summary>
        internal const byte INS_GETTASKCNT = 0x0D;
        /// <summary>
        /// 获取任务详细信息
        /// </summary>
        internal const byte INS_GETTASKINFO = 0x0E;
        #endregion

        #region 类成员
        /// <summary>
        /// 获取标签监视对象
        /// </summary>
        public Monitor TTFMonitor
        {
            get
            {
                // No monitor is offered for a missing port or a non-serial port such as HIDPort,
                // so callers must check for null.
                if (Port == null || Port as SerialPort == null)
                    return null;
                // One monitor is cached per device, so repeated calls share it and its event
                // subscriptions until Close clears the cache.
                if (m_oMonitor != null)
                    return m_oMonitor;
                m_oMonitor = new Monitor(Port as IBytePort);
                return m_oMonitor;
            }
        }
        /// <summary>
        /// 设置初始化口令
        /// </summary>
        public static string InitPwd
        {
            set
            {
                // The value is static, so setting it affects every instance. Only the one-argument
                // ClearRecords reads it.
                _init_pwd = value;
            }
        }
        #endregion
        /// <summary>
        /// 扫描标签监视对象
        /// </summary>
        Monitor m_oMonitor = null;
        /// <summary>
        /// 私有成员，口令(如果没有通过属性设置新的口令，使用默认值)
        /// </summary>
        static string _init_pwd = "FOFIA305";

        #region 以下专用设备命令
        /// <summary>
        /// 清除设备存储的扫描记录
        /// </summary>
        /// <param name="iCount">内间记录数量，如果为0，表示清除全部</param>
        public void ClearRecords(int iCount)
        {
            // The parameters are 12 bytes: 8 password bytes followed by the count as a
            // little-endian uint. For example, iCount 300 (0x12C) is sent as 2C 01 00 00, and -1
            // is sent as FF FF FF FF.
            Command oCmd = new Command(CLA_BTHANDPOS, INS_CLEARRECORD, 8 + sizeof(uint));
            Response oRes;

            // The shared static password is used. It must be at least 8 characters long, and each
            // character is cut to its low byte.
            for (int i = 0; i < 8; i++)
                oCmd.Params[i] = (byte)(_init_pwd[i]);

            oCmd.Params[8] = (byte)((uint)iCount & 0xFF);
            oCmd.Params[9] = (byte)(((uint)iCount >> 8) & 0xFF);
            oCmd.Params[10] = (byte)(((uint)iCount >> 16) & 0xFF);
            oCmd.Params[11] = (byte)(((uint)iCount >> 24) & 0xFF);

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 清除设备存储的扫描记录
        /// </summary>
        /// <param name="strPwd">8个字符的指定口令</param>
        /// <param name="iCount">内间记录数量，如果为0，表示清除全部</param>
        public void ClearRecords(string strPwd, int iCount)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_CLEARRECORD, 8 + sizeof(uint));
            Response oRes;

            // strPwd must have at least 8 characters, otherwise this throws. Only the first 8 are
            // sent, each cut to its low byte.
            for (int i = 0; i < 8; i++)
                oCmd.Params[i] = (byte)(strPwd[i]);

            oCmd.Params[8] = (byte)((uint)iCount & 0xFF);
            oCmd.Params[9] = (byte)(((uint)iCount >> 8) & 0xFF);
            oCmd.Params[10] = (byte)(((uint)iCount >> 16) & 0xFF);
            oCmd.Params[11] = (byte)(((uint)iCount >> 24) & 0xFF);

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 获取设备中已经记录的标签扫描记录的数量
        /// </summary>
        /// <returns>返回设备中记录数量</returns>
        public int GetRecordCount()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETRECORDCOUNT, 0);
            Response oRes;

            oRes = ExecuteCmd(oCmd);
            // A reply shorter than 4 bytes is rejected with ERRCODE_PROTOCOL_RSP before the device
            // error code is checked.
            if (oRes.ParamsLen < 4)
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            // Only the two low bytes of the reply form the count. For example, 05 01 gives 261.
            return oRes.Params[0] + (oRes.Params[1] << 8);
        }
        /// <summary>
        /// 获取定位记录的数据
        /// </summary>
        /// <param name="nIndex">记录的索引, 0xFFFF（按FIFO方式进行访问，最先写入缓存)</param>
        /// <returns>返回索引记录对应的数据</returns>
        public ScanRecord GetRecord(int nIndex)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETRECORD, sizeof(uint));
            Response oRes;

            // The index is sent as 4 little-endian bytes. For example, 0xFFFF goes out as FF FF 00
            // 00.
            oCmd.Params[0] = (byte)(nIndex);
            oCmd.Params[1] = (byte)(nIndex >> 8);
            oCmd.Params[2] = (byte)(nIndex >> 16);
            oCmd.Params[3] = (byte)(nIndex >> 24);

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            // The reply parameters are expected to use the raw record layout read by the
            // ScanRecord constructor: timestamp, type, length, then data.
            return ScanRecord.BuildRecord(oRes.Params);
        }
        /// <summary>
        /// 获取自动关闭电源的延时数值(按分钟计算，0表示不关闭)
        /// </summary>
        /// <returns>返回自动关闭电源的按分钟计算的延时</returns>
        public byte GetShutDelay()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETSHUTDELAY, 0);
            Response oRes;

            // The error code is checked before the length. An empty reply with a zero error code
            // still throws, and the exception carries that zero code.
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
            if (oRes.ParamsLen < 1)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            // The value is the number of minutes before automatic power-off; 0 means power-off is
            // disabled.
            return oRes.Params[0];
        }
        /// <summary>
        /// 设置自动关闭电源的按分钟计算的延时
        /// </summary>
        /// <param name="nMinute">自动关闭电源的延时(分钟计量)，0表示不启用自动关闭电源功能(只有电源接通才能生效)</param>
        public void SetShutDelay(byte nMinute)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_SETSHUTDELAY, sizeof(byte));
            Response oRes;

            // The single parameter byte limits the delay to the range 0 to 255 minutes.
            oCmd.Params[0] = nMinute;
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 获取标签扫描以及操作设备的声音提示模式
        /// </summary>
        /// <returns>返回模式代码(详细查看协议标准说明)</returns>
        public byte GetBeepMode()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETBEEPMODE, 0);
            Response oRes;

            // This follows the same pattern as GetShutDelay: error code first, then at least one
            // reply byte, and the first byte is returned.
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
            if (oRes.ParamsLen < 1)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            return oRes.Params[0];
        }
        /// <summary>
        /// 设置标签扫描以及操作设备的声音提示模式
        /// </summary>
        /// <param name="nMode">模式代码(详细查看协议标准说明)</param>
        public void SetBeepMode(byte nMode)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_SETBEEPMODE, sizeof(byte));
            Response oRes;

            // The mode byte is sent unchanged; no range is checked here.
            oCmd.Params[0] = nMode;
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 获取标签扫描模式
        /// </summary>
        /// <returns>返回模式代码(详细查看协议标准说明)</returns>
        public byte GetScanMode()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETSCANMODE, 0);
            Response oRes;

            // The check order and the one-byte result follow GetBeepMode.
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
            if (oRes.ParamsLen < 1)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            return oRes.Params[0];
        }
        /// <summary>
        /// 设置标签的扫描模式
        /// </summary>
        /// <param name="nMode">模式代码(详细查看协议标准说明)</param>
        public void SetScanMode(byte nMode)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_SETSCANMODE, sizeof(byte));
            Response oRes;

            // Like SetBeepMode, this sends one unchecked mode byte.
            oCmd.Params[0] = nMode;
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 获取任务模式
        /// </summary>
        /// <returns>返回模式代码(详细查看协议标准说明)</returns>
        public byte GetTaskMode()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETTASKMODE, 0);
            Response oRes;

            // The check order and the one-byte result follow GetBeepMode.
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
            if (oRes.ParamsLen < 1)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            return oRes.Params[0];
        }
        /// <summary>
        /// 设置任务的扫描模式
        /// </summary>
        /// <param name="nMode">模式代码(详细查看协议标准说明)</param>
        public void SetTaskMode(byte nMode)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_SETTASKMODE, sizeof(byte));
            Response oRes;

            // Like SetBeepMode, this sends one unchecked mode byte.
            oCmd.Params[0] = nMode;
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 向标签库中TAG当前指针位置插入一条空记录。此命令执行时间可能略长。
        /// </summary>
        public void InsertEmptyRecord()
        {
            // An empty name writes no bytes, so all 16 parameter bytes stay as the Command
            // constructor left them.
            CreateTask("");
        }
        /// <summary>
        /// 获取最后创建任务名
        /// </summary>
        /// <returns>返回获取的任务名</returns>
        public string GetTaskId()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETTASKID, 0);
            Response oRes;

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            StringBuilder strBuilder = new StringBuilder();
            // The name is read until the first zero byte or the end of the reply parameters,
            // whichever comes first. Each byte is cast straight to a char.
            for (int i = 0; i < oRes.ParamsLen; i++)
            {
                if (oRes.Params[i] == 0)
                    break;
                strBuilder.Append((char)oRes.Params[i]);
            }
            return strBuilder.ToString();
        }
        /// <summary>
        /// 将当前存储队列置为任务模式，并且在CAPTURE队列的当前位置插入一条空的任务记录
        /// </summary>
        /// <param name="taskId">创建的任务名称</param>
        public void CreateTask(string taskId)
        {
            int nLen;
            Command oCmd = new Command(CLA_BTHANDPOS, INS_CREATETASK, 16);
            Response oRes;

            // Names longer than 16 characters are cut to 16. Shorter names leave the remaining
            // parameter bytes untouched. A null taskId throws here.
            if (taskId.Length > 16)
                nLen = 16;
            else
                nLen = taskId.Length;
            for (int i = 0; i < nLen; i++)
                oCmd.Params[i] = (byte)taskId[i];

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }
        }
        /// <summary>
        /// 获取目前存在的任务数量
        /// </summary>
        /// <returns>返回存在的任务数量</returns>
        public int GetTaskCount()
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETTASKCNT, 0);
            Response oRes;
            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            // The count is read as 4 little-endian bytes with no length check. For example, 01 00
            // 00 00 gives 1. A top byte of 0x80 or more makes the int negative.
            return oRes.Params[0] + (oRes.Params[1] << 8) + (oRes.Params[2] << 16) + (oRes.Params[3] << 24);
        }
        /// <summary>
        /// 获取任务中的标签记录信息
        /// </summary>
        /// <param name="index">第几个任务标签，从1开始计数</param>
        /// <param name="sof">返回任务的开始索引号(包含此索引号)</param>
        /// <param name="eof">返回任务的结束索引号(包含此索引号的任务)</param>
        public void GetTaskInfo(uint index, out int sof, out int eof)
        {
            Command oCmd = new Command(CLA_BTHANDPOS, INS_GETTASKINFO, sizeof(uint));
            Response oRes;

            // The 1-based task index is sent as 4 little-endian bytes.
            oCmd.Params[0] = (byte)index;
            oCmd.Params[1] = (byte)(index >> 8);
            oCmd.Params[2] = (byte)(index >> 16);
            oCmd.Params[3] = (byte)(index >> 24);

            oRes = ExecuteCmd(oCmd);
            if (oRes.ErrorCode != 0)
            {
                throw new DeviceException(oRes.ErrorCode);
            }

            // Reply bytes 0 to 3 hold the start index and bytes 4 to 7 the end index, both
            // little-endian and inclusive. For example, 02 00 00 00 05 00 00 00 gives sof 2 and
            // eof 5.
            sof = oRes.Params[0] + (oRes.Params[1] << 8) + (oRes.Params[2] << 16) + (oRes.Params[3] << 24);
            eof = oRes.Params[4] + (oRes.Params[5] << 8) + (oRes.Params[6] << 16) + (oRes.Params[7] << 24);
        }
        #endregion
    };
}
