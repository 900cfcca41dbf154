using System;

using DeviceSDK.Miscellaneous;
using System.Runtime.InteropServices;

namespace DeviceSDK
{
    public partial class HIDPort : IPacketPort
    {
        /// <summary>
        /// 依据 device path 寻找指定的 device
        /// </summary>
        /// <param name="nVid">VID</param>
        /// <param name="nPid">Pid</param>
        /// <param name="nPortIndex">端口索引</param>
        /// <returns>如果找到，则返回 设备的device path,否则返回NULL</returns>
        public static string FindDevice(int nVid, int nPid, int nPortIndex)
        {
            // This matches the lowercase "vid_xxxx&pid_xxxx" text inside device paths, so nVid
            // 0x1234 and nPid 0xab give "vid_1234&pid_00ab". The match is case-sensitive.
            string strCode = String.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);

            Guid guidHID;
            Win32SDK.HidD_GetHidGuid(out guidHID);

            // Only present devices that expose the HID interface class are listed.
            IntPtr hInfoSet = Win32SDK.SetupDiGetClassDevs(
                ref guidHID,// Pointer to the GUID for a device interface class.
                null,// Pointer to a null-terminated string that specifies the name of a Plug and Play enumerator or a PCI bus name.
                IntPtr.Zero,// Handle to the top-level window to be used for a user interface 
                0x02 | 0x10//DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
                );

            try
            {

                Win32SDK.DeviceInterfaceData oInterface = new Win32SDK.DeviceInterfaceData();
                oInterface.Size = Marshal.SizeOf(oInterface);

                for (int nIndex = 0;
                    Win32SDK.SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref guidHID, (uint)nIndex, ref oInterface);
                    nIndex++)
                {
                    string path = GetDevicePath(hInfoSet, ref oInterface);
                    if (path != null && path.IndexOf(strCode) >= 0)
                    {
                        // nPortIndex counts matching devices only: 0 returns the first and 1 the
                        // second. A negative value acts like 0.
                        if (nPortIndex <= 0)
                            return path;
                        nPortIndex--;
                    }
                }

            }
            catch (Exception)
            {
                // Any enumeration error is reported as not found. The device list is destroyed in
                // every case.
                return null;
            }
            finally
            {
                Win32SDK.SetupDiDestroyDeviceInfoList(hInfoSet);
            }
            return null;
        }

        /// <summary>
        /// 查找HID
        /// </summary>
        /// <param name="nPortIndex">对应指定的USB端口，0表示第一个设备,1表示第二个设备</param>
        /// <returns>设备路径，找不到时返回NULL</returns>
        public static string FindTheHID(int nPortIndex)
        {
            return FindDevice(0x2008, 0xf0fa, nPortIndex);
        }

        /// <summary>
        /// 获取设备路径
        /// </summary>
        /// <returns>如果方法成功执行，返回设备路径，否则返回NULL</returns>
        private static string GetDevicePath(IntPtr hInfoSet, ref Win32SDK.DeviceInterfaceData oInterface)
        {
            uint nSize = 0;
            Win32SDK.DeviceInterfaceDetailData oDetail;

            //call with 0 size to obtain the actual size
            if (!Win32SDK.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref nSize, IntPtr.Zero))
            {
                //allocate the buffer

                oDetail = new Win32SDK.DeviceInterfaceDetailData();
                // The first call only reports the needed size in nSize and is expected to fail.
                // Size here is the fixed header size the API checks, not the buffer size from
                // nSize: 8 in a 64-bit process, 5 in a 32-bit one.
                oDetail.Size = IntPtr.Size == 8 ? 8 : 5;

                if (Win32SDK.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, nSize, ref nSize, IntPtr.Zero))
                {
                    return oDetail.DevicePath;
                }
            }

            return null;
        }


        /// <summary>
        /// 创建原始包
        /// </summary>
        /// <param name="nReportId">Report ID</param>
        /// <param name="oPacket">包</param>
        public static byte[] CreateRaw(byte nReportId, RawPacket oPacket)
        {
            // The buffer is one byte longer than the frame: the report id comes first, then the
            // packet from offset 1.
            byte[] buff = new byte[oPacket.FrameSize + 1];
            buff[0] = nReportId;
            oPacket.ToBytes(buff, 1);

            return buff;
        }
    }

}
