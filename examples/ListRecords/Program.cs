using System;
using DeviceSDK;

namespace ListRecords
{
    /// <summary>
    /// Lists the records stored in a PT scanner: ListRecords.exe [PORT], COM1 when none is given,
    /// USB to open it over HID.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string strPort = args.Length > 0 ? args[0] : "COM1";
            PTDevice oDevice = new PTDevice(strPort, "BAUD=57600");
            if (!oDevice.Port.Open())
            {
                Console.WriteLine("No reader on " + strPort);
                return 1;
            }

            int nCount = oDevice.GetRecordCount();
            Console.WriteLine(nCount + " records on " + strPort);
            for (int nIndex = 0; nIndex < nCount; nIndex++)
            {
                PTDevice.ScanRecord oRecord = oDevice.GetRecord(nIndex);
                Console.WriteLine(oRecord.ScanType + " " + oRecord.ToString());
                if (oRecord.GetAID() != null)
                    Console.WriteLine("    AID  " + oRecord.GetAID());
                if (oRecord.GetUID() != null)
                    Console.WriteLine("    UID  " + oRecord.GetUID());
                if (oRecord.GetID64() != null)
                    Console.WriteLine("    ID64 " + oRecord.GetID64());
            }

            oDevice.Close();
            return 0;
        }
    }
}
