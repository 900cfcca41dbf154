using System;
using System.Threading;
using System.Windows.Forms;

namespace DeviceSDK
{
    /// <summary>
    /// 设备监听基类
    /// </summary>
    /// <remarks>
    /// 有些嵌入式的设备本身就会临时输出一些数据，
    /// 此组件用于监听这些数据。
    /// </remarks>
    public abstract class MonitorBase : IDisposable
    {
        /// <summary>
        /// 监听功能的主体函数
        /// </summary>
        protected abstract void MonitorFunction();

        /// <summary>
        /// 当前监听的UI
        /// </summary>
        protected Control m_OwnerUI;

        /// <summary>
        /// 需要监听的端口
        /// </summary>
        protected IBytePort m_oPort;

        /// <summary>
        /// 监听线程
        /// </summary>
        protected Thread m_MonitorThread;

        /// <summary>
        /// 是否被释放
        /// </summary>
        protected bool m_bDisposed;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="oPort">需要监听的端口</param>
        protected MonitorBase(IBytePort oPort)
        {
            m_oPort = oPort;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~MonitorBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="bDispose">是否由Dispose调用，否则由析构函数调用。
        /// </param>
        protected virtual void Dispose(bool bDispose)
        {
            if (!m_bDisposed)
            {
                // The flag is set before Stop, so a second Dispose or the finalizer does not stop
                // again.
                m_bDisposed = true;
                Stop();
            }
        }

        /// <summary>
        /// 当然监听的端口
        /// </summary>
        public IBytePort Port
        {
            get { return m_oPort; }
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        public void Start()
        {
            Start(null);
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        /// <param name="oOwnerUI">在监听时，需要引起UI操作的，
        /// 需要指定该参数。</param>
        public void Start(Control oOwnerUI)
        {
            // The port must already be open. This check runs before the current monitor is
            // stopped, so a failed call leaves the old thread running.
            if (!Port.IsOpen)
                throw new DeviceException(DeviceErrors.PORT_NOT_OPEN);

            // Any failure while creating or starting the thread is swallowed. The caller sees no
            // exception, and IsAlive then reports false.
            try
            {
                // Stopping first keeps at most one monitor thread per instance. The owner UI is
                // assigned after this call because Stop clears it.
                Stop();
                m_OwnerUI = oOwnerUI;
                ThreadStart oThread = new ThreadStart(MonitorFunction);
                m_MonitorThread = new Thread(oThread);
                // As a background thread it never keeps the process alive on exit.
                m_MonitorThread.IsBackground = true;
                m_MonitorThread.Start();
            }
            catch
            {
                m_MonitorThread = null;
            }
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        public void Stop()
        {
            // This is cleared before the abort. MonitorFunction must therefore expect m_OwnerUI to
            // be null, as it also is after Start() with no argument.
            m_OwnerUI = null;
            if (m_MonitorThread != null)
            {
                // The thread is forgotten only once it has ended, so its last read takes no
                // byte of the next command's reply.
                m_MonitorThread.Abort();
                m_MonitorThread.Join();
                m_MonitorThread = null;
            }
        }

        /// <summary>
        /// 监听功能是否生效
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (m_MonitorThread == null)
                    return false;

                if (m_MonitorThread.IsAlive)
                    return true;

                // A finished thread is forgotten here, so a later Stop does not call Abort on it.
                m_MonitorThread = null;
                return false;
            }
        }
    }
}
