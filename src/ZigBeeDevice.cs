/*
 * Issues ZigBee management and radio commands through Device.ExecuteCmd. Each method builds a
 * Command with class 0x51, an instruction code and a parameter count, fills the parameters with
 * multi-byte values low byte first, and executes it. Any error code other than SUCCESS raises a
 * DeviceException, and reply bytes are then copied or decoded from the response Params. The two
 * radio send methods use ZigbeeMessageMake to build an APS header and payload, then place them
 * after the two node-id bytes.
 */
using System;

namespace DeviceSDK
{
    public class ZigBeeDevice : Device
    {
        //利用APS发送的数据，用于发送ZigBee的一些配置信息。
        internal const Byte CLA_ZIGBEE = 0x51;//ZigBee消息类型CLA，

        internal const Byte INS_GET_CAPTION = 0x00;//获取设备信息
        internal const Byte INS_SET_SYSPARMS = 0x01;//设置网络参数信息
        internal const Byte INS_GET_SYSPARMS = 0x02;//获取网络参数信息
        internal const Byte INS_EUI2NODEID = 0x03;//EUI到节点的id转换
        internal const Byte INS_SEND_UNICAST = 0x04;//发送单播包
        internal const Byte INS_SEND_BROADCAST = 0x05;//发送广播包
        internal const Byte INS_NODEID2EUI = 0x06;//节点id到EUI转换
        internal const Byte INS_SWITCH_NET = 0x07;//切换网络协议
        internal const Byte INS_GET_CURRENT_SYSPARMS = 0x08;//获取实时的网络参数信息
        internal const Byte INS_GET_NODE_COUNT = 0x09;//获取节点数量
        internal const Byte INS_GET_NODE_INFO = 0x0A;//获取节点
        internal const Byte INS_CLEAR_NODE_LIST = 0x0B;//清除节点列表

        /// <summary>
        /// Passed to SetApsFrame to choose unicast or broadcast addressing in the APS header.
        /// </summary>
        internal const UInt16 UNICAST_GROUP_ID = 0x0000;//单播
        internal const UInt16 BROADCAST_GROUP_ID = 0x1111;//广播

        /// <summary>
        /// Creates the device without attaching a port.
        /// </summary>
        public ZigBeeDevice()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="oPort">端口</param>
        public ZigBeeDevice(IPacketPort oPort)
            : base(oPort)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strPort">串口或HID端口的名称</param>
        /// <param name="nBaud">
        /// 波特率，如果是HID则被忽略。
        /// </param>
        public ZigBeeDevice(String strPort, Int32 nBaud)
        {
            IPacketPort oPort;
            // Only the exact names "usb" or "hid", in any case, select HIDPort, and nBaud is then
            // ignored. A name such as "HID1" goes to SerialPort.
            if (strPort.ToLower() == "usb" || strPort.ToLower() == "hid")
            {
                oPort = new HIDPort();
            }
            else
            {
                oPort = new SerialPort(strPort);
                SerialPort oSerialPort = oPort as SerialPort;
                oSerialPort.Baud = nBaud;
                // SerialPort.Open resets the timeout to 2000, so this 3000 lasts only until the
                // port is opened.
                oSerialPort.Timeout = 3000;
            }
            this.Attach(oPort);
        }


