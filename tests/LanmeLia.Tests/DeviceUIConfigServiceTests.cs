/*
 * Tests the static DeviceUIConfigService. It loads a per-model JSON file and answers, for the
 * model set as current, whether views, group boxes and commands are shown or enabled, along with
 * limits such as server counts, number counts and supported sources. The shipped file is checked
 * for every detector model name and for sample answers on three models. A temp file checks that a
 * hidden view hides its groups and that a disabled group hides. It also checks that an unlisted
 * model, a malformed file and a missing file each leave no configuration. In that state every
 * view, group and command is reported shown and enabled.
 */
using LanmeLia.Models;
using Xunit;

namespace LanmeLia.Tests;

// The service is static: these tests share it, so they stay in one class (run one after another).
public class DeviceUIConfigServiceTests
{
    /// <summary>
    /// Read from the test output folder, so the shipped DeviceUIConfig.json must be copied there at
    /// build.
    /// </summary>
    private static readonly string ShippedFile = Path.Combine(AppContext.BaseDirectory, "DeviceUIConfig.json");

    [Fact]
    public void ShippedFile_AnswersPerModel()
    {
        DeviceUIConfigService.LoadConfiguration(ShippedFile);

        // Every name the model detector returns has an entry.
        foreach (var model in new[] { "GS915", "GS9X5", "GS935", "GS900", "GS900LA", "GS900EC", "GS950EC", "HE114ULC", "S20_4G", "FM6300", "Unknown" })
        {
            // A non-null config for each name shows that every name, Unknown included, has its own
            // entry rather than falling into the no-configuration state.
            DeviceUIConfigService.SetCurrentDevice(model);
            Assert.NotNull(DeviceUIConfigService.GetCurrentDeviceConfig());
        }

        DeviceUIConfigService.SetCurrentDevice("GS915");
        Assert.True(DeviceUIConfigService.IsViewVisible("DataAcquisitionView"));
        Assert.True(DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "Collision Alarm"));
        Assert.True(DeviceUIConfigService.IsCommandEnabled("DeviceDetailView", "CutFuel"));
        // For GS915 the center-number group has no MaxNumbers, and Movement Source lists no
        // sources, which comes back as an empty list rather than null.
        Assert.Null(CenterMaxNumbers());
        Assert.Empty(DeviceUIConfigService.GetSupportedSources("SystemView", "Movement Source"));

        DeviceUIConfigService.SetCurrentDevice("HE114ULC");
        Assert.False(DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "Collision Alarm"));
        Assert.Equal("No collision sensor", DeviceUIConfigService.GetGroupBoxConfig("AlarmSettingView", "Collision Alarm")?.Reason);
        Assert.True(DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "SOS Button Alarm"));
        Assert.False(DeviceUIConfigService.IsCommandEnabled("DeviceDetailView", "CutFuel"));
        Assert.True(DeviceUIConfigService.IsCommandEnabled("DeviceDetailView", "RebootDevice"));
        // HE114ULC limits the center numbers to 2 and the GPRS servers to 1, and its single server
        // offers TCP only.
        Assert.Equal(2, CenterMaxNumbers());
        Assert.False(DeviceUIConfigService.ShouldShowAccFields("DataAcquisitionView", "Positioning Frequency Configuration"));
        Assert.Equal(1, DeviceUIConfigService.GetMaxServers("GPRSSettingsView", "GPRS Configuration"));
        var servers = DeviceUIConfigService.GetGroupBoxConfig("GPRSSettingsView", "GPRS Configuration")!.ServerCapabilities!;
        Assert.Equal(new[] { "TCP" }, servers["Server 1"].Protocols);

        // Unknown is a real entry, not the fallback: it shows views but hides Collision Alarm and
        // disables RebootDevice, whereas AssertNoConfiguration expects everything enabled.
        DeviceUIConfigService.SetCurrentDevice("Unknown");
        Assert.True(DeviceUIConfigService.IsViewVisible("SystemView"));
        Assert.False(DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "Collision Alarm"));
        Assert.False(DeviceUIConfigService.IsCommandEnabled("DeviceDetailView", "RebootDevice"));
    }

    [Fact]
    public void HiddenView_Sources_UnlistedModel_AndBadFiles()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, """
                { "M1": { "Views": {
                    "SMSSettingsView": { "Enabled": false },
                    "SystemView": { "GroupBoxes": {
                        "Movement Source": { "SupportedSources": ["GPS", "ACC"] },
                        "Low Power Mode": { "Enabled": false } } } } } }
                """);
            DeviceUIConfigService.LoadConfiguration(path);
            DeviceUIConfigService.SetCurrentDevice("M1");
            // A hidden view hides its groups even when they are not listed.
            Assert.False(DeviceUIConfigService.IsViewVisible("SMSSettingsView"));
            Assert.False(DeviceUIConfigService.IsGroupBoxVisible("SMSSettingsView", "Delay Defense Settings"));
            Assert.False(DeviceUIConfigService.IsGroupBoxVisible("SystemView", "Low Power Mode"));
            Assert.Equal(new[] { "GPS", "ACC" }, DeviceUIConfigService.GetSupportedSources("SystemView", "Movement Source"));

            // A model the file does not hold: no configuration, everything shown and enabled.
            DeviceUIConfigService.SetCurrentDevice("UNKNOWN_MODEL");
            AssertNoConfiguration();

            // A malformed or missing file leaves no model configured.
            DeviceUIConfigService.SetCurrentDevice("M1");
            File.WriteAllText(path, "{ \"M1\": { \"Views\": ");
            DeviceUIConfigService.LoadConfiguration(path);
            AssertNoConfiguration();
            DeviceUIConfigService.LoadConfiguration(path + ".missing");
            AssertNoConfiguration();
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RunDemo_RunsAgainstShippedFile()
    {
        // RunDemo writes to Console. Output is captured in a StringWriter, and Console is restored
        // in finally so a failure does not leave later tests writing into it.
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            LanmeLia.Tests.DeviceUIConfigTest.RunDemo();
        }
        finally
        {
            Console.SetOut(original);
        }

        var text = output.ToString();
        // The captured text must hold no WARNING line and must include the GS900 section with one
        // GPRS server.
        Assert.DoesNotContain("WARNING", text);
        Assert.Contains("--- Testing Device: GS900 ---", text);
        Assert.Contains("Max GPRS Servers: 1", text);
    }

    /// <summary>
    /// The null-conditional gives null both when the group has no config for the current model and
    /// when it sets no MaxNumbers.
    /// </summary>
    private static int? CenterMaxNumbers() =>
        DeviceUIConfigService.GetGroupBoxConfig("SMSSettingsView", "Center Number & SMS Alarms")?.MaxNumbers;

    /// <summary>
    /// The fallback state: no config object, and views, groups and commands all reported visible or
    /// enabled.
    /// </summary>
    private static void AssertNoConfiguration()
    {
        Assert.Null(DeviceUIConfigService.GetCurrentDeviceConfig());
        Assert.True(DeviceUIConfigService.IsViewVisible("SMSSettingsView"));
        Assert.True(DeviceUIConfigService.IsGroupBoxVisible("AlarmSettingView", "Collision Alarm"));
        Assert.True(DeviceUIConfigService.IsCommandEnabled("DeviceDetailView", "CutFuel"));
    }
}
