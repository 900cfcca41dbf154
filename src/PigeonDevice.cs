namespace DeviceSDK
{
    using System.Text;

    /// <summary>
    /// Pigeon save system reader.
    /// </summary>
    public class PigeonDevice : Device
    {
        #region constant
        /// <summary>Commandset identifier of save system.
        /// </summary>
        private const byte CLA_PIGEON = 0x45;
        #endregion

        #region constructor
        /// <summary>Create reader instance.
        /// </summary>
        public PigeonDevice()
            : base()
        {
        }

        /// <summary>Create reader instance.
        /// </summary>
        /// <param name="oPort">Communication port.</param>
        public PigeonDevice(IPacketPort oPort)
            : base(oPort)
        {
        }

        /// <summary>Create reader instance.
        /// </summary>
        /// <param name="strPortName">Port name.</param>
        /// <param name="strParams">Port parameters.</param>
        public PigeonDevice(string strPortName, string strParams)
            : base(strPortName, strParams)
        {
        }
        #endregion

        /// <summary>Create a new race.
        /// </summary>
        /// <param name="nRaceId">Race ID.</param>
        /// <param name="strPwd">Race Password.</param>
        /// <exception cref="DeviceException">Error occurred.</exception>
        public void CreateRace(uint nRaceId, string strPwd)
        {
            // Twelve parameter bytes: the race ID in 4 bytes, low byte first, then an 8-byte
            // password field.
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_RACECREATE, 12);

            oCmd.Params[0] = (byte)nRaceId;
            oCmd.Params[1] = (byte)(nRaceId >> 8);
            oCmd.Params[2] = (byte)(nRaceId >> 16);
            oCmd.Params[3] = (byte)(nRaceId >> 24);

            // Only the first 8 characters are sent and each is cut to its low byte. A shorter
            // password leaves the rest of the field zero; a null strPwd throws.
            char[] Pwd = strPwd.ToCharArray();
            int i;
            for (i = 0; (i < Pwd.Length) && (i < 8); ++i)
            {
                oCmd.Params[4 + i] = (byte)Pwd[i];
            }
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }
        }


        /// <summary>Get configuration info about this race.
        /// </summary>
        /// <returns>The 12-bytes configuration info.</returns>
        /// <exception cref="DeviceException">thrown when a device error occurr.</exception>
        public byte[] GetBaseInfo()
        {
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_BASEINFO, 0);
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }
            // At least 12 bytes are required, but the whole Params array is returned, so callers
            // should read only the first 12.
            if (oResp.ParamsLen < 12)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }

            return oResp.Params;
        }


        /// <summary>Get phone code of this reader, not used any more.
        /// </summary>
        /// <returns>Phone Code string.</returns>
        /// <exception cref="DeviceException">thrown when a device error occurr.</exception>
        public string GetPhoneCode()
        {
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_PHONECODE, 0);
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }

            // The reply length is not checked, so an empty reply gives an empty string.
            return Encoding.ASCII.GetString(oResp.Params);
        }

        /// <summary>Get ID of save system module.
        /// </summary>
        /// <returns>18-byes ID string.</returns>
        /// <exception cref="DeviceException">thrown when a device error occurr.</exception>
        public string GetSAMNo()
        {
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_SAMNO, 0);
            Response oResp = ExecuteCmd(oCmd);

            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }
            // Needs at least 18 bytes, but all of Params is converted, including any bytes after
            // them.
            if (oResp.ParamsLen < 18)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }
            return Encoding.ASCII.GetString(oResp.Params);
        }


        /// <summary>Read the record with specified index.
        /// </summary>
        /// <param name="iIndex">index of the item to return.</param>
        /// <returns>16-bytes record data.</returns>
        /// <exception cref="DeviceException">thrown when a device error occurr.</exception>
        public byte[] GetRecordItem(int iIndex)
        {
            // Only the low 16 bits of iIndex are sent, low byte first, so 65536 is sent as 0.
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_RECORDITEM, 2);

            oCmd.Params[0] = (byte)iIndex;
            oCmd.Params[1] = (byte)(iIndex >> 8);

            Response oResp = ExecuteCmd(oCmd);
            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }
            // A record is 16 bytes; the full Params array is returned as received.
            if (oResp.ParamsLen < 16)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }

            return oResp.Params;
        }

        /// <summary>Get the upload record with specified index.
        /// </summary>
        /// <param name="iIndex">index of the item to return.</param>
        /// <returns>8-bytes upload record data.</returns>
        /// <exception cref="DeviceException">thrown when a device error occurr.</exception>
        public byte[] GetUploadItem(int iIndex)
        {
            // The index is sent as two bytes, low byte first; higher bits are dropped.
            Command oCmd = new Command(CLA_PIGEON, (byte)SPMIns.SPM_INS_UPLOADITEM, 2);

            oCmd.Params[0] = (byte)iIndex;
            oCmd.Params[1] = (byte)(iIndex >> 8);

            Response oResp = ExecuteCmd(oCmd);
            if (oResp.ErrorCode != 0)
            {
                throw new DeviceException(oResp.ErrorCode);
            }
            // An upload record is 8 bytes; callers should use only that many from the returned
            // array.
            if (oResp.ParamsLen < 8)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }

            return oResp.Params;
        }
    }
}
