/*
 * Builds outgoing byte frames. SetApsFrame encodes an 11-byte application header from a cluster
 * ID, two endpoints and a group ID, each 16-bit field low byte first. makeApsFramePayload wraps a
 * command and its payload in a five-byte header and appends a CRC-8 computed through the lookup
 * table. The two methods don't call each other, so the caller combines their outputs. The only
 * state kept between calls is apsFrame, which each SetApsFrame call overwrites in full.
 */
namespace ZigbeeMessage
{
    public class ZigbeeMessageMake
    {
       
        
        #region define
        internal const ushort           APS_MAXMSGLEN          = 256;
        /// <summary>
        /// Same count as the header bytes makeApsFramePayload writes (control, frame_no, cmd,
        /// err_code, param_len) before the payload.
        /// </summary>
        internal const byte             FRAMHEAD_SIZE          = 5;
        internal const byte             APSFRAM_SIZE           = 13;
        internal const byte             UART_PARAM_MAX_LEN     = 252;
        internal const byte             CRC_PRESET             = 0xff;
        internal const ushort           PROFILE_ID              = 0xC266;
        internal const ushort           SINK_NodeID             = 0x0000;  


        public struct SYSTEMPARAM
        {
            public byte[] AID;
            public byte[] PassWord;
            public EmberNetworkParameters NetworkParameters;
            public uint reserved;
        }

        public struct EmberNetworkParameters
        {
            public byte[]  extendedPanId;
            public  ushort panId;
            public char radioTxPower;
            public byte radioChannel;
            public byte joinMethod;
            public ushort nwkManagerId;
            public byte nwkUpdateId;
            public uint channels;
        }

        public struct EmberApsFrame
        {
            public ushort profileId;
            public ushort clusterId;
            public byte sourceEndpoint;
            public byte destinationEndpoint;
            public ushort options;
            public ushort groupId;
            public byte sequence;
        }

        /// <summary>
        /// Field order is the byte order makeApsFramePayload writes into destbuf[0..4].
        /// </summary>
        public struct FRAMHEAD
        {
            public byte control;
            public byte frame_no;
            public byte cmd;
            public byte err_code;
            public byte param_len;
        }

        public struct FRAMPACKET
        {
            public FRAMHEAD frm_head;
            public byte[] param;
        }


        #endregion  //end define
        #region private variables defines
        private EmberApsFrame apsFrame;
        /// <summary>
        /// Indexed by NextCRC8 with (running CRC XOR data byte); all 256 entries are needed because
        /// the index covers every byte value.
        /// </summary>
        internal byte[] CRC8TABLE = new byte[]{
            0, 29, 58, 39, 116, 105, 78, 83, 
            232, 245, 210, 207, 156, 129, 166, 187, 
            205, 208, 247, 234, 185, 164, 131, 158, 
            37, 56, 31, 2, 81, 76, 107, 118, 
            135, 154, 189, 160, 243, 238, 201, 212, 
            111, 114, 85, 72, 27, 6, 33, 60, 
            74, 87, 112, 109, 62, 35, 4, 25, 
            162, 191, 152, 133, 214, 203, 236, 241, 
            19, 14, 41, 52, 103, 122, 93, 64, 
            251, 230, 193, 220, 143, 146, 181, 168, 
            222, 195, 228, 249, 170, 183, 144, 141, 
            54, 43, 12, 17, 66, 95, 120, 101, 
            148, 137, 174, 179, 224, 253, 218, 199, 
            124, 97, 70, 91, 8, 21, 50, 47, 
            89, 68, 99, 126, 45, 48, 23, 10, 
            177, 172, 139, 150, 197, 216, 255, 226, 
            38, 59, 28, 1, 82, 79, 104, 117, 
            206, 211, 244, 233, 186, 167, 128, 157, 
            235, 246, 209, 204, 159, 130, 165, 184, 
            3, 30, 57, 36, 119, 106, 77, 80, 
            161, 188, 155, 134, 213, 200, 239, 242, 
            73, 84, 115, 110, 61, 32, 7, 26, 
            108, 113, 86, 75, 24, 5, 34, 63, 
            132, 153, 190, 163, 240, 237, 202, 215, 
            53, 40, 15, 18, 65, 92, 123, 102, 
            221, 192, 231, 250, 169, 180, 147, 142, 
            248, 229, 194, 223, 140, 145, 182, 171, 
            16, 13, 42, 55, 100, 121, 94, 67, 
            178, 175, 136, 149, 198, 219, 252, 225, 
            90, 71, 96, 125, 46, 51, 20, 9, 
            127, 98, 69, 88, 11, 22, 49, 44, 
            151, 138, 173, 176, 227, 254, 217, 196};

        #endregion
        #region private functions defines

        /// <summary>
        /// One table step of the CRC: the result becomes the running value fed in with the next
        /// data byte.
        /// </summary>
        byte NextCRC8(byte curCrc, byte val)
        {
            return CRC8TABLE[(byte)( curCrc ^ val)];
        }

        //计算CRC8

        byte crc8_byte_calc(byte preset, byte[] pDataBuf,byte Length)
        {
            // Length is a byte, so at most 255 bytes are covered; makeApsFramePayload passes at
            // most 233 + 5 = 238. With Length 0 the preset is returned unchanged.
            byte i;
            byte val = preset;
            for (i = 0; i < Length; ++i)
            {
                val = NextCRC8(val, pDataBuf[i]);
            }
            return val;
        }
        #endregion

