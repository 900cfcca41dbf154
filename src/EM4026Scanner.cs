/*
 * Drives EM4026 tag scanning on a reader through the inherited m_oDevice. Each operation builds a
 * Command with class 0x11, instruction 0x05 and parameters 0, the tag type 0xe2 and a
 * sub-instruction, then runs it with ExecuteCmd. A non-zero response code becomes a
 * DeviceException carrying that code. GetCount and GetTag also check the response length before
 * reading it, raising ERRCODE_PROTOCOL_RSP when it is short.
 */
using DeviceSDK;
using System;

namespace DeviceSDK
{
    /// <summary>
    /// EM4026电子标签扫描器
    /// </summary>
    public class EM4026Scanner:TTFTag
    {
        private const byte ICC_TYPE_EM4026 = 0xe2;
        private const byte INS_EM4026_START = 0x00;
        private const byte INS_EM4026_STOP = 0x01;
        private const byte INS_EM4026_GETCOUNT = 0x02;
        private const byte INS_EM4026_GETTAG = 0x03;
        private const byte INS_EM4026_CLEAR = 0x05;

		public EM4026Scanner(Device oReader):base(oReader){}

        /// <summary>
        /// 开启扫描
        /// </summary>
        public void Start(){
            Start(false);
        }
        
        /// <summary>
        /// 开启扫描
        /// </summary>
        /// <param name="bSwitchOff">关闭能量场</param>
        public void Start(bool bSwitchOff)
        {
            // The fourth parameter is the field option; Params starts zeroed, so the OR leaves it
            // 1 when bSwitchOff is set, and the else branch keeps it 0.
            Command oCmd = new Command(0x11, 0x05, 4);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = ICC_TYPE_EM4026;
            oCmd.Params[2] = INS_EM4026_START;
            if (bSwitchOff)
            {
                oCmd.Params[3] |= 0x01;
            }
            else
            {
                oCmd.Params[3] = 0;
            }
            Response oRsp = m_oDevice.ExecuteCmd(oCmd);

            if (oRsp.ErrorCode != 0) { throw new DeviceException(oRsp.ErrorCode); }
        }

        /// <summary>
        /// 停止扫描
        /// </summary>
		public void Stop()
        {
            // Stop, Clear and GetCount send only the three common parameters, so the command
            // length is 3.
            Command oCmd = new Command(0x11, 0x05, 3);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = ICC_TYPE_EM4026;
            oCmd.Params[2] = INS_EM4026_STOP;

            Response oRsp = m_oDevice.ExecuteCmd(oCmd);

            if (oRsp.ErrorCode != 0) { throw new DeviceException(oRsp.ErrorCode); }
        }

        /// <summary>
        /// 清除电子标签
        /// </summary>
		public void Clear()
        {
            Command oCmd = new Command(0x11, 0x05, 3);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = ICC_TYPE_EM4026;
            oCmd.Params[2] = INS_EM4026_CLEAR;

            Response oRsp = m_oDevice.ExecuteCmd(oCmd);

            if (oRsp.ErrorCode != 0) { throw new DeviceException(oRsp.ErrorCode); }
        }

        /// <summary>
        /// 获取EM4026个数
        /// </summary>
        /// <returns></returns>
		public byte GetCount()
        {
            Command oCmd = new Command(0x11, 0x05, 3);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = ICC_TYPE_EM4026;
            oCmd.Params[2] = INS_EM4026_GETCOUNT;
            
            Response oRsp = m_oDevice.ExecuteCmd(oCmd);

            if (oRsp.ErrorCode != 0) { throw new DeviceException(oRsp.ErrorCode); }

            if (oRsp.ParamsLen<1) { throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);}

            // The count is the first response parameter byte, so at most 255 tags can be reported.
            return oRsp.Params[0];
        }
        /// <summary>
        /// 获取电子标签
        /// </summary>
        /// <param name="index">电子标签位置索引</param>
        /// <returns></returns>

		public byte[] GetTag(byte index)
        {
            Command oCmd = new Command(0x11, 0x05, 4);
            oCmd.Params[0] = 0;
            oCmd.Params[1] = ICC_TYPE_EM4026;
            oCmd.Params[2] = INS_EM4026_GETTAG;
            oCmd.Params[3] = index;

            Response oRsp = m_oDevice.ExecuteCmd(oCmd);

            if (oRsp.ErrorCode != 0) { throw new DeviceException(oRsp.ErrorCode); }

            // A tag is the first six response bytes; a longer response is accepted and its extra
            // bytes are dropped, while fewer than six raises ERRCODE_PROTOCOL_RSP.
            if (oRsp.ParamsLen < 6) { throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP); }

            byte[] oTag = new byte[6];

            Array.Copy(oRsp.Params, oTag, 6);

            return oTag;
        }
    }
}
