namespace DeviceSDK
{
    /// <summary>
    /// DeviceException's codes under the names the ports use.
    /// </summary>
    public static class DeviceErrors
    {
        public const int SUCCESS = DeviceException.S_OK;
        public const int PORT_NOT_OPEN = DeviceException.ERRCODE_COMM_OPEN;
        public const int INVALID_PORT_PARAMS = DeviceException.ERRCODE_COMM_PORT;
        public const int READ_TIMEOUT = DeviceException.ERRCODE_COMM_READ;
        public const int PORT_WRITE_ERROR = DeviceException.ERRCODE_COMM_WRITE;
        public const int PACKET_SEND_ERROR = DeviceException.ERRCODE_COMM_SEND;
        public const int INVALID_PACKET = DeviceException.ERRCODE_PROTOCOL_PACKET;
    }
}
