namespace DeviceSDK
{
    using System;
    using DeviceSDK.Miscellaneous;

    /// <summary>HitagS?
    /// </summary>
    public class HitagS : TTFTag
    {
        #region

        /// <summary>Type byte of HitagS, is defined in ICODE standard.
        /// </summary>
        private const byte ICC_TYPE_HTS = 0xe1;

        /// <summary>Hitags card instruction set : select instruction.
        /// </summary>
        private const byte INS_HTS_ACTIVE = 0x00;

        /// <summary>Hitags card instruction set : read page data instruction.
        /// </summary>
        private const byte INS_HTS_READPAGE = 0x02;

        /// <summary>Hitags card instruction set : write a page data instruction.
        /// </summary>
        private const byte INS_HTS_WRITEPAGE = 0x03;

        /// <summary>Hitags card instruction set : unselect instruction.
        /// </summary>
        private const byte INS_HTS_DEACTIVE = 0x04;

        /// <summary>Hitags card instruction set : read block instruction.
        /// </summary>
        private const byte INS_HTS_READBLOCK = 0x05;

        /// <summary>Hitags card instruction set : write a block instruction.
        /// </summary>
        private const byte INS_HTS_WRITEBLOCK = 0x06;

        /// <summary>Config bits : the code bits of config.
        /// </summary>
        public const byte HTS_CONFIG_CODEMASK = 0x7C;

        /// <summary>Config bits : plain mode.
        /// </summary>
        public const byte HTS_CONFIG_PLAIN = 0x00;

        /// <summary>Config bits : auth mode.
        /// </summary>
        public const byte HTS_CONFIG_AUTH = 0x80;

        /// <summary>Config bits : manchester.
        /// </summary>
        public const byte HTS_CONFIG_MC = 0x00;

        /// <summary>Config bits : bi-phase.
        /// </summary>
        public const byte HTS_CONFIG_BC = 0x40;

        /// <summary>Config bits : 4Kbits data.
        /// </summary>
        public const byte HTS_CONFIG_4K = 0x00;

        /// <summary>Config bits : 8Kbits data.
        /// </summary>
        public const byte HTS_CONFIG_8K = 0x10;

        /// <summary>Config bits : 2Kbits data.
        /// </summary>
        public const byte HTS_CONFIG_2K = 0x20;

        /// <summary>Config bits : pigeon3.
        /// </summary>
        public const byte HTS_CONFIG_PIGEON2K = 0x30;

        /// <summary>Config bits : rtf mode.
        /// </summary>
        public const byte HTS_CONFIG_RTF = 0x00;

        /// <summary>Config bits : ttf64 mode.
        /// </summary>
        public const byte HTS_CONFIG_TTF64 = 0x04;

        /// <summary>Config bits : ttf128 mode.
        /// </summary>
        public const byte HTS_CONFIG_TTF128 = 0x08;

        /// <summary>Config bits : ttf32 mode.
        /// </summary>
        public const byte HTS_CONFIG_TTF32 = 0x0C;

        /// <summary>Config bits : lock config.
        /// </summary>
        public const byte HTS_CONFIG_LOCK = 0x02;

        /// <summary>Config bits : lock program.
        /// </summary>
        public const byte HTS_CONFIG_LKP = 0x01;

        /// <summary>Fuse bits : set page 4 and page 5 read only.
        /// </summary>
        public const byte HTS_FUSE_P4_5 = 0x80;

        /// <summary>Fuse bits : set page 6 and page 7 read only.
        /// </summary>
        public const byte HTS_FUSE_P6_7 = 0x40;

        /// <summary>Fuse bits : set page 8 to page 11 read only.
        /// </summary>
        public const byte HTS_FUSE_P8_11 = 0x20;

        /// <summary>Fuse bits : set page 12 to page 15 read only.
        /// </summary>
        public const byte HTS_FUSE_P12_15 = 0x10;

