using System;
using System.Collections;
using System.Collections.Generic;
using DeviceSDK;
using DeviceSDK.Miscellaneous;
using Xunit;

public class CodecTests
{
    /// <summary>
    /// The stream one bit on around its ring, so that the header's one bit stands at index 9.
    /// </summary>
    static BitArray Rotated(BitArray oBits)
    {
        BitArray oRotated = new BitArray(oBits.Length);
        for (int i = 0; i < oBits.Length; i++)
            oRotated[i] = oBits[(i + 1) % oBits.Length];
        return oRotated;
    }

    [Fact]
    public void DesKeyEncryptsTheStandardVectorAndDecryptsItBack()
    {
        DesKey oKey = new DesKey(Assistant.HexToBytes("133457799BBCDFF1"));
        byte[] oCipher = oKey.Encrypt(Assistant.HexToBytes("0123456789ABCDEF"));
        Assert.Equal("85E813540F0AB405", Assistant.ToHexString(oCipher, 0, 8));
        Assert.Equal("0123456789ABCDEF", Assistant.ToHexString(oKey.Decrypt(oCipher), 0, 8));
    }

    [Fact]
    public void FdxbStreamRoundTripsAndADamagedOneGivesNull()
    {
        ISO11784 oCode = new ISO11784();
        oCode.AID = (1UL << 63) | (999UL << 38) | 123456789012UL;
        oCode.Trailer[0] = 0x12;
        oCode.Trailer[2] = 0x34;

        BitArray oBits = oCode.CreateFDXB();
        ISO11784 oBack = ISO11784.ParseFDXB(oBits);
        Assert.Equal(oCode.AID, oBack.AID);
        Assert.Equal(oCode.Trailer, oBack.Trailer);
        Assert.Equal("999123456789012", oBack.ToString());
        Assert.Equal(oCode.AID, ISO11784.ParseFDXB(Rotated(oBits)).AID);

        oBits[20] = !oBits[20];
        Assert.Null(ISO11784.ParseFDXB(oBits));
        oBits[20] = !oBits[20];
        oBits[19] = false;   // the stop bit after the first ID byte
        Assert.Null(ISO11784.ParseFDXB(oBits));
    }

    [Fact]
    public void Id64StreamRoundTripsAndBadParityOrHeaderGivesNull()
    {
        ID64 oCode = new ID64(new byte[] { 0, 0x12, 0x34, 0x56, 0x78, 0x9A }, 1);
        BitArray oBits = oCode.CreateFDX();
        Assert.Equal("123456789A", ID64.ParseFDX(oBits).ToString());

        oBits[10] = !oBits[10];
        Assert.Null(ID64.ParseFDX(oBits));
        oBits[10] = !oBits[10];
        oBits[0] = false;
        Assert.Null(ID64.ParseFDX(oBits));
    }

    [Fact]
    public void FdxmRoundTripsInDecimalHexAndDesModes()
    {
        FDXMData oDecimal = FDXMData.ParseFDXM(new FDXMData("CHN", 123456789012UL, null).CreateFDXM(), false);
        Assert.Equal("CHN123456789012", oDecimal.ToString());
        Assert.Equal("CHN123456789012", FDXMData.ParseFDXM(Rotated(new FDXMData("CHN", 123456789012UL, null).CreateFDXM()), false).ToString());

        FDXMData oHex = new FDXMData("FR", "0A0B0C0D0E", new byte[] { FDXMData.HEXMODE, 0, 1 });
        Assert.Equal("FR0A0B0C0D0E", FDXMData.ParseFDXM(oHex.CreateFDXM(), false).ToString());

        FDXMData oCrypt = new FDXMData("DEU", 42UL, new byte[] { FDXMData.CRYPTMODE, 0, 2 });
        BitArray oBits = oCrypt.CreateFDXM();
        Assert.NotEqual(oCrypt.Data, FDXMData.ParseFDXM(oBits, false).Data);
        FDXMData oBack = FDXMData.ParseFDXM(oBits, true);
        Assert.Equal("DEU", oBack.Country);
        Assert.Equal(42UL, oBack.DigitCode);

        oBits[30] = !oBits[30];
        Assert.Null(FDXMData.ParseFDXM(oBits, true));
    }

    [Fact]
    public void FdxmParsedWithCryptKeepsThePlainDataOfAnUnencryptedStream()
    {
        BitArray oBits = new FDXMData("ITA", 7UL, null).CreateFDXM();
        FDXMData oBack = FDXMData.ParseFDXM(oBits, true);
        Assert.Equal("ITA", oBack.Country);
        Assert.Equal(7UL, oBack.DigitCode);
    }

    [Fact]
    public void CommandSplitIntoPacketsComesBackWholeAndABadCrcIsRefused()
    {
        Command oCmd = new Command(0x41, 0x12, 100);
        for (int i = 0; i < 100; i++)
            oCmd.Params[i] = (byte)(i + 0x10);

        RawPacket[] oPackets = oCmd.ToDataPackets(20, 6);
        Assert.Equal(6, oPackets.Length);
        List<RawPacket> oReceived = new List<RawPacket>();
        byte[] oWire = null;
        foreach (RawPacket oPacket in oPackets)
        {
            Assert.Equal(2, oPacket.FrameId);
            oWire = new byte[oPacket.FrameSize + 2];
            oPacket.ToBytes(oWire, 2);
            oReceived.Add(new RawPacket(oWire, 2, (short)(oWire.Length - 2)));
        }
        Assert.True(oReceived[5].IsLastPacket());

        Response oRsp = Response.CreateFromPackets(oReceived);
        Assert.Equal(0x41 + 0x12 * 256, oRsp.ErrorCode);
        Assert.Equal(oCmd.Params, oRsp.Params);

        oWire[7] ^= 0x01;
        DeviceException oError = Assert.Throws<DeviceException>(() => new RawPacket(oWire, 2, (short)(oWire.Length - 2)));
        Assert.Equal(DeviceException.ERRCODE_COMM_CRC, oError.ErrorCode);
    }
}
