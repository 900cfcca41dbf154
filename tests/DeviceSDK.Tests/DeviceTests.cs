using System;
using System.Text;
using DeviceSDK;
using Xunit;

[Collection("Reader")]
public class DeviceTests
{
    [Fact]
    public void BTHandPosReadsRecordsAndTaskInfo()
    {
        Reader.Use("TASK=4C4F542D30;ID64=123456789A;FDXB=141A99BEDCF90080123400", "BT");
        using (BTHandPos oDev = Reader.Open(new BTHandPos("COM2", 115200)))
        {
            oDev.CreateTask("LOT-1");
            oDev.SetBeepMode(1);
            Assert.Equal(1, oDev.GetBeepMode());
            Assert.Equal("LOT-1", oDev.GetTaskId());
            oDev.InsertEmptyRecord();
            Assert.Equal(3, oDev.GetTaskCount());
            Assert.Equal(5, oDev.GetRecordCount());
            Assert.StartsWith("FDX-B=999123456789012,TIME=", oDev.GetRecord(2).ToString());
            Assert.Equal("LOT-1", ((BTHandPos.TaskRecord)oDev.GetRecord(3)).GetTaskId());

            int nFirst, nLast;
            oDev.GetTaskInfo(1, out nFirst, out nLast);
            Assert.Equal(new[] { 0, 2 }, new[] { nFirst, nLast });
            oDev.GetTaskInfo(3, out nFirst, out nLast);
            Assert.Equal(new[] { 4, 4 }, new[] { nFirst, nLast });
            Assert.Throws<DeviceException>(() => oDev.GetTaskInfo(4, out nFirst, out nLast));

            oDev.ClearRecords(0);
            Assert.Equal(0, oDev.GetRecordCount());
            Assert.Equal(0, oDev.GetTaskCount());
        }
    }

    [Fact]
    public void PigeonDeviceCreatesARaceAndReadsItsItems()
    {
        Reader.Use(Reader.TAGS);
        using (PigeonDevice oDev = Reader.Open(new PigeonDevice("COM1", "BAUD=57600")))
        {
            Assert.Throws<DeviceException>(() => oDev.GetBaseInfo());
            oDev.CreateRace(0x01020304, "RACEPASS");
            Assert.Equal(Encoding.ASCII.GetBytes("\x04\x03\x02\x01RACEPASS"), oDev.GetBaseInfo());
            Assert.Equal("", oDev.GetPhoneCode());
            Assert.Equal(18, oDev.GetSAMNo().Length);
            Assert.Equal("04030201", Assistant.ToHexString(oDev.GetRecordItem(0), 0, 4));
            Assert.Equal("123456789A000000", Assistant.ToHexString(oDev.GetUploadItem(0), 0, 8));
            Assert.Throws<DeviceException>(() => oDev.GetRecordItem(4));
        }
    }

    [Fact]
    public void ZigBeeDeviceListsNodesAndCarriesRadioPackets()
    {
        Reader.Use(null, null, "0011223344556677:1234;8899AABBCCDDEEFF:0042");
        using (ZigBeeDevice oDev = Reader.Open(new ZigBeeDevice("COM4", 57600)))
        {
            byte[] oCaption, oParams;
            byte nLen;
            oDev.Get_CAPTION(0x11, out oCaption, out nLen);
            Assert.Equal("ZB-SIM", Encoding.ASCII.GetString(oCaption));

            byte[] oSet = new byte[60];
            oSet[0] = 0xA5;
            oSet[59] = 0x5A;
            oDev.SetSystemParms(oSet, 60);
            oDev.GetSystemParms(out oParams, out nLen);
            Assert.Equal(60, nLen);
            Assert.Equal(0x5A, oParams[59]);
            oDev.GetCurrentSystemParms(out oParams, out nLen);
            Assert.Equal(0xA5, oParams[0]);

            Assert.Equal(2u, oDev.GetNodeCount());
            byte[] oEui = new byte[8];
            byte nType;
            ushort nNodeId;
            oDev.GetNodeInfo(1, oEui, out nType, out nNodeId);
            Assert.Equal(0x0042, nNodeId);
            Assert.Equal(0x1234, oDev.EUI2NodeID(Assistant.HexToBytes("0011223344556677")));
            Assert.Equal(oEui, oDev.NodeID2EUI(0x0042));

            byte[] oData = new byte[71], oReply, oFrame;
            for (int i = 0; i < oData.Length; i++)
                oData[i] = (byte)(0x17 + i);
            short nReplyLen, nFrameLen;
            new ZigbeeMessage.ZigbeeMessageMake().makeApsFramePayload(out oFrame, out nFrameLen, true, false, 1, 0x21, 0, oData, 71);
            oDev.Send_Radio_Unicast(0x1234, 6, 1, 2, 0x21, oData, 71, out oReply, out nReplyLen);
            Assert.Equal(oFrame, oReply);
            oDev.Send_Radio_Broadcast(0xFFFF, 6, 1, 2, 0x21, oData, 3, out oReply, out nReplyLen);
            Assert.Equal(9, nReplyLen);
            Assert.Throws<DeviceException>(() => oDev.Send_Radio_Unicast(0x7777, 6, 1, 2, 0x21, oData, 3, out oReply, out nReplyLen));

            oDev.ClearNodeList();
            Assert.Equal(0u, oDev.GetNodeCount());
        }
    }

