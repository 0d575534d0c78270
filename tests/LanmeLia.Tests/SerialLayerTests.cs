/*
 * Drives SerialPortHelper and DeviceModelDetector against FakeDevice pseudo-terminals that answer
 * fixed commands. Each test that talks to a device probes its version first on that port; the
 * probe records a per-port read profile of how many lines a reply has and which of them holds the
 * answer. ReadProfile looks that profile up in SerialPortHelper's private static dictionary by
 * reflection, so a test can check what the probe stored. DeviceModelDetector is checked without a
 * device, from version strings alone.
 */
using System.Collections;
using System.Reflection;
using LanmeLia.Helpers;
using Xunit;

namespace LanmeLia.Tests;

public class SerialLayerTests
{
    private const string UsbDesc = "USB Serial Device (COM3)";

    /// <summary>
    /// The field name and the LineCount and ResponseLineIndex property names must match
    /// SerialPortHelper; if any is renamed, or no profile exists for the port, the null-forgiving
    /// lookups throw.
    /// </summary>
    private static (object? LineCount, object? ResponseLineIndex) ReadProfile(string portName)
    {
        var profiles = (IDictionary)typeof(SerialPortHelper)
            .GetField("PortReadProfiles", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var profile = profiles[portName]!;
        return (profile.GetType().GetProperty("LineCount")!.GetValue(profile),
                profile.GetType().GetProperty("ResponseLineIndex")!.GetValue(profile));
    }

    [Fact]
    public void VersionProbe_ReturnsVersionLineAndSetsReadProfile()
    {
        using (var device = new FakeDevice(new Dictionary<string, string> { ["VERSION#"] = "VERSION:GS915_V1.0" }))
        using (var port = device.OpenPort())
        {
            // With a description other than the USB one the probe returns an empty string and, as
            // the next check shows, writes nothing to the port.
            Assert.Equal(string.Empty, SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(port, "Some Modem (COM9)"));
            // The pause gives any reply time to arrive, so an empty buffer shows that no command
            // was sent.
            Thread.Sleep(200);
            Assert.Equal(0, port.BytesToRead); // nothing was sent, so the device said nothing

            Assert.Equal("VERSION:GS915_V1.0", SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(port, UsbDesc));
            // A GS915 reply gives a two-line profile with the answer on the first line, index 0.
            Assert.Equal((2, 0), ReadProfile(port.PortName));
        }

        // The S20_4G reply layout fixes the profile at two lines with the answer on the second.
        using (var device = new FakeDevice(new Dictionary<string, string> { ["VERSION#"] = "Version: S20_4G_V2" }))
        using (var port = device.OpenPort())
        {
            Assert.Equal("Version: S20_4G_V2", SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(port, UsbDesc));
            Assert.Equal((2, 1), ReadProfile(port.PortName));
        }
    }

    [Fact]
    public void SendAndGetResponse_SettingReadsBack_AndErrorsComeBackAsSuch()
    {
        using var device = new FakeDevice(new Dictionary<string, string>
        {
            ["VERSION#"] = "VERSION:GS915_V1.0",
            ["SOSALM#"] = "SOSALM:ON,1",
            ["APN#"] = "ERROR: 2",
        });
        using var port = device.OpenPort();
        SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(port, UsbDesc);
        var helper = new SerialPortHelper("GS915_V1.0"); // wraps commands in AT^GT_CM=

        Assert.Equal("SOSALM:ON,1", helper.SendAndGetResponse(port, "SOSALM#"));
        // A setting is acknowledged with "OK", and the next query reads the new values back, so
        // the fake device keeps state between commands.
        Assert.Equal("OK", helper.SendAndGetResponse(port, "SOSALM,OFF,2#"));
        Assert.Equal("SOSALM:OFF,2", helper.SendAndGetResponse(port, "SOSALM#"));
        // An error reply is returned as the response text, not raised as an exception.
        Assert.Equal("ERROR: 2", helper.SendAndGetResponse(port, "APN#"));
        Assert.Equal("UNKNOWN CMD!", helper.SendAndGetResponse(port, "NOSUCH#"));
    }

    [Fact]
    public void GetDeviceData_FillsFieldsFromParamReply()
    {
        using var device = new FakeDevice(new Dictionary<string, string>
        {
            ["VERSION#"] = "VERSION:GS900LA_V3",
            ["PARAM#"] = "IMEI:860000000000001;ICCID:89860000000000000001;TIMER:10,30;SENDS:1;HBT:5;"
                + "SENSORSET:10,2,3,1;DEFENSE TIME:10;TIMEZONE:E,8,0",
        });
        using var port = device.OpenPort();
        SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(port, UsbDesc);

        // The returned object's properties are read by name through reflection in Field.
        object data = SerialPortHelper.getDeviceData(port, "GS900LA_V3");
        string Field(string name) => (string)data.GetType().GetProperty(name)!.GetValue(data)!;

        Assert.Equal("860000000000001", Field("Imei"));
        Assert.Equal("89860000000000000001", Field("Iccid"));
        Assert.Equal("10,30", Field("Timer"));
        Assert.Equal("1", Field("Sends"));
        Assert.Equal("5", Field("Hbt"));
        Assert.Equal("10,2,3,1", Field("SensorSet"));
        Assert.Equal("10", Field("DefenseTime"));
        Assert.Equal("E,8,0", Field("TimeZone"));
        // A field absent from the PARAM reply, IMSI here, reads "Not Found".
        Assert.Equal("Not Found", Field("Imsi"));
    }

    [Theory]
    [InlineData("GS915_V1.0", "GS915")]
    [InlineData("GS9X5_V1.0", "GS9X5")]
    [InlineData("GS935_V1.0", "GS935")]
    [InlineData("GS900_V1.0", "GS900")]
    [InlineData("GS900LA_V1.0", "GS900LA")]
    [InlineData("GS900EC_V1.0", "GS900EC")]
    [InlineData("GS950EC_V1.0", "GS950EC")]
    [InlineData("HE114ULC_V1.0", "HE114ULC")]
    [InlineData("S20_4G_V1.0", "S20_4G")]
    [InlineData("FM6300_V1.0", "FM6300")]
    [InlineData("VERSION:GS900EC_V2", "GS900EC")]
    [InlineData("Version: S20_4G_V2", "S20_4G")]
    [InlineData("GS999_V1.0", "Unknown")]
    [InlineData("", "Unknown")]
    public void DeviceModelDetector_MapsVersionToModel(string version, string model)
    {
        // Both detector entry points must agree; the model is found with or without a "VERSION:"
        // or "Version: " prefix, and an unmatched or empty version gives "Unknown".
        Assert.Equal(model, DeviceModelDetector.DetectDeviceModel(version));
        Assert.Equal(model, DeviceModelDetector.DetectDeviceModelFromVersion(version));
    }
}
