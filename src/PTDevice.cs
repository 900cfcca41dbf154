/*
 * Drives a PT series tag reader through a packet port. Each device method builds one Command with
 * class byte 0x41 and one instruction code, sends it through ExecuteCmd, and turns a non-OK error
 * code into a DeviceException. It then unpacks the reply's little-endian integers or
 * zero-terminated strings. Stored scans come back as 32-byte records that ScanRecord.BuildRecord
 * wraps in a subclass chosen by the type byte, and each subclass decodes the tag data its own way.
 * A Monitor, created lazily on a serial port, reads ':'-started, carriage-return-ended lines on
 * its own thread and raises text and record events, using ParseTTF for the records; while it is
 * alive ExecuteCmd refuses every command.
 */
using System;
using DeviceSDK.Miscellaneous;

namespace DeviceSDK
{
    /// <summary>
    /// Device class for PT series device, provide device specific operations. e.g. scan tags
    /// </summary>
    public class PTDevice : Device
    {
        #region APDU ins codes

        /// <summary>
        /// Class byte sent with every command below; the INS constants that follow pick the
        /// operation, and each device method sends exactly one of them.
        /// </summary>
        internal const byte CLA_PTDEVICE = 0x41;                // 'A'

        //for application command
        internal const byte INS_CLEARRECORD = 0x00;             // clear device record
        internal const byte INS_GETRECORDCOUNT = 0x01;          // get device record count
        internal const byte INS_GETRECORD = 0x02;               // get a device record
        internal const byte INS_GETSHUTDELAY = 0x03;            // get shut down delay
        internal const byte INS_SETSHUTDELAY = 0x04;            // set shut down delay
        internal const byte INS_GETBEEPMODE = 0x05;             // get beep mode
        internal const byte INS_SETBEEPMODE = 0x06;             // set beep mode
        internal const byte INS_GETSCANMODE = 0x07;             // get scan mode
        internal const byte INS_SETSCANMODE = 0x08;             // set scan mode
        internal const byte INS_SELECTTASK = 0x09;              // select or create a task
        internal const byte INS_GETTASKID = 0x0A;               // get current task id
        internal const byte INS_GETTASKMODE = 0x0B;             // get current task beep mode
        internal const byte INS_SETTASKMODE = 0x0C;             // set current task beep mode
        internal const byte INS_GETTASKCNT = 0x0D;              // get task count
        internal const byte INS_GETTASKINFO = 0x0E;             // get task info
        internal const byte INS_GETKBSUFFIX = 0x0F;             // get keyboard suffix
        internal const byte INS_SETKBSUFFIX = 0x10;             // set keyboard suffix
        internal const byte INS_STARTTASKS = 0x11;              // start task edition
        internal const byte INS_ADDTASK = 0x12;                 // add a task (distinguish by id)
        internal const byte INS_ENDTASKS = 0x13;                // quit task edition
        #endregion

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public PTDevice()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oPort">Serial port object</param>
        /// <see cref="SerialPort"/>
        public PTDevice(IPacketPort oPort) : base(oPort) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strPort">Device comm port name</param>
        /// <param name="strParams">Other parameters(Baudrate,Bits,Parity,Stop)</param>
        public PTDevice(string strPort, string strParams)
        {
            // A port name of "usb" or "hid", in any letter case, selects an HID port; any other
            // name is opened as a serial port, and strParams is passed to that port unchanged.
            IPacketPort oPort;

            // create SerialPort or HIDPort
            if (strPort.ToLower() == "usb" || strPort.ToLower() == "hid")
                oPort = new HIDPort(strPort, strParams);
            else
                oPort = new SerialPort(strPort, strParams);
            this.Attach(oPort);
        }
        #endregion

        #region methods