    [Fact]
    public void HitagSFormatsAndChecksFdxbThenRefusesFusedWrites()
    {
        Reader.Use("HITAGS=A1B2C3D4000000000000000000000000");
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            HitagS oTag = new HitagS(oDev);
            Assert.True(oTag.Active());
            Assert.Equal("D4C3B2A1", oTag.UIDString);

            ISO11784 oAid = new ISO11784();
            oAid.AID = (1UL << 63) | (250UL << 38) | 1234567UL;
            Assert.False(oTag.CheckFDXB(oAid, false));
            Assert.True(oTag.FormatFDXB(oAid, true, true));
            Assert.True(oTag.CheckFDXB(oAid, true));

            // The formatted card reads back as a record: UID, page 1, then block 1.
            byte[] oMemory = new byte[24];
            Assert.True(oTag.ReadPage(0, oMemory, 0) && oTag.ReadPage(1, oMemory, 4) && oTag.ReadBlock(1, oMemory, 8));
            Assert.Equal("250000001234567", PTDevice.ScanRecord.ParseTTF("HITAGS=" + Assistant.ToHexString(oMemory, 0, 24)).GetAID().ToString());

            byte[] oPage = new byte[4];
            Assert.False(oTag.WritePage(5, oPage, 0));
            Assert.NotEqual(0, oTag.ErrorCode);
            Assert.False(oTag.WriteConfig(HitagS.HTS_CONFIG_TTF64));
            Assert.Equal(DeviceException.ERRCODE_LF_UNKNOWN, oTag.ErrorCode);
            Assert.True(oTag.WritePage(8, new byte[] { 1, 2, 3, 4 }, 0));
            byte[] oBlock = new byte[16];
            Assert.True(oTag.ReadBlock(2, oBlock, 0));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new ArraySegment<byte>(oBlock, 0, 4));
            Assert.True(oTag.Deactive());
            Assert.False(oTag.ReadPage(4, oPage, 0));
        }
    }

    [Fact]
    public void HitagSWritesAndChecksAnId64AndFailsWithNoCard()
    {
        Reader.Use("HITAGS=0102030400000000");
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            HitagS oTag = new HitagS(oDev);
            ID64 oId = new ID64(Assistant.HexToBytes("0A1B2C3D4E"), 0);
            Assert.True(oTag.Active());
            Assert.True(oTag.FormatPigeon(oId, false, false));
            Assert.True(oTag.CheckId64(oId));

            byte[] oMemory = new byte[16];
            oTag.ReadPage(0, oMemory, 0);
            oTag.ReadPage(1, oMemory, 4);
            oTag.ReadPage(4, oMemory, 8);
            oTag.ReadPage(5, oMemory, 12);
            Assert.Equal("0A1B2C3D4E", PTDevice.ScanRecord.ParseTTF("HITAGS=" + Assistant.ToHexString(oMemory, 0, 16)).GetID64().ToString());
        }

        Reader.Use(Reader.TAGS);
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            HitagS oTag = new HitagS(oDev);
            Assert.False(oTag.Active());
            Assert.NotEqual(0, oTag.ErrorCode);
            Assert.Null(oTag.UID);
        }
    }

    [Fact]
    public void EM4026ScannerCountsAndReadsTheTagsSeenSinceStart()
    {
        Reader.Use(Reader.TAGS);
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            EM4026Scanner oScanner = new EM4026Scanner(oDev);
            Assert.Equal(0, oScanner.GetCount());
            oScanner.Start();
            oScanner.Stop();
            Assert.Equal(2, oScanner.GetCount());
            Assert.Equal("0A0B0C0D0E00", Assistant.ToHexString(oScanner.GetTag(1), 0, 6));
            Assert.Throws<DeviceException>(() => oScanner.GetTag(2));
            oScanner.Clear();
            Assert.Equal(0, oScanner.GetCount());
        }
    }

    [Fact]
    public void SerialPortRefusesBadNamesTimesOutAndClears()
    {
        Reader.Use(null);
        Assert.False(new SerialPort("LPT1").Open());
        Assert.Equal(DeviceErrors.INVALID_PORT_PARAMS, Assert.Throws<DeviceException>(() => new SerialPort("LPT1", "BAUD=9600")).ErrorCode);
        Assert.Equal(DeviceErrors.INVALID_PORT_PARAMS, Assert.Throws<DeviceException>(() => new SerialPort("COM1", "TIMEOUT=10")).ErrorCode);
        Assert.Equal(DeviceErrors.PORT_NOT_OPEN, Assert.Throws<DeviceException>(() => new SerialPort("COM1").ReadByte()).ErrorCode);

        SerialPort oPort = new SerialPort("\\\\.\\COM9");
        Assert.True(oPort.Open());
        oPort.Timeout = 100;
        DateTime oStart = DateTime.Now;
        Assert.Equal(DeviceErrors.READ_TIMEOUT, Assert.Throws<DeviceException>(() => oPort.ResvRawPacket()).ErrorCode);
        Assert.True(DateTime.Now - oStart >= TimeSpan.FromMilliseconds(190));

        // Clear drops a reply that was not read.
        oPort.SendDataPacket(new Command(0x41, 0x01, 0).ToDataPackets(55, 0)[0]);
        oPort.Clear();
        Assert.Equal(DeviceErrors.READ_TIMEOUT, Assert.Throws<DeviceException>(() => oPort.ResvRawPacket()).ErrorCode);
        oPort.Close();
        Assert.False(oPort.IsOpen);
    }
}
