/*
 * Drives a PTDevice against the reader contents set by Reader.Use and checks records, settings,
 * tasks, the text monitor and the HID transport. Each test sets the contents first and opens the
 * port through Reader.Open, which asserts that it opened. The monitor test also checks that
 * commands fail while the monitor runs and work again after Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DeviceSDK;
using Xunit;

[Collection("Reader")]
public class PTDeviceTests
{
    [Fact]
    public void RecordsAreCountedReadAndClearedWithThePassword()
    {
        Reader.Use(Reader.TAGS);
        using (PTDevice oDev = Reader.Open(new PTDevice("COM3", "BAUD=57600")))
        {
            // Reader.TAGS lists four tags, so there are four records.
            Assert.Equal(4, oDev.GetRecordCount());
            // Index 0xFFFF is expected to give the ID64 record, the same one index 0 gives.
            Assert.Equal("123456789A", oDev.GetRecord(0xFFFF).GetID64().ToString());
            Assert.Equal("999123456789012", oDev.GetRecord(1).GetAID().ToString());
            Assert.True(DateTime.Now - oDev.GetRecord(1).ScanTime < TimeSpan.FromMinutes(1));
            // Indexes run from 0 to 3 here, so 4 must throw with a nonzero code.
            Assert.NotEqual(0, Assert.Throws<DeviceException>(() => oDev.GetRecord(4)).ErrorCode);

            Assert.NotEqual(0, Assert.Throws<DeviceException>(() => oDev.ClearRecords("WRONGPWD", 0)).ErrorCode);
            // Clearing one record drops the first, so the FDXB record moves to index 0.
            oDev.ClearRecords(1);
            Assert.Equal("999123456789012", oDev.GetRecord(0).GetAID().ToString());
            // The right password with 0 clears every remaining record.
            oDev.ClearRecords("CHANGEME", 0);
            Assert.Equal(0, oDev.GetRecordCount());
        }
    }

    [Fact]
    public void SettingsAreSetAndReadBack()
    {
        Reader.Use(null);
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            oDev.SetShutDelay(15);
            oDev.SetBeepMode(3);
            oDev.SetScanMode(1);
            oDev.SetTaskMode(2);
            // Each getter must return the value its setter wrote.
            Assert.Equal(new byte[] { 15, 3, 1, 2 }, new byte[] { oDev.GetShutDelay(), oDev.GetBeepMode(), oDev.GetScanMode(), oDev.GetTaskMode() });

            char chSuffix;
            oDev.EnableKB('\t');
            Assert.True(oDev.GetKBSuffix(out chSuffix));
            Assert.Equal('\t', chSuffix);
            oDev.DisableKB();
            Assert.False(oDev.GetKBSuffix(out chSuffix));
        }
    }

    [Fact]
    public void TasksAreSelectedCountedAndEdited()
    {
        Reader.Use(null);
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            oDev.CreateTask("FIELD-7");
            oDev.SelectTask("FIELD-7");
            Assert.Equal("FIELD-7", oDev.GetTaskId());
            Assert.Equal(1, oDev.GetTaskCount());
            // With no tags set, the only record is the task record, carrying the selected id.
            Assert.Equal("FIELD-7", oDev.GetRecord(0).GetTaskId());

            oDev.StartTasks();
            // AddTask returns each task's zero-based index, and EndTasks returns the count, here
            // 2.
            Assert.Equal(0, oDev.AddTask("A1", 2, "Barn"));
            Assert.Equal(1, oDev.AddTask("A2", 5, "Meadow \u00e9"));
            Assert.Equal(2, oDev.EndTasks());

            string strId, strName;
            byte nRepeat;
            oDev.GetTask(1, out strId, out nRepeat, out strName);
            Assert.Equal(new object[] { "A2", (byte)5, "Meadow \u00e9" }, new object[] { strId, nRepeat, strName });
            Assert.Throws<DeviceException>(() => oDev.GetTask(2, out strId, out nRepeat, out strName));
        }
    }

    [Fact]
    public void MonitorRaisesTextAndRecordsAndCommandsWaitForIt()
    {
        // A Hitag S memory longer than a record holds comes as the 26 bytes of its record; a line
        // with no '=' is text alone.
        string strHitag = "HITAGS=" + new string('A', 128);
        Reader.Use("ID64=123456789A;FDXB=141A99BEDCF90080123400;LOW BATTERY;" + strHitag);
        using (PTDevice oDev = Reader.Open(new PTDevice(new SerialPort("COM1"))))
        {
            List<string> oLines = new List<string>();
            List<PTDevice.ScanRecord> oRecords = new List<PTDevice.ScanRecord>();
            // Three of the four lines are records; LOW BATTERY has no '=' and raises only text.
            CountdownEvent oDone = new CountdownEvent(3);
            oDev.TTFMonitor.TextNotify += (oSrc, strLine) => oLines.Add(strLine);
            oDev.TTFMonitor.RecordNotify += (oSrc, oRecord) => { oRecords.Add(oRecord); oDone.Signal(); };
            oDev.TTFMonitor.Start();

            Assert.True(oDone.Wait(5000));
            // The Hitag line is cut to 59 characters: 7 for the name and '=', and 52 hex digits
            // for the 26 bytes.
            Assert.Equal(new[] { "ID64=123456789A", "FDXB=141A99BEDCF90080123400", "LOW BATTERY", strHitag.Substring(0, 7 + 52) }, oLines);
            Assert.Equal("999123456789012", oRecords[1].GetAID().ToString());
            // While the monitor runs, a command is expected to fail with ERRCODE_COMM_THREAD.
            Assert.Equal(DeviceException.ERRCODE_COMM_THREAD, Assert.Throws<DeviceException>(() => oDev.GetRecordCount()).ErrorCode);

            // The stopped monitor's read must not take a byte of the replies that follow at once.
            oDev.TTFMonitor.Stop();
            // Many repeats make a lost reply byte show up; the count is 3 because three lines were
            // records.
            for (int i = 0; i < 2000; i++)
                Assert.Equal(3, oDev.GetRecordCount());
        }
    }

    [Fact]
    public void CommandsRunOverHid()
    {
        Reader.Use(Reader.TAGS);
        Assert.NotNull(HIDPort.FindTheHID(0));
        // A port named USB1 must fail to open.
        Assert.False(new HIDPort("USB1", null).Open());
        // A command on a port that was never opened fails with PORT_NOT_OPEN.
        Assert.Equal(DeviceErrors.PORT_NOT_OPEN, Assert.Throws<DeviceException>(() => new PTDevice(new HIDPort("USB", null)).GetRecordCount()).ErrorCode);
        using (PTDevice oDev = Reader.Open(new PTDevice("USB", null)))
        {
            // Over HID the device has no text monitor.
            Assert.Null(oDev.TTFMonitor);
            Assert.Equal(4, oDev.GetRecordCount());
            Assert.Equal("123456789A", oDev.GetRecord(0).GetID64().ToString());
            oDev.StartTasks();
            Assert.Equal(0, oDev.AddTask("HID-TASK", 1, "Over a feature report"));
        }

        // A command and a reply of two feature reports each.
        Reader.Use(null, null, "0011223344556677:1234");
        using (ZigBeeDevice oDev = Reader.Open(new ZigBeeDevice("hid", 0)))
        {
            // The 0x7E at data index 70 must come back at reply index 75 of a 77-byte reply.
            byte[] oData = new byte[71], oReply;
            short nReplyLen;
            oData[70] = 0x7E;
            oDev.Send_Radio_Unicast(0x1234, 6, 1, 2, 0x21, oData, 71, out oReply, out nReplyLen);
            Assert.Equal(77, nReplyLen);
            Assert.Equal(0x7E, oReply[75]);
        }
    }
}