        /// <summary>
        /// Close device
        /// </summary>
        /// <see cref="Device.Close"/>
        public override void Close()
        {
            // Stopping the monitor and clearing the field before the base close means ExecuteCmd
            // no longer sees a live monitor, and the next TTFMonitor read builds a new one on the
            // current port.
            if (m_oMonitor != null)
            {
                m_oMonitor.Stop();
                m_oMonitor = null;
            }
            base.Close();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="bDispose"></param>
        /// <see cref="Device.Dispose"/>
        protected override void Dispose(bool bDispose)
        {
            // Checks m_bDisposed so nothing runs once disposal has been recorded; the monitor is
            // disposed only on the explicit path where bDispose is true, while the base class gets
            // the flag either way.
            if (!m_bDisposed)
            {
                if (bDispose)
                {
                    if (m_oMonitor != null)
                        m_oMonitor.Dispose();
                    m_oMonitor = null;
                }
                base.Dispose(bDispose);
            }
        }

        /// <summary>
        /// Execute command under Device base class.
        /// </summary>
        /// <param name="oCmd">application APDU command</param>
        /// <returns>command response</returns>
        /// <see cref="Device.Close"/>
        public override Response ExecuteCmd(Command oCmd)
        {
            // While the monitor thread is alive it holds the serial port, so any command is
            // refused with ERRCODE_COMM_THREAD instead of fighting over the port.
            if (m_oMonitor != null && m_oMonitor.IsAlive)
                throw new DeviceException(DeviceException.ERRCODE_COMM_THREAD);
            return base.ExecuteCmd(oCmd);
        }
        #endregion

        #region Monitor
        /// <summary>
        /// Holds at most one Monitor per device, created on demand by TTFMonitor and released by
        /// Close or Dispose.
        /// </summary>
        private Monitor m_oMonitor;

        /// <summary>
        /// for monitor text messages & tags.
        /// </summary>
        public Monitor TTFMonitor
        {
            get
            {
                // Only a SerialPort can carry the monitor, so a device opened on "usb" or "hid"
                // gets null here instead of a monitor.
                if (!(this.Port is SerialPort))
                    return null;

                // Later reads return the cached instance, so handlers attached to its events stay
                // in place across reads.
                if (m_oMonitor != null)
                    return m_oMonitor;
                m_oMonitor = new Monitor(this.Port as SerialPort);
                return m_oMonitor;
            }
        }
        #endregion

        #region Device application functions

        #region scan record
        /// <summary>
        /// Wraps one 32-byte scan record. Bytes 0-3 hold seconds since 2000-01-01, written low byte
        /// first; byte 4 holds the RecordType; byte 5 holds the tag data length; bytes 6 onward
        /// hold the tag data, so at most 26 data bytes fit. The base getters return null or 0, and
        /// each subclass overrides only those that apply to its tag type.
        /// </summary>
        public abstract class ScanRecord
        {
            /// <summary>
            /// Values are the type byte at offset 4 of a raw record; BuildRecord compares against
            /// them to pick the subclass, and records built from parts write their ScanType there.
            /// </summary>
            public enum RecordType : byte
            {
                RT_TASK     = 0xFF,
                RT_BARCOARD = 0xF0,
                RT_AUTH     = 0xA0,
                RT_PET      = 0x81,
                RT_HITAG    = 0x80,
                RT_FDXB     = 0x40,
                RT_FDXM     = 0x41,
                RT_ID64     = 0x20,
                RT_HDX      = 0x10,
                RT_UNKNOWN  = 0x00
            }

            #region properties
            public abstract RecordType ScanType { get; }
            /// <summary>
            /// Turns the four seconds bytes back into a time counted from midnight 2000-01-01, the
            /// same epoch the constructors use; the resulting DateTime has Kind Unspecified.
            /// </summary>
            public virtual System.DateTime ScanTime
            {
                get
                {
                    long lTime = Assistant.ToUInt32(m_oRaws, 0, true);
                    return new System.DateTime(2000, 1, 1) + new System.TimeSpan(lTime * System.TimeSpan.TicksPerSecond);
                }
            }
            #endregion

            #region factory methods
            /// <summary>
            /// Parses one monitor line of the form TYPE=HEX, with the type trimmed and upper-cased,
            /// so " fdxb =..." maps like "FDXB=...". Text without '=' gives null, and pieces after
            /// a second '=' are ignored. The line carries no time, so records are stamped with the
            /// local time of parsing. Only ID64, FDXB, HDX, HITAGS, AUTH, CRYPT and PET are
            /// recognised; anything else becomes UnknownRecord with type byte 0.
            /// </summary>
            public static ScanRecord ParseTTF(string strTTF)
            {
                string[] strPairs = strTTF.Split('=');
                if (strPairs.Length < 2)
                    return null;
                string strType = strPairs[0].Trim().ToUpper();
                byte[] oTagData = Assistant.HexToBytes(strPairs[1]);

                if (strType == "ID64")
                    return new ID64Record(System.DateTime.Now, oTagData);
                else if (strType == "FDXB")
                    return new FDXBRecord(System.DateTime.Now, oTagData);
                else if (strType == "HDX")
                    return new HDXRecord(System.DateTime.Now, oTagData);
                else if (strType == "HITAGS")
                    return new HitagsRecord(System.DateTime.Now, oTagData);
                else if (strType == "AUTH" || strType == "CRYPT")
                    return new AuthRecord(System.DateTime.Now, oTagData);
                else if (strType == "PET")
                    return new PetRecord(System.DateTime.Now, oTagData);
                else
                    return new UnknownRecord(System.DateTime.Now, oTagData);
            }

            /// <summary>
            /// Picks the subclass by the type byte at offset 4; any value not listed, including
            /// 0x00, becomes UnknownRecord, which keeps that byte as received. The array must hold
            /// at least 32 bytes, because every constructor copies exactly 32.
            /// </summary>
            public static ScanRecord BuildRecord(byte[] oRaws)
            {
                if (oRaws[4] == (byte)RecordType.RT_ID64)          // ID64
                    return new ID64Record(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_FDXB)     // FDXB
                    return new FDXBRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_HDX)      // HDXB
                    return new HDXRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_HITAG)     // Hitag S256
                    return new HitagsRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_AUTH)
                    return new AuthRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_TASK)
                    return new TaskRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_BARCOARD)
                    return new BarcoardRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_PET)
                    return new PetRecord(oRaws);
                else if (oRaws[4] == (byte)RecordType.RT_FDXM)
                    return new FDXMRecord(oRaws);

                return new UnknownRecord(oRaws);
            }

            /// <summary>
            /// Lays out the same 32 bytes a stored record has, then dispatches through the raw
            /// overload so the subclass follows RT_Type. The seconds must fit in a uint, which
            /// covers times from 2000-01-01 onward for about 136 years.
            /// </summary>
            public static ScanRecord BuildRecord(RecordType RT_Type, System.DateTime ScanTime, byte[] oTagData)
            {
                byte[] oRaws = new byte[32];

                // record time
                oRaws[4] = (byte)RT_Type;
                // For 2000-01-02 00:01:00 the span is 86460 seconds, 0x000151BC, stored low byte
                // first as BC 51 01 00.
                System.TimeSpan ts = ScanTime - new System.DateTime(2000, 1, 1);
                uint nSeconds = (uint)ts.TotalSeconds;
                oRaws[0] = (byte)(nSeconds);
                oRaws[1] = (byte)(nSeconds / 0x100);
                oRaws[2] = (byte)(nSeconds / 0x100 / 0x100);
                oRaws[3] = (byte)(nSeconds / 0x100 / 0x100 / 0x100);

                // record data
                oRaws[5] = (byte)oTagData.Length;
                // Tag data longer than 26 bytes does not fit after offset 6, and Array.Copy then
                // throws ArgumentException; the length byte above keeps only the low 8 bits of the
                // length.
                Array.Copy(oTagData, 0, oRaws, 6, oTagData.Length);

                return BuildRecord(oRaws);
            }
            #endregion

            #region data fields
            /// <summary>
            /// Always exactly 32 bytes, and every getter reads from it. RawData hands out this same
            /// array, so changes made through RawData show up in the record.
            /// </summary>
            protected byte[] m_oRaws = new byte[32];

            /// <summary>
            /// Copies the first 32 bytes, so the source may be longer but not shorter, and later
            /// changes to the source do not reach the record.
            /// </summary>
            protected ScanRecord(byte[] oRaws)
            {
                Array.Copy(oRaws, m_oRaws, 32);
            }

            /// <summary>
            /// Lays out the record from parts. ScanType is read while the base is still being
            /// constructed, which works because every override returns a constant and touches no
            /// subclass field.
            /// </summary>
            protected ScanRecord(DateTime scanTime, Byte[] scanData)
            {
                m_oRaws[4] = (Byte)(this.ScanType);

                TimeSpan ts = scanTime - new System.DateTime(2000,1,1);
                uint nSeconds = (uint)ts.TotalSeconds;
                m_oRaws[0] = (Byte)(nSeconds);
                m_oRaws[1] = (Byte)(nSeconds / 0x100);
                m_oRaws[2] = (Byte)(nSeconds / 0x100 / 0x100);
                m_oRaws[3] = (Byte)(nSeconds / 0x100 / 0x100 / 0x100);

                m_oRaws[5] = (Byte)scanData.Length;
                Array.Copy(scanData, 0, m_oRaws, 6, scanData.Length);
            }
            #endregion

            /// <summary>
            /// Default decoders: a caller gets null, or 0 from VerifiedYear, from any record type
            /// that does not override the member it asks for.
            /// </summary>
            public virtual string  GetUID()
            {
                return null;
            }
            public virtual ISO11784 GetAID()
            {
                return null;
            }
            public virtual ID64 GetID64()
            {
                return null;
            }
            public virtual string GetBarcoard()
            {
                return null;
            }
            public virtual FDXMData GetFDXM()
            {
                return null;
            }
            public virtual string GetTaskId()
            {
                return null;
            }
            #region properties
            public virtual byte[] RawData
            {
                get
                {
                    return m_oRaws;
                }
            }

            /// <summary>
            /// Returns a fresh copy of the data bytes, counted by byte 5, so a length byte of 8
            /// yields raw bytes 6 through 13. Each access allocates again, so decoders that index
            /// TagData several times copy it each time.
            /// </summary>
            public virtual byte[] TagData
            {
                 get
                {
                    byte[] oTagData = new byte[m_oRaws[5]];
                    Array.Copy(m_oRaws, 6, oTagData, 0, m_oRaws[5]);
                    return oTagData;
                }
            }

            public virtual string AuthCode
            {
                get
                {
                    return null;
                }
            }

            public virtual int VerifiedYear
            {
                get
                {
                    return 0;
                }
            }

            public virtual string CityCode
            {
                get
                {
                    return null;
                }
            }
            #endregion
            /// <summary>
            /// Hex text of all 32 raw bytes, including time, type and length, not just the tag
            /// data.
            /// </summary>
            public override string ToString()
            {
                return Assistant.ToHexString(m_oRaws, 0, m_oRaws.Length);
            }
        }

        /// <summary>
        /// Unknown record type
        /// </summary>
        public class UnknownRecord : ScanRecord
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public UnknownRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public UnknownRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            /// <summary>
            /// Reports RT_UNKNOWN whatever byte 4 holds, so for records made by BuildRecord
            /// ScanType and RawData[4] can differ.
            /// </summary>
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_UNKNOWN;
                }
            }
        }

        /// <summary>
        /// Cryptography record type
        /// </summary>
        public class AuthRecord : ScanRecord
        {
            public AuthRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            public AuthRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_AUTH;
                }
            }
            /// <summary>
            /// Reads the first 8 tag bytes as one UInt64 in the machine's byte order via
            /// BitConverter; unlike ISO11784Record.GetAID, it fills no trailer bytes.
            /// </summary>
            public override ISO11784 GetAID()
            {
                ISO11784 oAID = new ISO11784();
                oAID.AID = BitConverter.ToUInt64(this.TagData, 0);
                return oAID;
            }

            /// <summary>
            /// Prints tag bytes 8 to 11 in reverse order, so bytes 12 34 56 78 at offsets 8-11 give
            /// "78563412".
            /// </summary>
            public override string GetUID()
            {
                return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", TagData[11], TagData[10], TagData[9], TagData[8]);
            }

            /// <summary>
            /// Get authcode
            /// </summary>
            public override string AuthCode
            {
                // Collects up to eight characters from tag bytes 12 to 19 and stops early at the
                // first zero byte; each byte is taken as one character code from 0 to 255.
                get
                {
                    if (ScanType != RecordType.RT_AUTH)
                        return null;
                    string strAuthCode = "";
                    for (int i = 0; i < 8; i++)
                    {
                        if (TagData[12+i] == 0)
                            break;
                        strAuthCode += (char)TagData[12 + i];
                    }
                    return strAuthCode;
                }
            }
        }

        /// <summary>
        /// Task id info
        /// </summary>
        public class TaskRecord : ScanRecord
        {
            public TaskRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            public TaskRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_TASK;
                }
            }
            /// <summary>
            /// Reads the id as up to 16 single-byte characters from the start of the tag data and
            /// ends at the first zero byte, the same one-byte-per-character form SelectTask and
            /// AddTask send.
            /// </summary>
            public override string GetTaskId()
            {
                System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < 16; i++)
                {
                    if (TagData[i] == 0)
                        break;
                    oBuilder.Append((char)TagData[i]);
                }
                return oBuilder.ToString();
            }
        }

        /// <summary>
        /// Shared base for the FDX-B and HDX records, whose tag data this class decodes as an
        /// 8-byte identifier followed by three trailer bytes.
        /// </summary>
        public abstract class ISO11784Record : ScanRecord
        {
            protected ISO11784Record(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            protected ISO11784Record(byte[] oRaws)
                : base(oRaws)
            {
            }
            /// <summary>
            /// Fills AID from bytes 0-7 in BitConverter (machine) byte order and Trailer from bytes
            /// 8-10, so the tag data must hold at least 11 bytes.
            /// </summary>
            public override ISO11784 GetAID()
            {
                ISO11784 oAID = new ISO11784();
                oAID.AID = BitConverter.ToUInt64(this.TagData, 0);
                oAID.Trailer[0] = TagData[8];
                oAID.Trailer[1] = TagData[9];
                oAID.Trailer[2] = TagData[10];
                return oAID;
            }
        }

        /// <summary>
        /// Standard ISO-11784 FDX-B animal tag record for 134.2KHz
        /// </summary>
        public class FDXBRecord : ISO11784Record
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public FDXBRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public FDXBRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_FDXB;
                }
            }
        }

        /// <summary>
        /// Standard HDX animal tag record for 134.2KHz
        /// </summary>
        public class HDXRecord : ISO11784Record
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public HDXRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public HDXRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_HDX;
                }
            }
        }

        /// <summary>
        /// FDX tag for 125 KHz
        /// </summary>
        public class ID64Record : ScanRecord
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public ID64Record(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public ID64Record(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_ID64;
                }
            }
            /// <summary>
            /// Hands the tag data to the ID64 constructor, starting at offset 0; how those bytes
            /// are decoded is up to ID64.
            /// </summary>
            public override ID64 GetID64()
            {
                return new ID64(this.TagData, 0);
            }
        }

        /// <summary>
        /// Barcoard record type
        /// </summary>
        public class BarcoardRecord : ScanRecord
        {
            /// <summary>
            /// Barcode length copied from raw byte 5 at construction; it equals TagData's length,
            /// so GetBarcoard walks every data byte.
            /// </summary>
            private byte len;
            public BarcoardRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
                len = m_oRaws[5];
            }

            public BarcoardRecord(byte[] oRaws)
                : base(oRaws)
            {
                // Byte 5 holds the barcode length.
                len = oRaws[5];
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_BARCOARD;
                }
            }
            /// <summary>
            /// Each byte becomes one char with the same numeric code, so 0x41 yields 'A'; unlike
            /// GetTaskId, zero bytes are kept rather than ending the text.
            /// </summary>
            public override string GetBarcoard()
            {
                System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    oBuilder.Append((char)TagData[i]);
                }
                return oBuilder.ToString();
            }
        }

        public class FDXMRecord : ScanRecord
        {
            private byte len;
            public FDXMRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            public FDXMRecord(byte[] oRaws)
                : base(oRaws)
            {
                len = oRaws[5];
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_FDXM;
                }
            }
            /// <summary>
            /// Decodes through FDXMData.ParseFDXM with its flag false, whereas HitagsRecord.GetFDXM
            /// passes true.
            /// </summary>
            public override FDXMData GetFDXM()
            {
                return FDXMData.ParseFDXM(this.TagData, false);
            }
        }

        /// <summary>
        /// Hitags S256 tag for 125 KHz
        /// </summary>
        public class HitagsRecord : ScanRecord
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public HitagsRecord(System.DateTime scanTime, byte[] scanData) : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public HitagsRecord(byte[] oRaws) : base(oRaws)
            {
            }

            /// <summary>
            /// Record type
            /// </summary>
            public override RecordType ScanType
            {
                get { return RecordType.RT_HITAG; }
            }

            /// <summary>
            /// get UID
            /// </summary>
            /// <returns>tag UID</returns>
            public override string GetUID()
            {
                // The UID is tag bytes 0-3 printed last byte first, so bytes 78 56 34 12 give
                // "12345678".
                return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", TagData[3], TagData[2], TagData[1], TagData[0]);
            }

            /// <summary>
            /// get ID64 code
            /// </summary>
            /// <returns>ID64 code</returns>
            public override ID64 GetID64()
            {
                // Byte 5 of the tag data, masked with HitagS.HTS_CONFIG_CODEMASK, picks the
                // decoding. Only 36 or 52 give an ID64, built from the 8 bytes at offset 8 after
                // Assistant.ReverseBits; any other value returns null.
                if ((TagData[5] & HitagS.HTS_CONFIG_CODEMASK) == 36 || ((TagData[5] & HitagS.HTS_CONFIG_CODEMASK) == 52))  // is FDX tag
                {
                    byte[] oBits = new byte[8];
                    Array.Copy(TagData, 8, oBits, 0, 8);
                    Assistant.ReverseBits(oBits);
                    return ID64.ParseFDX(Assistant.CreateBits(oBits, 0, 8));
                }
                return null;
            }

            /// <summary>
            /// get HDX info
            /// </summary>
            /// <returns>HDX code</returns>
            public override FDXMData GetFDXM()
            {
                // Same byte-5 test as GetID64, but looking for 8. It takes 16 bytes from offset 8,
                // so the tag data must reach offset 23.
                if ((TagData[5] & HitagS.HTS_CONFIG_CODEMASK) == 8)  // is HDX tag
                {
                    byte[] oBits = new byte[16];
                    Array.Copy(TagData, 8, oBits, 0, 16);
                    Assistant.ReverseBits(oBits);
                    return FDXMData.ParseFDXM(Assistant.CreateBits(oBits, 0, 16), true);
                }
                return null;
            }

            /// <summary>
            /// get FDX info
            /// </summary>
            /// <returns>FDXB code</returns>
            public override ISO11784 GetAID()
            {
                // Masks byte 5 with the literal 0xFC rather than HTS_CONFIG_CODEMASK and compares
                // with 72. A match decodes 16 bytes from offset 8 through ISO11784.ParseFDXB after
                // the same bit reversal; otherwise the result is null.
                if ((TagData[5] & 0xFC) == 72)  // is FDXB tag
                {
                    byte[] oBits = new byte[16];
                    Array.Copy(TagData, 8, oBits, 0, 16);
                    Assistant.ReverseBits(oBits);
                    return ISO11784.ParseFDXB(Assistant.CreateBits(oBits, 0, 16));
                }
                return null;
            }
        }


        /// <summary>
        /// PET tag's record type
        /// </summary>
        public class PetRecord : ScanRecord
        {
            /// <summary>
            /// pretty constructor
            /// </summary>
            /// <param name="scanTime"></param>
            /// <param name="scanData"></param>
            public PetRecord(System.DateTime scanTime, byte[] scanData)
                : base(scanTime, scanData)
            {
            }

            /// <summary>
            /// raw data constructor
            /// </summary>
            /// <param name="oRaws"></param>
            public PetRecord(byte[] oRaws)
                : base(oRaws)
            {
            }
            public override RecordType ScanType
            {
                get
                {
                    return RecordType.RT_PET;
                }
            }
            /// <summary>
            /// Same decoding as AuthRecord.GetAID: the first eight bytes as a UInt64, with no
            /// trailer.
            /// </summary>
            public override ISO11784 GetAID()
            {
                ISO11784 oAID = new ISO11784();
                oAID.AID = BitConverter.ToUInt64(this.TagData, 0);
                return oAID;
            }

            /// <summary>
            /// Same layout as AuthRecord.GetUID: bytes 8-11 printed in reverse order.
            /// </summary>
            public override string GetUID()
            {
                return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", TagData[11], TagData[10], TagData[9], TagData[8]);
            }

            public override int VerifiedYear
            {
                get
                {
                    // A zero byte 12 means no year and gives 0. Otherwise the byte is divided by
                    // 12 with integer division and added to 2000, so 30 gives 2002 and 11 gives
                    // 2000.
                    if (TagData[12] == 0)
                        return 0;
                    return 2000 + TagData[12] / 12;
                }
            }

            /// <summary>
            /// Get CityCode
            /// </summary>
            /// <returns></returns>
            public override string CityCode 
            {
                 get
                {
                    // Bytes 16 and 17 as four hex digits in stored order, so 0x12 then 0x34 gives
                    // "1234".
                    return string.Format("{0:X2}{1:X2}", TagData[16], TagData[17]);
                }
            }
        }
        #endregion

        /// <summary>
        /// Default used by ClearRecords(int); only its first eight characters are sent, so a value
        /// set through InitPwd needs at least eight.
        /// </summary>
        private static string _init_pwd = "CHANGEME";

        /// <summary>
        /// Write-only, and static, so a new value applies to every PTDevice at once and cannot be
        /// read back.
        /// </summary>
        public static string InitPwd
        {
            set { _init_pwd = value; }
        }
        /// <summary>
        /// Clear device.
        /// </summary>
        /// <param name="iCount"></param>
        public void ClearRecords(int iCount)
        {
            // Sends a 12-byte block: eight password bytes, each the low byte of one character,
            // then iCount little-endian, so 300 (0x12C) goes as 2C 01 00 00. A password shorter
            // than eight characters makes the string indexer throw IndexOutOfRangeException before
            // anything is sent.
            Command oCmd = new Command(CLA_PTDEVICE, INS_CLEARRECORD, 12);
            int i;
            for (i = 0; i < 8; i++)
                oCmd.Params[i] = (byte)_init_pwd[i];
            oCmd.Params[8] = (byte)iCount;
            oCmd.Params[9] = (byte)(iCount >> 8);
            oCmd.Params[10] = (byte)(iCount >> 16);
            oCmd.Params[11] = (byte)(iCount >> 24);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Same 12-byte block as the overload above, with the caller's password in place of the
        /// static default; strPwd likewise needs at least eight characters.
        /// </summary>
        public void ClearRecords(string strPwd, int iCount)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_CLEARRECORD, 12);

            int i;
            for (i = 0; i < 8; i++)
                oCmd.Params[i] = (byte)strPwd[i];
            oCmd.Params[8] = (byte)iCount;
            oCmd.Params[9] = (byte)(iCount >> 8);
            oCmd.Params[10] = (byte)(iCount >> 16);
            oCmd.Params[11] = (byte)(iCount >> 24);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }
        /// <summary>
        /// Get current device stored records count
        /// </summary>
        /// <returns>count of records</returns>
        public int GetRecordCount()
        {
            // Sends no parameters. Reply bytes 2C 01 00 00 give 44 + 1 * 256 = 300, and a fourth
            // byte of 0x80 or more pushes the int sum past int.MaxValue, which wraps negative in
            // an unchecked context.
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETRECORDCOUNT, 0);
            Response oResponse = ExecuteCmd(oCmd);
            // The length is checked before the error code, so a short reply reports
            // ERRCODE_PROTOCOL_RSP even when the device also returned an error.
            if (oResponse.ParamsLen < 4)
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);

            // The four reply bytes are little-endian.
            return oResponse.Params[0] + oResponse.Params[1] * 256 +
                oResponse.Params[2] * 256 * 256 + oResponse.Params[3] * 256 * 256 * 256;
        }

        /// <summary>
        /// Get current device specified index of stored record.
        /// </summary>
        /// <param name="nIndex">specified index of record</param>
        /// <returns>scan record object</returns>
        public ScanRecord GetRecord(int nIndex)
        {
            // The index goes out as four little-endian bytes. The reply parameters are handed
            // straight to BuildRecord, which needs at least 32 bytes and dispatches on byte 4.
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETRECORD, 4);
            oCmd.Params[0] = (byte)nIndex;
            oCmd.Params[1] = (byte)(nIndex >> 8);
            oCmd.Params[2] = (byte)(nIndex >> 16);
            oCmd.Params[3] = (byte)(nIndex >> 24);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);

            return ScanRecord.BuildRecord(oResponse.Params);
        }

        /// <summary>
        /// Get shutdown delay setting.
        /// </summary>
        /// <returns>minute count of shutdown delay</returns>
        public byte GetShutDelay()
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETSHUTDELAY, 0);

            Response oResponse = ExecuteCmd(oCmd);
            // A reply that holds no byte also throws; the exception then carries whatever error
            // code the reply had. GetBeepMode, GetScanMode and GetTaskMode follow the same test.
            if (oResponse.ErrorCode != Command.CMDERR_OK ||
                oResponse.ParamsLen < 1)
                throw new DeviceException(oResponse.ErrorCode);

            return oResponse.Params[0];
        }

        /// <summary>
        /// Set shutdown delay object.
        /// </summary>
        /// <param name="nMinute">minute of shutdown delay 0-255</param>
        public void SetShutDelay(byte nMinute)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETSHUTDELAY, 1);
            // Any byte from 0 to 255 is sent as given, with no range check here.
            oCmd.Params[0] = nMinute;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Get current beep mode object.
        /// </summary>
        /// <returns>working mask value of beep mode object 0-7</returns>
        public byte GetBeepMode()
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETBEEPMODE, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK ||
                oResponse.ParamsLen < 1)
                throw new DeviceException(oResponse.ErrorCode);

            return oResponse.Params[0];
        }

        /// <summary>
        /// Set current beep mode object.
        /// </summary>
        /// <param name="nMode">set beep mode value</param>
        public void SetBeepMode(byte nMode)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETBEEPMODE, 1);
            // Values outside 0-7 are not rejected; the byte is sent unchanged.
            oCmd.Params[0] = nMode;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Get current scan mode (manual or auto).
        /// </summary>
        /// <returns>scan mode</returns>
        public byte GetScanMode()
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETSCANMODE, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK ||
                oResponse.ParamsLen < 1)
                throw new DeviceException(oResponse.ErrorCode);

            return oResponse.Params[0];
        }

        /// <summary>
        /// Set current scan mode.
        /// </summary>
        /// <param name="nMode">mode to set</param>
        public void SetScanMode(byte nMode)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETSCANMODE, 1);
            oCmd.Params[0] = nMode;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Get current task mode (single or continus)
        /// </summary>
        /// <returns>task mode</returns>
        public byte GetTaskMode()
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETTASKMODE, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK || oResponse.ParamsLen < 1)
                throw new DeviceException(oResponse.ErrorCode);

            return oResponse.Params[0];
        }

        /// <summary>
        /// Set current task mode.
        /// </summary>
        /// <param name="nMode">mode to set(single or continus)</param>
        public void SetTaskMode(byte nMode)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETTASKMODE, 1);
            oCmd.Params[0] = nMode;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Get current task id.
        /// </summary>
        /// <returns>task id</returns>
        public string GetTaskId()
        {
            // No minimum reply length is checked. An empty reply, or one starting with a zero
            // byte, gives an empty string; otherwise reading stops at the first zero byte or at
            // ParamsLen.
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETTASKID, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);

            System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < oResponse.ParamsLen; i++)
            {
                if (oResponse.Params[i] == 0)
                    break;
                oBuilder.Append((char)oResponse.Params[i]);
            }
            return oBuilder.ToString();
        }

        /// <summary>
        /// Create a task which has upto 16 byte id.
        /// </summary>
        /// <param name="taskId">new task id</param>
        /// <remarks>this create a working task for current</remarks>
        public void CreateTask(string taskId)
        {
            // Creation and selection share INS_SELECTTASK, so this call does exactly what
            // SelectTask does.
            this.SelectTask(taskId);
        }

        /// <summary>
        /// Select a task.
        /// </summary>
        /// <param name="taskId">task id to select</param>
        public void SelectTask(string taskId)
        {
            #region ins param check
            // Null counts as length 0, and ids longer than 16 characters are cut to their first
            // 16. Each character is sent as its low byte only, so 'é' (U+00E9) goes as 0xE9 and
            // characters above U+00FF lose their high byte.
            int nIdLen = 0;
            if(taskId != null) {
                if (taskId.Length > 16)
                    nIdLen = 16;
                else
                    nIdLen = taskId.Length;
            }
            // The id field is 16 bytes long whatever the id's length; positions past the id are
            // not written by this method.
            Command oCmd = new Command(CLA_PTDEVICE, INS_SELECTTASK, 16);
            for(int i=0; i<nIdLen; i++)
                oCmd.Params[i] = (byte)taskId[i];
            #endregion

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Get task count.
        /// </summary>
        /// <returns>task count</returns>
        public int GetTaskCount()
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETTASKCNT, 0);

            Response oResponse = ExecuteCmd(oCmd);
            // Here the length test sits in the same condition as the error code test and comes
            // after it, the reverse of GetRecordCount's order.
            if (oResponse.ErrorCode != Command.CMDERR_OK ||
                oResponse.ParamsLen < 4)
                throw new DeviceException(oResponse.ErrorCode);

            // The four reply bytes are little-endian. This expression is repeated in AddTask and
            // EndTasks.
            return oResponse.Params[0] + oResponse.Params[1] * 256 + 
                oResponse.Params[2] * 256 * 256 + oResponse.Params[3] * 256 * 256 * 256;
        }

        /// <summary>
        /// Get task info.
        /// </summary>
        /// <param name="index">index of task</param>
        /// <param name="taskId">id of task</param>
        /// <param name="repeatMode">repeat times of task</param>
        /// <param name="taskName">task name</param>
        public void GetTask(int index, out string taskId, out byte repeatMode, out string taskName)
        {
            // The reply is read as a fixed block. Bytes 0-15 hold the id, byte 16 the repeat mode,
            // and byte 17 is skipped. Bytes 18 onward hold up to 15 name characters of two bytes
            // each, low byte first, so 41 00 42 00 gives "AB".
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETTASKINFO, 4);

            oCmd.Params[0] = (byte)index;
            oCmd.Params[1] = (byte)(index >> 8);
            oCmd.Params[2] = (byte)(index >> 16);
            oCmd.Params[3] = (byte)(index >> 24);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
            if (oResponse.ParamsLen < 32)
                throw new DeviceException(oResponse.ErrorCode);

            System.Text.StringBuilder oBuilder = new System.Text.StringBuilder();
            int i;
            for (i = 0; i < 16; i++)
            {
                if (oResponse.Params[i] == 0)
                    break;
                oBuilder.Append((char)oResponse.Params[i]);
            }

            taskId = oBuilder.ToString();
            repeatMode = oResponse.Params[16];
            oBuilder = new System.Text.StringBuilder();
            // The name ends at the first zero code unit or after 15 characters, matching the 15
            // slots AddTask writes.
            for (i = 0; i < 15; i++)
            {
                char wch = (char)(oResponse.Params[18 + i * 2] + oResponse.Params[19 + i * 2] * 256);
                if (wch == 0)
                    break;
                oBuilder.Append(wch);
            }
            taskName = oBuilder.ToString();
        }

        /// <summary>
        /// Get keyboard output suffix. enable or disable.
        /// </summary>
        /// <param name="suffix"></param>
        /// <returns></returns>
        public bool GetKBSuffix(out char suffix)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_GETKBSUFFIX, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
            if (oResponse.ParamsLen < 2)
                throw new DeviceException(oResponse.ErrorCode);

            // Byte 0 is the enable flag, with any nonzero value meaning enabled; byte 1 is still
            // returned as the suffix when the flag is zero.
            suffix = (char)oResponse.Params[1];
            if (oResponse.Params[0] == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Enable keyboard output, with 'suffix' char
        /// </summary>
        /// <param name="suffix">suffix for keyboard output scanned tags</param>
        public void EnableKB(char suffix)
        {
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETKBSUFFIX, 2);
            oCmd.Params[0] = 1;
            // Only the low byte of suffix is sent, so characters above U+00FF are truncated;
            // GetKBSuffix reads it back as a single byte.
            oCmd.Params[1] = (byte)suffix;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Disable keyboard put
        /// </summary>
        public void DisableKB()
        {
            // Sends the same two-byte block as EnableKB, with both the flag and the suffix zero.
            Command oCmd = new Command(CLA_PTDEVICE, INS_SETKBSUFFIX, 2);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = 0;

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Start edit tasks.
        /// </summary>
        public void StartTasks()
        {
            // Sends no parameters. StartTasks, AddTask and EndTasks are separate commands, and
            // this class keeps no state about task editing, so only the device tracks whether
            // editing is open.
            Command oCmd = new Command(CLA_PTDEVICE, INS_STARTTASKS, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
        }

        /// <summary>
        /// Add a task
        /// </summary>
        /// <param name="taskId">task id to insert</param>
        /// <param name="repeatMode">repeat times</param>
        /// <param name="taskName">task name</param>
        /// <returns>task index</returns>
        public int AddTask(string taskId, byte repeatMode, string taskName)
        {
            // A 48-byte block in the layout GetTask reads: 16 id bytes, the repeat byte, a zero
            // byte, then 15 two-byte name characters.
            Command oCmd = new Command(CLA_PTDEVICE, INS_ADDTASK, 16 + 1 + 1 + 15 * 2);

            int nIdLen;
            // taskId must not be null here, unlike in SelectTask; longer ids are cut to 16
            // characters, each sent as its low byte.
            if (taskId.Length > 16)
                nIdLen = 16;
            else
                nIdLen = taskId.Length;

            // set params
            for (int i = 0; i < nIdLen; i++)
                oCmd.Params[i] = (byte)taskId[i];

            oCmd.Params[16] = repeatMode;
            oCmd.Params[17] = 0;

            // Each name character is written low byte then high byte, for up to 15 characters, so
            // "Ab" becomes 41 00 62 00 at offsets 18-21; characters past the fifteenth are
            // dropped.
            int nNameLen = 0;
            int nOffset = 18;
            while (nNameLen < taskName.Length && nNameLen < 15)
            {
                oCmd.Params[nOffset] = (byte)taskName[nNameLen];
                oCmd.Params[nOffset+1] = (byte)(taskName[nNameLen]>>8);
                nNameLen++;
                nOffset+=2;
            }

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
            if (oResponse.ParamsLen < 4)
                throw new DeviceException(oResponse.ErrorCode);

            return  oResponse.Params[0] + oResponse.Params[1] * 256 +
                oResponse.Params[2] * 256 * 256 + oResponse.Params[3] * 256 * 256 * 256;
        }

        /// <summary>
        /// End edit tasks.
        /// </summary>
        /// <returns></returns>
        public int EndTasks()
        {
            // Sends no parameters and returns the four reply bytes read little-endian; a reply
            // shorter than four bytes throws with the reply's error code.
            Command oCmd = new Command(CLA_PTDEVICE, INS_ENDTASKS, 0);

            Response oResponse = ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != Command.CMDERR_OK)
                throw new DeviceException(oResponse.ErrorCode);
            if (oResponse.ParamsLen < 4)
                throw new DeviceException(oResponse.ErrorCode);

            return oResponse.Params[0] + oResponse.Params[1] * 256 +
                oResponse.Params[2] * 256 * 256 + oResponse.Params[3] * 256 * 256 * 256;
        }
        #endregion

        #region PT monitor
        /// <summary>
        /// monitor for text message & scan tag
        /// </summary>
        public class Monitor : MonitorBase
        {

            #region new delegates
            /// <summary>
            /// Handler signatures for the two events; the raise methods below also use them to wrap
            /// themselves for Invoke.
            /// </summary>
            public delegate void TextDelegate(MonitorBase oSrc, string strLine);
            public delegate void RecordDelegate(MonitorBase oSrc, ScanRecord oTagData);
            #endregion

            #region new events & event dispatchers

            // only used to save delegate handles
            private TextDelegate _TextNotify;
            private RecordDelegate _RecordNotify;

            /// <summary>
            /// Text monitor event
            /// </summary>
            public event TextDelegate TextNotify
            {
                // The explicit accessors forward to the private delegate fields, which the raise
                // methods read directly.
                add
                {
                    _TextNotify += value;
                }
                remove
                {
                    _TextNotify -= value;
                }
            }

            public event RecordDelegate RecordNotify
            {
                add
                {
                    _RecordNotify += value;
                }
                remove
                {
                    _RecordNotify -= value;
                }
            }

            /// <summary>
            /// When m_OwnerUI is set and the call comes from another thread, the method invokes
            /// itself through m_OwnerUI with the same arguments. On that second pass InvokeRequired
            /// is false, so handlers run on the owner's thread. With no owner they run on the
            /// monitor thread, and with no subscribers nothing happens.
            /// </summary>
            protected void RecordNotifyRaise(MonitorBase oMonitor, ScanRecord oRecord)
            {
                if (this.m_OwnerUI != null && m_OwnerUI.InvokeRequired)
                {
                    m_OwnerUI.Invoke(new RecordDelegate(RecordNotifyRaise), new object[] { oMonitor, oRecord });
                }
                else if (_RecordNotify != null)
                {
                    _RecordNotify(oMonitor, oRecord);
                }
            }

            /// <summary>
            /// Same marshalling as RecordNotifyRaise, applied to text lines.
            /// </summary>
            protected void TextNotifyRaise(MonitorBase oMonitor, string strText)
            {
                if (this.m_OwnerUI != null && m_OwnerUI.InvokeRequired)
                {
                    m_OwnerUI.Invoke(new TextDelegate(TextNotifyRaise), new object[] { oMonitor, strText });
                }
                else if (_TextNotify != null)
                {
                    _TextNotify(oMonitor, strText);
                }
            }
            #endregion


            /// <summary>
            /// TTFMonitor passes the device's SerialPort here, so that class has to be usable as an
            /// IBytePort.
            /// </summary>
            public Monitor(IBytePort oPort) : base(oPort) { }

            /// <summary>
            /// Overrided Monitor function
            /// </summary>
            /// <threadsafe/>
            protected override void MonitorFunction()
            {
                // Builds lines from single bytes: ':' starts a line and clears anything collected,
                // later bytes are collected, and '\r' ends the line. For the input ":FDXB=0102\r"
                // the text event gets "FDXB=0102" and the record event gets an FDXBRecord from
                // ParseTTF. Bytes before the first ':' are dropped.
                System.Text.StringBuilder strRecv = new System.Text.StringBuilder(256);
                int c;
                ScanRecord oTagData;

                bool bCapturing = false;
                // The port stays locked for the whole loop, which has no exit of its own, so other
                // code that locks the same port object waits for as long as the loop runs.
                lock (this.Port)
                {
                    while (true)
                    {
                        #region read data
                        // A negative value means no byte was read, and the loop tries again at
                        // once.
                        if ((c = Port.ReadByte()) < 0)
                            continue;
                        #endregion

                        switch ((char)c)
                        {
                            #region escape word
                            case '\r':
                                // An empty line is skipped without resetting bCapturing, so ":\r"
                                // leaves capture on and the next bytes are still collected.
                                if(strRecv.Length == 0)
                                    continue;

                                // Text listeners get every non-empty line before any record is
                                // parsed from it.
                                TextNotifyRaise(this, strRecv.ToString());

                                // ParseTTF expects "TYPE=HEX". A line with no '=' gives null
                                // and raises the text event alone.
                                oTagData = ScanRecord.ParseTTF(strRecv.ToString());
                                if (oTagData != null)
                                    RecordNotifyRaise(this, oTagData);

                                // Clearing the buffer and turning capture off means bytes after
                                // '\r', such as '\n', are ignored until the next ':'.
                                strRecv.Remove(0, strRecv.Length);
                                bCapturing = false;
                                break;
                            // A ':' inside a line also restarts it and discards what was
                            // collected, so ":AB:CD\r" yields "CD".
                            case ':':
                                strRecv.Remove(0, strRecv.Length);
                                bCapturing = true;
                                break;
                            #endregion
                            default:
                                #region data parsing
                                if (bCapturing)
                                    strRecv.Append((char)c);
                                #endregion
                                break;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
