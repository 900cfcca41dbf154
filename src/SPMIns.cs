namespace DeviceSDK
{
    /// <summary>
    /// Instruction codes of the pigeon save system module.
    /// </summary>
    public enum SPMIns : byte
    {
        SPM_INS_RACECREATE = 0x00,
        SPM_INS_BASEINFO = 0x01,
        SPM_INS_PHONECODE = 0x02,
        SPM_INS_SAMNO = 0x03,
        SPM_INS_RECORDITEM = 0x04,
        SPM_INS_UPLOADITEM = 0x05
    }
}