        /// <summary>
        /// 获取设备制造商属性
        /// </summary>
        /// <param name="cap_index">
        /// 获取设备属性的类型:
        /// ASCII 格式
        /// 0x10,constructor
        /// 0x11,Model
        /// 0x12,modules
        /// 0x13,Card SN
        /// 0x14,device_sn
        /// 0x15,FW ID
        /// 0x16,FW Ver
        /// 0x17,Hardware ID
        /// 0x18,Hardware Version
        /// 0x19,Device Descriptors
        /// 0x1a,OEM
        /// 0x1b,OEM Information
        /// 0x1c,SDK ver
        /// 0x1d,Product lever
        /// 0x1e,device short SN
        /// 
        /// </param>
        public void Get_CAPTION(Byte cap_index, out Byte[] ret, out Byte ret_lenth)
        {
            // The single parameter byte is the caption index, such as 0x11 for Model.
            Command oCmd = new Command(CLA_ZIGBEE, INS_GET_CAPTION, 1);

            oCmd.Params[0] = cap_index;
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // An empty reply raises a DeviceException built from the same ErrorCode.
            if (oResp.ParamsLen < 1)
                throw new DeviceException(oResp.ErrorCode);

            // The length is cast to a byte, so a reply longer than 255 wraps; for example, 300
            // becomes 44.
            ret_lenth = (Byte)oResp.ParamsLen;
            ret = new Byte[ret_lenth];
            for (int i = 0; i < ret_lenth; i++)
            {
                ret[i] = oResp.Params[i];
            }


        }

        /// <summary>
        /// 设置系统参数
        /// </summary>
        /// <param name="networkparms">网络参数</param>
        /// <param name="dat_len">网络参数长度</param>
        public void SetSystemParms(Byte[] networkparms, Byte dat_len)
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_SET_SYSPARMS, dat_len);
            // networkparms must hold at least dat_len bytes.
            for (int i = 0; i < dat_len; i++)
            {
                oCmd.Params[i] = networkparms[i];
            }

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="ret">网络参数</param>
        /// <param name="ret_lenth">网络参数长度</param>
        public void GetSystemParms(out Byte[] ret, out Byte ret_lenth)
        {

            Command oCmd = new Command(CLA_ZIGBEE, INS_GET_SYSPARMS, 0);

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // Replies shorter than 48 bytes are rejected; longer ones are copied whole.
            if (oResp.ParamsLen < 48)
                throw new DeviceException(oResp.ErrorCode);

            ret_lenth = (Byte)oResp.ParamsLen;
            ret = new Byte[ret_lenth];
            for (int i = 0; i < ret_lenth; i++)
            {
                ret[i] = oResp.Params[i];
            }

        }

        /// <summary>
        /// 获取当前系统参数
        /// </summary>
        /// <param name="ret">网络参数</param>
        /// <param name="ret_lenth">网络参数长度</param>
        public void GetCurrentSystemParms(out Byte[] ret, out Byte ret_lenth)
        {

            Command oCmd = new Command(CLA_ZIGBEE, INS_GET_CURRENT_SYSPARMS, 0);

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // Uses the same 48-byte minimum as GetSystemParms.
            if (oResp.ParamsLen < 48)
                throw new DeviceException(oResp.ErrorCode);

            ret_lenth = (Byte)oResp.ParamsLen;
            ret = new Byte[ret_lenth];
            for (int i = 0; i < ret_lenth; i++)
            {
                ret[i] = oResp.Params[i];
            }

        }