        /// <summary>Fuse bits : set page 16 to page 23 read only.
        /// </summary>
        public const byte HTS_FUSE_P16_23 = 0x08;

        /// <summary>Fuse bits : set page 24 to page 31 read only.
        /// </summary>
        public const byte HTS_FUSE_P24_31 = 0x04;

        /// <summary>Fuse bits : set page 32 to page 47 read only.
        /// </summary>
        public const byte HTS_FUSE_P32_47 = 0x02;

        /// <summary>Fuse bits : set page 48 to page 63 read only.
        /// </summary>
        public const byte HTS_FUSE_P48_63 = 0x01;

        #endregion
        /// <summary>
        /// Member : Store UID in read only mode.
        /// </summary>
        protected byte[] m_uid;

        /// <summary>
        /// Construct function : don't execute any command. 
        /// </summary>
        /// <param name="oReader">work in exsited environment.</param>
        public HitagS(Device oReader)
            : base(oReader)
        {
        }

        /// <summary>
        /// UID bytes as returned by the last successful Active call; null before any activation and
        /// after a failed one.
        /// </summary>
        public byte[] UID
        {
            get
            {
                return m_uid;
            }
        }

        /// <summary>
        /// Hex form of the UID printed with the last byte first, so bytes 0x01,0x02,0x03,0x04 give
        /// "04030201". Null when no card has been activated.
        /// </summary>
        public string UIDString
        {
            get
            {
                if (null == m_uid)
                {
                    return null;
                }
                return string.Format(
                    "{0:X2}{1:X2}{2:X2}{3:X2}",
                    m_uid[3], m_uid[2], m_uid[1], m_uid[0]);
            }
        }


        /// <summary>
        /// Activates the card and discards the four config bytes; use the overload when page 1
        /// contents are needed.
        /// </summary>
        public bool Active()
        {
            byte[] nConfigs;
            return Active(out nConfigs);
        }

        /// <summary>Active the card.
        /// </summary>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool Active(out byte[] nConfigs)
        {
            // Cleared first so a failed or throwing activation never leaves the UID of an earlier
            // card behind.
            m_uid = null;

            Command oCmd = new Command(0x11, 4, 3);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_ACTIVE;
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            // A device-side error is stored in m_iErrorCode and reported as false; only a short
            // reply is treated as an exception.
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                nConfigs = null;
                return false;
            }
            // A good reply must carry at least 8 bytes: 4 of UID followed by 4 of config data.
            if (oResponse.ParamsLen < 8)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }

            m_uid = new byte[4];
            Array.Copy(oResponse.Params, 0, m_uid, 0, 4);
            // The four bytes after the UID are handed back as read; nothing here decodes them.
            nConfigs = new byte[4];
            Array.Copy(oResponse.Params, 4, nConfigs, 0, 4);
            return true;
        }

        /// <summary>Read one page in selected card.
        /// </summary>
        /// <param name="nPage">index of the page.</param>
        /// <param name="DataBuff">buffer to store read data.</param>
        /// <param name="nIndex">offset of the buffer to put data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ReadPage(byte nPage, byte[] DataBuff, int nIndex)
        {
            // Parameters are the class byte 0x00, the Hitag S type byte, the instruction and the
            // page number.
            Command oCmd = new Command(0x11, 4, 4);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_READPAGE;
            oCmd.Params[3] = nPage;
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                return false;
            }
            // A page is 4 bytes; DataBuff must have room for 4 bytes from nIndex or Array.Copy
            // throws.
            if (oResponse.ParamsLen < 4)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }
            Array.Copy(oResponse.Params, 0, DataBuff, nIndex, 4);

            return true;
        }

        /// <summary>Write one page in selected card.
        /// </summary>
        /// <param name="nPage">index of the page.</param>
        /// <param name="DataBuff">buffer to store read data.</param>
        /// <param name="nIndex">offset of the buffer to put data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool WritePage(byte nPage, byte[] DataBuff, int nIndex)
        {
            // Command length 8 is the 4 header bytes plus the 4 page bytes copied from DataBuff at
            // nIndex.
            Command oCmd = new Command(0x11, 4, 8);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_WRITEPAGE;
            oCmd.Params[3] = nPage;
            // DataBuff must hold 4 bytes from nIndex; a shorter buffer throws before anything is
            // sent.
            Array.Copy(DataBuff, nIndex, oCmd.Params, 4, 4);
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                return false;
            }
            // Success means only that the device accepted the write; callers that need certainty
            // read the page back.
            return true;
        }

        /// <summary>Read one block in selected card.
        /// </summary>
        /// <param name="nBlock">index of the block.</param>
        /// <param name="DataBuff">buffer to store read data.</param>
        /// <param name="nIndex">offset of the buffer to put data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ReadBlock(byte nBlock, byte[] DataBuff, int nIndex)
        {
            Command oCmd = new Command(0x11, 4, 4);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_READBLOCK;
            oCmd.Params[3] = nBlock;
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                return false;
            }
            // A block is 16 bytes, four pages; the reply must carry all of them and DataBuff needs
            // 16 bytes from nIndex.
            if (oResponse.ParamsLen < 16)
            {
                throw new DeviceException(DeviceException.ERRCODE_PROTOCOL_RSP);
            }
            Array.Copy(oResponse.Params, 0, DataBuff, nIndex, 16);
            return true;
        }

        /// <summary>Write one block in selected card.
        /// </summary>
        /// <param name="nBlock">index of the block.</param>
        /// <param name="DataBuff">buffer to store read data.</param>
        /// <param name="nIndex">offset of the buffer to put data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool WriteBlock(byte nBlock, byte[] DataBuff, int nIndex)
        {
            // Command length 20 is the 4 header bytes plus the 16 block bytes.
            Command oCmd = new Command(0x11, 4, 20);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_WRITEBLOCK;
            oCmd.Params[3] = nBlock;
            Array.Copy(DataBuff, nIndex, oCmd.Params, 4, 16);
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                return false;
            }
            return true;
        }


        /// <summary>Unselect the card.
        /// </summary>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool Deactive()
        {
            // Same header as Active with the unselect instruction and no further parameters.
            Command oCmd = new Command(0x11, 4, 3);
            oCmd.Params[0] = 0x00;
            oCmd.Params[1] = ICC_TYPE_HTS;
            oCmd.Params[2] = INS_HTS_DEACTIVE;
            Response oResponse = m_oDevice.ExecuteCmd(oCmd);
            if (oResponse.ErrorCode != 0)
            {
                m_iErrorCode = oResponse.ErrorCode;
                return false;
            }

            return true;
        }

        #region classical mode operation
        /// <summary>Fuse data of the selected card.
        /// </summary>
        /// <param name="bMask">fuse bits , such as HTS_FUSE_P4_5.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FuseData(byte bMask)
        {
            // Fuse bits live in byte 2 of page 1 and config bits in byte 1, so page 1 is read,
            // changed and written back as a whole to keep the other bytes intact.
            byte[] DataBuff = new byte[4];
            // read page 1
            if (!this.ReadPage(1, DataBuff, 0))
            {
                // Bits are only ever ORed in: fusing cannot clear a bit already set. The write
                // result is not read back here.
                return false;
            }

            // calculate program code
            DataBuff[2] |= bMask;

            // write page 1
            return this.WritePage(1, DataBuff, 0);
        }

        /// <summary>Program configuration block.
        /// </summary>
        /// <param name="bytConfig">config bytes to set.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool WriteConfig(byte bytConfig)
        {
            // Writes the config byte only when needed and then verifies it by reading page 1
            // again.
            byte[] DataBuff = new byte[4];

            // Read page 1
            if (!this.ReadPage(1, DataBuff, 0))
            {
                return false;
            }

            // whether has don
            if (DataBuff[1] == bytConfig)
            {
                // Already holding the wanted value counts as success, so calling this twice, even
                // on a locked card, is harmless.
                return true;
            }

            // check the LKP bit
            if ((DataBuff[1] & HTS_CONFIG_LOCK) != 0)
            {
                // Once the lock bit is set the config can no longer change; the same code is also
                // used for a failed verify.
                this.m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                return false;
            }

            // write page 1
            DataBuff[1] = bytConfig;
            // Bytes 0, 2 and 3 go back exactly as read, so only the config byte changes.
            if (!this.WritePage(1, DataBuff, 0))
            {
                return false;
            }

            // Read page 1
            if (!this.ReadPage(1, DataBuff, 0))
            {
                return false;
            }

            // whether has don
            if (DataBuff[1] == bytConfig)
            {
                return true;
            }
            // Read-back differs from what was written: the write did not take, reported with the
            // same code.
            m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
            return false;
        }

        /// <summary>Change FDXB memory.
        /// </summary>
        /// <param name="oIsoData">new data to set.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ChangeFDXB(ISO11784 oIsoData)
        {
            // The FDX-B image is 16 bytes and fills block 1 exactly.
            byte[] wMem = Assistant.ToBytes(oIsoData.CreateFDXB(), 0, 16, true);
            byte[] rMem = new byte[16];

            // Read block 1
            if (!this.ReadBlock(1, rMem, 0))
            {
                return false;
            }

            // write block 1 and verify it
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                // The block is only written when its contents differ, which saves a write on an
                // already correct tag.
                if (!this.WriteBlock(1, wMem, 0))
                {
                    return false;
                }
                if (!this.ReadBlock(1, rMem, 0))
                {
                    return false;
                }
            }
            // Checked in both paths: after a write it verifies the read-back, otherwise it
            // confirms the unchanged match.
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                return false;
            }
            return true;
        }


        /// <summary>Change FDXM memory.
        /// </summary>
        /// <param name="oFDXMData">new data to set.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ChangeFDXM(FDXMData oFDXMData)
        {
            // Same flow as ChangeFDXB with the FDX-M image in block 1.
            byte[] wMem = Assistant.ToBytes(oFDXMData.CreateFDXM(), 0, 16, true);
            byte[] rMem = new byte[16];

            // Read block 1
            if (!this.ReadBlock(1, rMem, 0))
            {
                return false;
            }

            // write block 1 and verify it
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                if (!this.WriteBlock(1, wMem, 0))
                {
                    return false;
                }
                if (!this.ReadBlock(1, rMem, 0))
                {
                    return false;
                }
            }
            // Verifies the read-back after a write, or the existing match when no write was
            // needed.
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                return false;
            }
            return true;
        }


        /// <summary>Verify whether the tag the same with FDXB.
        /// </summary>
        /// <param name="oIsoData">data to check.</param>
        /// <param name="bConfig">whether check configurations.</param>
        /// <returns>return true when apart card is right, otherwise return false.</returns>
        public bool CheckFDXB(ISO11784 oIsoData, bool bConfig)
        {
            byte[] wMem = Assistant.ToBytes(oIsoData.CreateFDXB(), 0, 16, true);
            byte[] rMem = new byte[16];

            // read block 1
            if (!this.ReadBlock(1, rMem, 0))
            {
                return false;
            }

            // check whether it match FDX-B
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                // A data mismatch sets 0x300, but a config mismatch below returns false without
                // setting an error code.
                m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                return false;
            }

            if (bConfig)
            {
                byte[] DataBuff = new byte[4];
                if (!this.ReadPage(1, DataBuff, 0))
                {
                    return false;
                }
                // Only the code bits (mask 0x7C) are compared, so the lock bits may be set or not.
                // FDX-B expects bi-phase, 4K and TTF128: 0x40|0x00|0x08 = 0x48.
                if ((DataBuff[1] & HTS_CONFIG_CODEMASK) == (HTS_CONFIG_PLAIN + HTS_CONFIG_BC + HTS_CONFIG_4K + HTS_CONFIG_TTF128))
                {
                    return true;
                }
                return false;
            }

            return true;
        }


        /// <summary>Verify whether the tag the same with FDXM.
        /// </summary>
        /// <param name="oFDXMData">data to check.</param>
        /// <param name="bConfig">whether check configurations.</param>
        /// <returns>return true when apart card is right, otherwise return false.</returns>
        public bool CheckFDXM(FDXMData oFDXMData, bool bConfig)
        {
            byte[] wMem = Assistant.ToBytes(oFDXMData.CreateFDXM(), 0, 16, true);
            byte[] rMem = new byte[16];

            // read block 1
            if (!this.ReadBlock(1, rMem, 0))
            {
                return false;
            }

            // check whether it match FDX-M
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 16))
            {
                m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                return false;
            }

            if (bConfig)
            {
                byte[] DataBuff = new byte[4];
                if (!this.ReadPage(1, DataBuff, 0))
                {
                    return false;
                }
                // FDX-M differs from FDX-B only in coding: Manchester, so the expected code bits
                // are 0x08.
                if ((DataBuff[1] & HTS_CONFIG_CODEMASK) == (HTS_CONFIG_PLAIN + HTS_CONFIG_MC + HTS_CONFIG_4K + HTS_CONFIG_TTF128))
                {
                    return true;
                }
                return false;
            }
            return true;
        }



        /// <summary>Program config and fuse bits.
        /// </summary>
        /// <param name="bLockConfig">whether set lock bit.</param>
        /// <param name="bLockData">whether fuse bits.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ConfigFDXM(bool bLockConfig, bool bLockData)
        {
            // Plain, Manchester, 4K, TTF128 gives 0x08, or 0x0A with the lock bit. Config is
            // written before fusing, so a failed config write leaves the data unfused.
            byte bytConfig;
            // set config bits
            if (bLockConfig)
            {
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_4K | HTS_CONFIG_TTF128 | HTS_CONFIG_LOCK;
            }
            else
            {
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_4K | HTS_CONFIG_TTF128;
            }
            if (!WriteConfig(bytConfig))
            {
                return false;
            }

            // set fuse bits
            if (bLockData)
            {
                // Makes pages 4 to 7 read-only. Fuse bits cannot be cleared later.
                return FuseData(HTS_FUSE_P4_5 | HTS_FUSE_P6_7);
            }
            return true;
        }

        /// <summary>Program config and fuse bits.
        /// </summary>
        /// <param name="bLockConfig">whether set lock bit.</param>
        /// <param name="bLockData">whether fuse bits.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ConfigFDXB(bool bLockConfig, bool bLockData)
        {
            byte bytConfig;
            // set config bits
            if (bLockConfig)
            {
                // Plain, bi-phase, 4K, TTF128 gives 0x48, or 0x4A with the lock bit.
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_BC | HTS_CONFIG_4K | HTS_CONFIG_TTF128 | HTS_CONFIG_LOCK;
            }
            else
            {
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_BC | HTS_CONFIG_4K | HTS_CONFIG_TTF128;
            }
            if (!this.WriteConfig(bytConfig))
            {
                return false;
            }

            // set fuse bits
            if (bLockData)
            {
                // Same fuse range as FDX-M: pages 4 to 7.
                return FuseData(HTS_FUSE_P4_5 | HTS_FUSE_P6_7);
            }
            return true;
        }


        /// <summary>Fuse FDX-B tag, install the data and lock tag.
        /// </summary>
        /// <param name="oIsoData">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FuseFDXB(ISO11784 oIsoData, bool bLockConfig, bool bLockData)
        {
            // verify briefly
            if (!CheckFDXB(oIsoData, false))
            {
                // Fusing never writes the data; the tag must already hold exactly this FDX-B image
                // or nothing is changed.
                return false;
            }

            // program config and fuse bits
            return ConfigFDXB(bLockConfig, bLockData);
        }


        /// <summary>Fuse FDX-M tag, install the data and lock tag.
        /// </summary>
        /// <param name="oFDXMData">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FuseFDXM(FDXMData oFDXMData, bool bLockConfig, bool bLockData)
        {
            // verify briefly
            if (!CheckFDXM(oFDXMData, false))
            {
                // Only a tag already holding this FDX-M image gets configured and fused.
                return false;
            }

            // program config and fuse bits
            return ConfigFDXM(bLockConfig, bLockData);
        }



        /// <summary>Format FDX-B tag ,install the data and lock the tag.
        /// </summary>
        /// <param name="oIsoData">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FormatFDXB(ISO11784 oIsoData, bool bLockConfig, bool bLockData)
        {
            // change block 1
            if (!ChangeFDXB(oIsoData))
            {
                // Block 1 is written and verified before the config changes, so a data failure
                // leaves the config unchanged.
                return false;
            }

            // program config and fuse bits
            return ConfigFDXB(bLockConfig, bLockData);
        }


        /// <summary>Format FDX-M tag ,install the data and lock the tag.
        /// </summary>
        /// <param name="oFDXMData">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FormatFDXM(FDXMData oFDXMData, bool bLockConfig, bool bLockData)
        {
            // change block 1
            if (!ChangeFDXM(oFDXMData))
            {
                // Data is written and verified first; config and fuse bits follow only on success.
                return false;
            }

            // program config and fuse bits
            return ConfigFDXM(bLockConfig, bLockData);
        }
        #endregion

        #region compatible mode operation
        /// <summary>Format ID64 tag, install the data and lock tag.
        /// </summary>
        /// <param name="oId64">data to install.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ChangeId64(ID64 oId64)
        {
            // The 8-byte ID image fills pages 4 and 5, written highest bit first like the block
            // formats.
            byte[] wMem = Assistant.ToBytes(oId64.CreateFDX(), 0, 8, true);
            byte[] rMem = new byte[8];

            // Read page 4 and 5
            if (!this.ReadPage(4, rMem, 0) || !this.ReadPage(5, rMem, 4))
            {
                return false;
            }

            // check page 4 and write it
            if (!Assistant.IsEqual(rMem, 0, wMem, 0, 4))
            {
                // Each page is written and verified on its own, so a failure on page 5 leaves a
                // new page 4 in place.
                if (!this.WritePage(4, wMem, 0))
                {
                    return false;
                }
                if (!this.ReadPage(4, rMem, 0))
                {
                    return false;
                }
                if (!Assistant.IsEqual(rMem, 0, wMem, 0, 4))
                {
                    m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                    return false;
                }
            }

            // check page 5 and write it
            if (!Assistant.IsEqual(rMem, 4, wMem, 4, 4))
            {
                // Page 5 is taken from wMem at offset 4 and compared against rMem at offset 4.
                if (!this.WritePage(5, wMem, 4))
                {
                    return false;
                }
                if (!this.ReadPage(5, rMem, 4))
                {
                    return false;
                }
                if (!Assistant.IsEqual(rMem, 4, wMem, 4, 4))
                {
                    m_iErrorCode = DeviceException.ERRCODE_LF_UNKNOWN;
                    return false;
                }
            }
            return true;
        }


        /// <summary>Verify whether the apart card is installed ID64 tag.
        /// </summary>
        /// <param name="oId64">data to check.</param>
        /// <returns>return true when apart card is right, otherwise return false.</returns>
        public bool CheckId64(ID64 oId64)
        {
            // Unlike CheckFDXB, a mismatch sets no error code and the config is not checked.
            byte[] wMem = Assistant.ToBytes(oId64.CreateFDX(), 0, 8, true);
            byte[] rMem = new byte[8];

            // read page 4 and 5
            if (!this.ReadPage(4, rMem, 0) || !this.ReadPage(5, rMem, 4))
            {
                return false;
            }

            //check whether it match ID64
            return Assistant.IsEqual(rMem, 0, wMem, 0, 8);
        }

        /// <summary>Program config and fuse bits.
        /// </summary>
        /// <param name="bLockConfig">whether set lock bit.</param>
        /// <param name="bLockData">whether fuse bits.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ConfigId64(bool bLockConfig, bool bLockData)
        {
            byte bytConfig;
            // set config bits
            if (bLockConfig)
            {
                // Plain, Manchester, 2K, TTF64 gives 0x24, or 0x26 with the lock bit.
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_2K | HTS_CONFIG_TTF64 | HTS_CONFIG_LOCK;
            }
            else
            {
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_2K | HTS_CONFIG_TTF64;
            }
            if (!this.WriteConfig(bytConfig))
            {
                return false;
            }

            // set fuse bits
            if (bLockData)
            {
                // Only pages 4 and 5, which hold the ID, become read-only.
                return FuseData(HTS_FUSE_P4_5);
            }
            return true;
        }

        /// <summary>Fuse ID64 tag, install the data and lock tag.
        /// </summary>
        /// <param name="oCode">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FuseId64(ID64 oCode, bool bLockConfig, bool bLockData)
        {
            // verify briefly
            if (!CheckId64(oCode))
            {
                // Nothing is written unless pages 4 and 5 already match the ID.
                return false;
            }

            // program config and fuse bits
            return ConfigId64(bLockConfig, bLockData);
        }


        /// <summary>Format ID64 tag, install the data and lock tag.
        /// </summary>
        /// <param name="oCode">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FormatId64(ID64 oCode, bool bLockConfig, bool bLockData)
        {
            // change page 4 and 5
            if (!ChangeId64(oCode))
            {
                return false;
            }

            // program config and fuse bits
            return ConfigId64(bLockConfig, bLockData);
        }

        /// <summary>Program config and fuse bits.
        /// </summary>
        /// <param name="bLockConfig">whether set lock bit.</param>
        /// <param name="bLockData">whether fuse bits.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool ConfigPigeon(bool bLockConfig, bool bLockData)
        {
            byte bytConfig;
            // set config bits
            if (bLockConfig)
            {
                // Like ConfigId64 but with the pigeon memory setting: 0x34, or 0x36 with the lock
                // bit.
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_PIGEON2K | HTS_CONFIG_TTF64 | HTS_CONFIG_LOCK;
            }
            else
            {
                bytConfig = HTS_CONFIG_PLAIN | HTS_CONFIG_MC | HTS_CONFIG_PIGEON2K | HTS_CONFIG_TTF64;
            }
            if (!this.WriteConfig(bytConfig))
            {
                return false;
            }

            // set fuse bits
            if (bLockData)
            {
                // Only pages 4 and 5 are fused, as for ID64.
                return FuseData(HTS_FUSE_P4_5);
            }
            return true;
        }

        /// <summary>Fuse Pigeon tag, install the data and lock tag.
        /// </summary>
        /// <param name="oCode">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FusePigeon(ID64 oCode, bool bLockConfig, bool bLockData)
        {
            // verify briefly
            if (!CheckId64(oCode))
            {
                // Pigeon tags hold the same 8-byte ID layout, so the ID64 check is reused.
                return false;
            }

            // program config and fuse bits
            return ConfigPigeon(bLockConfig, bLockData);
        }


        /// <summary>Format Pigeon tag, install the data and lock tag.
        /// </summary>
        /// <param name="oCode">data to install.</param>
        /// <param name="bLockConfig">whether lock configuaration.</param>
        /// <param name="bLockData">whether lock data.</param>
        /// <returns>return true when success, otherwise return false.</returns>
        public bool FormatPigeon(ID64 oCode, bool bLockConfig, bool bLockData)
        {
            // change page 4 and 5
            if (!ChangeId64(oCode))
            {
                // Pages 4 and 5 are written as for ID64; only the config byte written afterwards
                // differs.
                return false;
            }

            // program config and fuse bits
            return ConfigPigeon(bLockConfig, bLockData);
        }
        #endregion
    }
}
