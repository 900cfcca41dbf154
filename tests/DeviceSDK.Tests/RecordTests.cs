/*
 * Builds tag data as hex text and checks that PTDevice and BTHandPos records parse it into the
 * right record type, with accessors and ToString giving the expected values. Hitag packs tag bits
 * into the page layout the Hitag S records read, and Aid builds an ISO11784 value whose AID prints
 * as 999123456789012.
 */
using System;
using System.Text;
using DeviceSDK;
using Xunit;

public class RecordTests
{
    const string FDXB = "141A99BEDCF90080123400";                  // 999 123456789012, trailer 12 34 00
    /// <summary>
    /// The bytes 01020304 are read back as UID 04030201, and 41424300 as the code ABC.
    /// </summary>
    const string AUTH = "141A99BEDCF90080" + "01020304" + "41424300" + "00000000";

    /// <summary>
    /// Hitag S tag data: UID, page 1 with the config byte, then the pages from 4 as a tag holds
    /// them (highest bit first).
    /// </summary>
    static string Hitag(byte bytConfig, System.Collections.BitArray oBits, int nBytes)
    {
        return "01020304" + "00" + bytConfig.ToString("X2") + "0000" +
            Assistant.ToHexString(Assistant.ToBytes(oBits, 0, nBytes, true), 0, nBytes);
    }

    static ISO11784 Aid()
    {
        ISO11784 oAid = new ISO11784();
        // Country 999 sits above the 38 bits holding 123456789012, which fits because 2^38 is
        // 274877906944; bit 63 is set as well.
        oAid.AID = (999UL << 38) | 123456789012UL | (1UL << 63);
        return oAid;
    }

    [Fact]
    public void PTDeviceRecordsParseEveryTypeWithTheirAccessors()
    {
        Assert.Equal("123456789A", PTDevice.ScanRecord.ParseTTF("ID64=123456789A").GetID64().ToString());
        // Spaces around the name and lower case are accepted.
        PTDevice.ScanRecord oFdxb = PTDevice.ScanRecord.ParseTTF(" fdxb =" + FDXB);
        Assert.IsType<PTDevice.FDXBRecord>(oFdxb);
        Assert.Equal("999123456789012", oFdxb.GetAID().ToString());
        Assert.Equal(0x34, oFdxb.GetAID().Trailer[1]);
        // The same data under HDX yields an HDXRecord, so the record type follows the name.
        Assert.IsType<PTDevice.HDXRecord>(PTDevice.ScanRecord.ParseTTF("HDX=" + FDXB));
        Assert.IsType<PTDevice.UnknownRecord>(PTDevice.ScanRecord.ParseTTF("XYZ=01"));

        PTDevice.ScanRecord oAuth = PTDevice.ScanRecord.ParseTTF("CRYPT=" + AUTH);
        Assert.Equal("ABC", oAuth.AuthCode);
        Assert.Equal("04030201", oAuth.GetUID());
        Assert.Equal("999123456789012", oAuth.GetAID().ToString());

        // The first 24 hex digits are the FDXB bytes and the UID, followed by the bytes expected
        // to give 2005 and city code 0571.
        PTDevice.ScanRecord oPet = PTDevice.ScanRecord.ParseTTF("PET=" + AUTH.Substring(0, 24) + "3C000000" + "0571");
        Assert.Equal(2005, oPet.VerifiedYear);
        Assert.Equal("0571", oPet.CityCode);
        Assert.Equal("04030201", oPet.GetUID());

        DateTime oTime = new DateTime(2020, 5, 6, 7, 8, 9);
        // The zero padding after T1 is dropped from the task id.
        PTDevice.ScanRecord oTask = PTDevice.ScanRecord.BuildRecord(PTDevice.ScanRecord.RecordType.RT_TASK, oTime, Encoding.ASCII.GetBytes("T1\0\0"));
        Assert.Equal("T1", oTask.GetTaskId());
        Assert.Equal(oTime, oTask.ScanTime);
        // Rebuilding from RawData must give the same bytes.
        Assert.Equal(oTask.RawData, PTDevice.ScanRecord.BuildRecord(oTask.RawData).RawData);
        Assert.Equal("4711", PTDevice.ScanRecord.BuildRecord(PTDevice.ScanRecord.RecordType.RT_BARCOARD, oTime, Encoding.ASCII.GetBytes("4711")).GetBarcoard());
        Assert.Equal("4006381333931", new PTDevice.BarcoardRecord(oTime, Encoding.ASCII.GetBytes("4006381333931")).GetBarcoard());

        FDXMData oFdxm = new FDXMData("CHN", 77UL, null);
        byte[] oPlain = new byte[11];
        // The 11 plain bytes are the 8 data bytes, then the 3 trailer bytes; CHN and 77 print with
        // the number padded to 12 digits.
        Array.Copy(oFdxm.Data, oPlain, 8);
        Array.Copy(oFdxm.Trailer, 0, oPlain, 8, 3);
        Assert.Equal("CHN000000000077", PTDevice.ScanRecord.BuildRecord(PTDevice.ScanRecord.RecordType.RT_FDXM, oTime, oPlain).GetFDXM().ToString());
    }