        /// <summary>
        /// 从EUI得到Nodeid
        /// </summary>
        /// <param name="EUI">长度为8的byte数组</param>
        /// <returns>Node ID</returns>
        public UInt16 EUI2NodeID(Byte[] EUI)
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_EUI2NODEID, 8);
            // EUI must hold at least 8 bytes; only the first 8 are sent.
            for (int i = 0; i < 8; i++)
            {
                oCmd.Params[i] = EUI[i];
            }

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // The node id is little-endian: bytes 0x34, 0x12 give 0x1234.
            return (UInt16)(oResp.Params[0] + oResp.Params[1] * 256);

        }


        /// <summary>
        /// 从Nodeid得到EUI
        /// </summary>
        /// <param name="nodeid">网络ID</param>
        /// <returns>EUI</returns>
        public Byte[] NodeID2EUI(UInt16 nodeid)
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_NODEID2EUI, 2);
            // Sent low byte first, matching how EUI2NodeID decodes replies.
            oCmd.Params[0] = (Byte)nodeid;
            oCmd.Params[1] = (Byte)(nodeid >> 8);

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // The reply must be exactly 8 bytes long.
            if (oResp.Params.Length != 8)
                throw new DeviceException(oResp.ErrorCode);

            Byte[] EUI = new Byte[8];
            for (int i = 0; i < 8; i++)
            {
                EUI[i] = oResp.Params[i];
            }

            return EUI;
        }

        /// <summary>
        /// 获取节点数量
        /// </summary>
        /// <returns>节点数量</returns>
        public UInt32 GetNodeCount()
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_GET_NODE_COUNT, 0);

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            if (oResp.Params.Length < 4)
                throw new DeviceException(oResp.ErrorCode);

            // The reply must have at least four bytes, but only byte 0 becomes the count, so the
            // result is at most 255.
            return oResp.Params[0];
        }

        /// <summary>
        /// 获取当前节点信息
        /// </summary>
        /// <param name="index">当前节点列表中的0:1~255</param>
        /// <param name="type">信息保留</param>
        /// <param name="nodeId">信息保留</param>
        /// <param name="eui64">EUI</param>
        public void GetNodeInfo(UInt32 index, Byte[] eui64, out Byte type, out UInt16 nodeId)
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_GET_NODE_INFO, 4);


            // Only the low byte of index is sent, so 256 becomes 0; the other three bytes are
            // always zero.
            oCmd.Params[0] = (byte)index;
            oCmd.Params[1] = 0;
            oCmd.Params[2] = 0;
            oCmd.Params[3] = 0;

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);
            if (oResp.Params.Length < 12)
                throw new DeviceException(oResp.ErrorCode);

            // Reply layout: bytes 0-7 hold the EUI, byte 8 the type, and bytes 10-11 the
            // little-endian node id, with byte 9 not read. eui64 must be allocated by the caller
            // with at least 8 bytes.
            Array.Copy(oResp.Params, eui64, 8);
            type = oResp.Params[8];
            nodeId = (UInt16)(oResp.Params[10] + oResp.Params[11] * 256);
            //d延时时间暂时不返回
        }

        /// <summary>
        /// 清除当前节点列表
        /// </summary>
        public void ClearNodeList()
        {
            Command oCmd = new Command(CLA_ZIGBEE, INS_CLEAR_NODE_LIST, 0);

            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);
        }



        /// <summary>
        /// 发送无线透传数据包，并收取应答
        /// </summary>
        /// <param name="nodeid">网络地址</param>
        /// <param name="clustID"> 下一次发送clusterID</param>
        /// <param name="srcEndPoint">当前主机源终端节点endpoint</param>
        /// <param name="destEndPoint">下一个服务器/或者终端节点endpoint</param>
        /// <param name="INS_index">命令属性</param>
        /// <param name="dat">发送数据数组</param>
        /// <param name="dat_len">发送数据的长度  最大为71 字节</param>
        /// <param name="ret">返回接收到数据的命令属性</param>
        /// <param name="ret_len">返回接收到数据的长度 </param>
        public void Send_Radio_Unicast(UInt16 nodeid, UInt16 clustID, Byte srcEndPoint, Byte destEndPoint, Byte INS_index, Byte[] dat, Int16 dat_len, out Byte[] ret, out Int16 ret_len)
        {
            ZigbeeMessage.ZigbeeMessageMake oZigbeeMessageMake = new ZigbeeMessage.ZigbeeMessageMake();
            
            //利用APS发送ZigBee相关数据
            Byte[] headData;
            Byte headData_len;
            // UNICAST_GROUP_ID (0) selects unicast in the APS header.
            oZigbeeMessageMake.SetApsFrame(clustID, srcEndPoint, destEndPoint, UNICAST_GROUP_ID, out headData, out headData_len);
            Byte[] payloadData;
            Int16 payloadData_len;
            oZigbeeMessageMake.makeApsFramePayload(out payloadData, out payloadData_len, true, false, 1, INS_index, 0, dat, dat_len);
            //组合
            Command oCmd = new Command(CLA_ZIGBEE, INS_SEND_UNICAST, (Int16)(2 + headData_len + payloadData_len));
            // Params layout is the node id in bytes 0-1, then the header, then the payload; an
            // 8-byte header and 20-byte payload give 2 + 8 + 20 = 30 parameters.
            oCmd.Params[0] = (Byte)nodeid;
            oCmd.Params[1] = (Byte)(nodeid >> 8) ;
            for (Int32 i = 0; i < headData_len; i++)
            {
                oCmd.Params[2+i] = headData[i];
            }
            for (Int32 i = 0; i < payloadData_len; i++)
            {
                oCmd.Params[2 + headData_len + i] = payloadData[i];
            }
            //从设备获取应答数据
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // The whole reply is returned; its length is cast to Int16.
            ret_len = (Int16)oResp.ParamsLen;
            ret = new Byte[ret_len];
            for (Int32 i = 0; i < ret_len; i++)
            {
                ret[i] = oResp.Params[i];
            }

            return;
        }

        /// <summary>
        /// 发送ZIGBEE广播包
        /// </summary>
        /// <param name="nodeid">网络地址</param>
        /// <param name="clustID"> 下一次发送clusterID</param>
        /// <param name="srcEndPoint">当前主机源终端节点endpoint</param>
        /// <param name="destEndPoint">下一个服务器/或者终端节点endpoint</param>
        /// <param name="INS_index">命令属性/cla再实现，可以多次调用某个cla实现</param>
        /// <param name="dat">发送数据数组</param>
        /// <param name="dat_len">发送数据的长度  最大为71 字节</param>
        /// <param name="ret">返回接收到数据的命令属性</param>
        /// <param name="ret_len">返回接收到数据的长度 </param>
        public void Send_Radio_Broadcast(UInt16 nodeid, UInt16 clustID, Byte srcEndPoint, Byte destEndPoint, Byte INS_index, Byte[] dat, Int16 dat_len, out Byte[] ret, out Int16 ret_len)
        {
            ZigbeeMessage.ZigbeeMessageMake oZigbeeMessageMake = new ZigbeeMessage.ZigbeeMessageMake();

            //利用APS发送ZigBee相关数据
            Byte[] headData;
            Byte headData_len;
            // Same layout as the unicast send, but the header carries BROADCAST_GROUP_ID (0x1111),
            // and the node id is still sent in the first two parameters.
            oZigbeeMessageMake.SetApsFrame(clustID, srcEndPoint, destEndPoint, BROADCAST_GROUP_ID, out headData, out headData_len);
            Byte[] payloadData;
            Int16 payloadData_len;
            oZigbeeMessageMake.makeApsFramePayload(out payloadData, out payloadData_len, true, false, 1, INS_index, 0, dat, dat_len);

            //组合
            Command oCmd = new Command(CLA_ZIGBEE, INS_SEND_BROADCAST, (Int16)(2 + headData_len + payloadData_len));
            // Low byte first, as in the unicast send.
            oCmd.Params[0] = (Byte)nodeid;
            oCmd.Params[1] = (Byte)(nodeid >> 8);
            for (Int32 i = 0; i < headData_len; i++)
            {
                oCmd.Params[2 + i] = headData[i];
            }
            for (Int32 i = 0; i < payloadData_len; i++)
            {
                oCmd.Params[2 + headData_len + i] = payloadData[i];
            }
            
            //从设备获取应答数据
            Response oResp = ExecuteCmd(oCmd);
            if (oResp.ErrorCode != DeviceErrors.SUCCESS)
                throw new DeviceException(oResp.ErrorCode);

            // The whole reply is copied as in the unicast send.
            ret_len = (Int16)oResp.ParamsLen;
            ret = new Byte[ret_len];
            for (Int32 i = 0; i < ret_len; i++)
            {
                ret[i] = oResp.Params[i];
            }

            return;
        }
    }
}