        /// <summary>
        /// 设置目的节点的应用层数据包头
        /// </summary>
        /// <param name="clustID">数据包的聚类ID</param>
        /// <param name="srcEndPoint">FIFI模块EndPoint</param>
        /// <param name="destEndPoint">目的节点EndPoint</param>
        /// <param name="groutID">数据包的组ID</param>
        /// <param name="apsdestbuf">数据包的返回数组</param>
        /// <param name="apsdestlen">数据包的返回数组的长度</param>
        public void SetApsFrame(ushort clustID, byte srcEndPoint, byte destEndPoint, ushort groutID, out byte[] apsdestbuf, out byte apsdestlen)
        {
            // The struct is filled and then serialised field by field; sequence is always 0 here.
            apsFrame.profileId            = PROFILE_ID;
            apsFrame.clusterId          = clustID;
            apsFrame.sourceEndpoint     = srcEndPoint;
            apsFrame.destinationEndpoint= destEndPoint;
            apsFrame.options            = 0x0440;        //目前数据包是单播
            apsFrame.groupId            = groutID;
            apsFrame.sequence           = 0;
            // Layout: [0..1] profile, [2..3] cluster, [4] source endpoint, [5] destination
            // endpoint, [6..7] options, [8..9] group, [10] sequence. Example: clustID 0x1234 gives
            // bytes [2]=0x34, [3]=0x12.
            apsdestlen = 11;
            apsdestbuf = new byte[11];
            apsdestbuf[0] = (byte)(apsFrame.profileId & 0x00FF);
            apsdestbuf[1] = (byte)(apsFrame.profileId >> 8);
            apsdestbuf[2] = (byte)(apsFrame.clusterId & 0x00FF);
            apsdestbuf[3] = (byte)(apsFrame.clusterId >> 8);
            apsdestbuf[4] = apsFrame.sourceEndpoint;
            apsdestbuf[5] = apsFrame.destinationEndpoint;
            apsdestbuf[6] = (byte)(apsFrame.options & 0x00FF);
            apsdestbuf[7] = (byte)(apsFrame.options >> 8);
            apsdestbuf[8] = (byte)(apsFrame.groupId & 0x00FF);
            apsdestbuf[9] = (byte)(apsFrame.groupId >> 8);
            apsdestbuf[10] = apsFrame.sequence;
        }

        public void makeApsFramePayload(out byte[] destbuf, out short destlen, bool dir,bool disable_resp, byte frame_no, byte cmd , byte err, byte[] raw_data , short raw_datalen)
        {
            byte dataLen = 0;
            byte dirCtl = 0;
            byte rspCtl = 0;
            FRAMPACKET myPacket = new FRAMPACKET();
            // 251 bytes, enough for the clamped payload plus the CRC byte stored at
            // param[dataLen].
            myPacket.param = new byte[UART_PARAM_MAX_LEN-1];
            //整理AsciiHexData的长度      
            dataLen = (raw_datalen < UART_PARAM_MAX_LEN - 19)   ? (byte)(raw_datalen) : (byte)(UART_PARAM_MAX_LEN - 19);
            dirCtl = dir           ? (byte)0x08   :   (byte)0x00;      //和FIFI正确对应

            rspCtl = disable_resp  ? (byte)0x10   :   (byte)0x00;
            //对帧头进行初始化
            myPacket.frm_head.control       = (byte)((0x01|dirCtl|rspCtl) & 0x1b);
            myPacket.frm_head.frame_no      = frame_no;
            myPacket.frm_head.cmd           = cmd;
            // The header error code is always written as 0.
            myPacket.frm_head.err_code      = 0x00; 
            myPacket.frm_head.param_len     = dataLen; 
            
            //进行载荷参数的拷贝
            if (dataLen!=0)
            for (ushort i = 0; i < dataLen; i++)
                myPacket.param[i] = raw_data[i];
            // Five header bytes, dataLen payload bytes and one CRC byte. Example: dataLen 3 gives
            // a 9-byte frame.
            destbuf = new byte[dataLen+6];
            //对帧头进行初始化
            destbuf[0]       = myPacket.frm_head.control;
            destbuf[1]     = myPacket.frm_head.frame_no;
            destbuf[2]           = myPacket.frm_head.cmd;
            destbuf[3]      = myPacket.frm_head.err_code;
            destbuf[4]     = myPacket.frm_head.param_len;
            //进行载荷参数的拷贝
            if (dataLen!=0)
            {
                for (int i = 0; i < dataLen; i++)
                {
                    // raw_data must hold at least dataLen bytes, or this copy throws
                    // IndexOutOfRangeException.
                    destbuf[i + 5] = raw_data[i];
                }
            }
            //计算出整个帧的CRC，在帧模型的最后
            myPacket.param[dataLen] = crc8_byte_calc( CRC_PRESET,destbuf, (byte)(dataLen + 5));
            
            // The CRC covers the header and payload (every byte before it), starts from preset
            // 0xff, and is placed last. For dataLen 3 it covers bytes 0..7 and is stored at index
            // 8.
            destbuf[dataLen + 5] = myPacket.param[dataLen];
            
      
            // Always one more than the CRC span, matching destbuf.Length.
            destlen = (short)(dataLen+6);

           
        }

    }
}