    [Fact]
    public void PTDeviceHitagsRecordDecodesItsMemoryByTheConfigByte()
    {
        ID64 oId = new ID64(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A }, 0);
        // The config byte picks the decoding: 0x24 and 0x34 give an ID64 from 8 bytes, while 0x48
        // gives an FDX-B code and 0x08 an FDXM code from 16 bytes.
        PTDevice.ScanRecord oId64 = PTDevice.ScanRecord.ParseTTF("HITAGS=" + Hitag(0x24, oId.CreateFDX(), 8));
        Assert.Equal("04030201", oId64.GetUID());
        Assert.Equal("123456789A", oId64.GetID64().ToString());
        Assert.Null(oId64.GetAID());

        Assert.Equal("999123456789012", PTDevice.ScanRecord.ParseTTF("HITAGS=" + Hitag(0x48, Aid().CreateFDXB(), 16)).GetAID().ToString());
        Assert.Equal("FR000000000009", PTDevice.ScanRecord.ParseTTF("HITAGS=" + Hitag(0x08, new FDXMData("FR", 9UL, null).CreateFDXM(), 16)).GetFDXM().ToString());
    }

    [Fact]
    public void BTHandPosRecordsParseAndPrintAsTtfText()
    {
        // A line with no '=' yields null.
        Assert.Null(BTHandPos.ScanRecord.ParseTTF("FDXB"));
        Assert.Equal("999123456789012", BTHandPos.ScanRecord.ParseTTF("HDX=" + FDXB).GetAID().ToString());
        Assert.StartsWith("ID64=123456789A,TIME=", BTHandPos.ScanRecord.ParseTTF("id64=123456789A").ToString());
        BTHandPos.ScanRecord oAuth = BTHandPos.ScanRecord.ParseTTF("AUTH=" + AUTH);
        Assert.Equal("ABC", oAuth.AuthCode);
        Assert.Equal("04030201", oAuth.GetUID());
        Assert.StartsWith("FDX-B=999123456789012,AUTH=ABC,TIME=", oAuth.ToString());
        Assert.StartsWith("HITAGS=04030201,FDX-B=999123456789012,TIME=", BTHandPos.ScanRecord.ParseTTF("HITAGS=" + Hitag(0x48, Aid().CreateFDXB(), 16)).ToString());
        Assert.StartsWith("HITAGS=04030201,ID64=123456789A,TIME=", BTHandPos.ScanRecord.ParseTTF("HITAGS=" + Hitag(0x34, new ID64(Assistant.HexToBytes("123456789A"), 0).CreateFDX(), 8)).ToString());

        // Bytes 0 and 1 are little-endian, so 0x10 + 0x0E*256 = 3600; byte 4 at 0xFF is read as a
        // task record, and bytes 6 and 7 hold T2.
        byte[] oRaw = new byte[32];
        oRaw[0] = 0x10;           // 3600 seconds after 2000-01-01
        oRaw[1] = 0x0E;
        oRaw[4] = 0xFF;
        oRaw[5] = 3;
        oRaw[6] = (byte)'T';
        oRaw[7] = (byte)'2';
        BTHandPos.ScanRecord oTask = BTHandPos.ScanRecord.BuildRecord(oRaw);
        Assert.Equal("TASK=T2,TIME=2000-01-01 01:00:00", oTask.ToString());
        // Changing byte 4 to 0x41 gives an UnknownRecord.
        oRaw[4] = 0x41;
        Assert.IsType<BTHandPos.UnknownRecord>(BTHandPos.ScanRecord.BuildRecord(oRaw));
    }
}
