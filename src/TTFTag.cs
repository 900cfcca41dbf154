namespace DeviceSDK
{
    /// <summary>
    /// 读写器场内标签的基类
    /// </summary>
    public abstract class TTFTag
    {
        /// <summary>
        /// 标签所在的读写器
        /// </summary>
        protected Device m_oDevice;

        /// <summary>
        /// 最后一次失败的错误码
        /// </summary>
        protected int m_iErrorCode;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="oDevice">读写器</param>
        protected TTFTag(Device oDevice)
        {
            m_oDevice = oDevice;
        }

        /// <summary>
        /// Why the last call that returned false failed.
        /// </summary>
        public int ErrorCode
        {
            get { return m_iErrorCode; }
        }
    }
}
