using System;
using DeviceSDK;
using Xunit;

/// <summary>
/// Sets what the stand-in reader holds; tests that do so share one collection and run one at a time.
/// </summary>
[CollectionDefinition("Reader", DisableParallelization = true)]
public class Reader
{
    public const string TAGS = "ID64=123456789A;FDXB=141A99BEDCF90080123400;EM4026=0102030405;EM4026=0A0B0C0D0E";

    public static void Use(string strTags, string strModel = null, string strNodes = null)
    {
        Environment.SetEnvironmentVariable("DEVICESDK_TAGS", strTags);
        Environment.SetEnvironmentVariable("DEVICESDK_MODEL", strModel);
        Environment.SetEnvironmentVariable("DEVICESDK_NODES", strNodes);
    }

    public static T Open<T>(T oDevice) where T : Device
    {
        Assert.True(oDevice.Port.Open());
        return oDevice;
    }
}
