/*
 * Checks the settings models as device command builders and reply parsers: values set on a view's
 * configs must give exact command strings, and replies fed back must restore values that
 * regenerate the same commands. The view classes route batch replies by the query that produced
 * them, clamp out-of-range values and save to JSON and load back. Reply builds a device's query
 * answer from a setting command so round trips need no device. The last test runs a full load from
 * a FakeDevice and checks the progress events and the log.
 */
using System.Collections.ObjectModel;
using LanmeLia.Helpers;
using LanmeLia.Models;
using Xunit;

namespace LanmeLia.Tests;

public class SettingsTests
{
    // What the device answers to NAME# after it took the setting NAME,a,b#: NAME:a,b
    static string Reply(string command)
    {
        // For "GMT,W,5,30#" the first comma is at 3, giving "GMT" + ":" + "W,5,30"; a command with
        // no comma makes IndexOf return -1 and the slice throws.
        int comma = command.IndexOf(',');
        return command[..comma] + ":" + command[(comma + 1)..].TrimEnd('#');
    }

    [Fact]
    public void SystemView_CommandsFromValues_RepliesParsedBack()
    {
        var sent = new SystemViewSettings();
        sent.VirtualAcc.IsEnabled = true;
        sent.VirtualAcc.PowerVoltage = true;
        sent.VirtualAcc.Din1 = false;
        sent.VirtualAcc.Vibrations = 5;
        sent.VirtualAcc.HighVoltage = 27.5;
        sent.TimeZone.TimeZoneAdaptation = AdaptiveSwitchState.Off;
        sent.TimeZone.TimeZoneEastWest = TimeZoneEastWest.West;
        sent.TimeZone.TimeZoneHourOffset = 5;
        sent.TimeZone.TimeZoneHalfHourOffset = 30;
        sent.StaticPoint.IsEnabled = true;
        sent.LowPower.IsEnabled = true;
        sent.LowPower.WakeUpIntervalMin = 120;

        // Values not set above, such as 60 and 12.8, come from the model's defaults.
        Assert.Equal("VIRTUALACC,ON,0,1,1,5,60,27.5,12.8#", sent.VirtualAcc.GenerateVirtualAccCommand());
        // Off is sent as 0; West becomes W, and the hour and half-hour offsets are copied as
        // given.
        Assert.Equal("GMTAUTO,0#", sent.TimeZone.GenerateAdaptiveCommand());
        Assert.Equal("GMT,W,5,30#", sent.TimeZone.GenerateManualTimeZoneCommand());
        Assert.Equal("STATICPOINT,ON#", sent.StaticPoint.GenerateStaticPointCommand());
        // The system page's low power sends what the location mode page sends.
        var location = new LocationModeConfig { LowPowerEnabled = true, LowPowerWakeupMin = 120 };
        // The low-power command is compared with LocationModeConfig's rather than a literal, so
        // the two pages must keep producing the same text.
        Assert.Equal(location.GenerateLowPowerCommand(), sent.LowPower.GenerateLowPowerCommand());

        var read = new SystemViewSettings();
        // Each command is turned into its query reply and parsed into a fresh instance, then
        // regenerated below; equal commands show that parsing restores every value the command
        // carries.
        read.VirtualAcc.ParseResponse(Reply(sent.VirtualAcc.GenerateVirtualAccCommand()));
        read.TimeZone.ParseResponse(Reply(sent.TimeZone.GenerateAdaptiveCommand()));
        read.TimeZone.ParseResponse(Reply(sent.TimeZone.GenerateManualTimeZoneCommand()));
        read.StaticPoint.ParseResponse(Reply(sent.StaticPoint.GenerateStaticPointCommand()));
        // The sleep-mode reply has its own $sw format rather than NAME:values, so it is given
        // literally; time:120min matches the 120 set above.
        read.LowPower.ParseResponse("$sw:1,fmt:sst,time:120min*hh;");
        read.Relay.ParseResponse("RELAY:1");
        Assert.Equal(sent.VirtualAcc.GenerateVirtualAccCommand(), read.VirtualAcc.GenerateVirtualAccCommand());
        Assert.Equal(sent.TimeZone.GenerateAdaptiveCommand(), read.TimeZone.GenerateAdaptiveCommand());
        Assert.Equal(sent.TimeZone.GenerateManualTimeZoneCommand(), read.TimeZone.GenerateManualTimeZoneCommand());
        Assert.Equal(sent.StaticPoint.GenerateStaticPointCommand(), read.StaticPoint.GenerateStaticPointCommand());
        Assert.Equal(sent.LowPower.GenerateLowPowerCommand(), read.LowPower.GenerateLowPowerCommand());
        // RELAY:1 parses to PowerOff_FuelCut.
        Assert.Equal(RelayState.PowerOff_FuelCut, read.Relay.RelayState);

        // An OFF reply keeps the sources; the time zone queries both replies.
        read.VirtualAcc.ParseResponse("VIRTUALACC:OFF");
        Assert.False(read.VirtualAcc.IsEnabled);
        Assert.True(read.VirtualAcc.PowerVoltage);
        // Configs implementing IMultiCommandConfig add all their queries, others one each; the
        // comparison is ordered, so reordering the configs changes the expected list.
        Assert.Equal(new[] { "MILEAGE#", "VIRTUALACC#", "GMTAUTO#", "GMT#", "STATICPOINT#", "SLEEPMODE#", "RELAY#" },
            read.GetQueryableConfigs().SelectMany(c => c is AppRootSettings.IMultiCommandConfig m ? m.GetAllQueryCommands() : new[] { c.GetQueryCommand() }));
    }

    [Fact]
    public void GprsView_ApnAndServerCommands_RepliesRoutedByQuery()
    {
        var gprs = new GPRSSettingsViewSettings();
        gprs.APN.ApnName = "internet";
        gprs.APN.ApnUserName = "user";
        gprs.APN.ApnPassword = "pw";
        gprs.APN.ApnAdaptive = AdaptiveSwitchState.Off;
        gprs.Servers[0].DomainOrIp = "a.example.com";
        gprs.Servers.Add(new ServerConfig());   // blank address: no command
        gprs.Servers.Add(new ServerConfig { UseDomain = false, DomainOrIp = "10.0.0.1", Port = 5000, Protocol = GprsProtocol.Udp });

        Assert.Equal("APNAUTO,0#", gprs.APN.GenerateAdaptiveCommand());
        Assert.Equal("APN,internet#", gprs.APN.GenerateApnNameCommand());
        Assert.Equal("APN,internet,user,pw#", gprs.APN.GenerateApnNameUserPwdCommand());
        // The domain server's 1 and the IP server's 0 come from UseDomain; 9760 and the TCP code 0
        // are ServerConfig defaults, UDP is 1, and the blank server produces no entry.
        Assert.Equal(new[] { "SERVER,1,a.example.com,9760,0#", "SERVER,0,10.0.0.1,5000,1#" }, gprs.GenerateServerCommands());

        var read = new GPRSSettingsViewSettings();
        Assert.Equal(new[] { "APNAUTO#", "APN#", "SERVER#" }, read.GetAllQueryCommands());
        read.ParseBatchResponse("APNAUTO:0", "APNAUTO#");
        read.ParseBatchResponse("APN:cmnet", "APN#");
        // The SERVER reply comes back in the command's own form and fills Servers[0].
        read.ParseBatchResponse("SERVER,0,10.0.0.1,5000,1#", "SERVER#");
        Assert.Equal(AdaptiveSwitchState.Off, read.APN.ApnAdaptive);
        // A reply carrying only the name leaves user and password as empty strings.
        Assert.Equal(("cmnet", "", ""), (read.APN.ApnName, read.APN.ApnUserName, read.APN.ApnPassword));
        Assert.Equal(("10.0.0.1", 5000u, GprsProtocol.Udp), (read.Servers[0].DomainOrIp, read.Servers[0].Port, read.Servers[0].Protocol));
    }

    [Fact]
    public void ServerConfig_ProtocolSurvivesSendAndReadBack()
    {
        foreach (var protocol in new[] { GprsProtocol.Tcp, GprsProtocol.Udp })
        {
            var sent = new ServerConfig { DomainOrIp = "host", Port = 9000, Protocol = protocol };
            // The reader starts on the other protocol, so the assertion passes only if parsing set
            // it.
            var read = new ServerConfig { Protocol = protocol == GprsProtocol.Tcp ? GprsProtocol.Udp : GprsProtocol.Tcp };
            read.ParseResponse(sent.GenerateCommand());
            Assert.Equal(protocol, read.Protocol);
        }
    }

    [Fact]
    public void SmsView_CommandsFromValues_RepliesRoutedByQuery()
    {
        var sms = new SMSSettingsViewSettings();
        sms.SosNumbers.Number1 = "111";
        sms.CenterNumber.Number1 = "222";
        sms.CenterNumber.Number3 = "333";
        sms.DelayDefense.DelayTimeMin = 15;
        // Empty second and third SOS numbers still take their comma slots; the first CENTER number
        // uses "A", the third "A3", and the empty second sends nothing.
        Assert.Equal("SOS,A,111,,#", sms.SosNumbers.GenerateAddCommand());
        Assert.Equal(new[] { "CENTER,A,222#", "CENTER,A3,333#" }, sms.CenterNumber.GenerateAddCommands());
        Assert.Equal("DEFENSE,15#", sms.DelayDefense.GenerateCommand());

        var read = new SMSSettingsViewSettings();
        // The queries are sorted first, so only the set of commands is checked, not their order.
        Assert.Equal(new[] { "CENTER#", "DEFENSE#", "SERVER#", "SOS#" }, read.GetAllQueryCommands().OrderBy(q => q));
        read.ParseBatchResponse("SOS number:111,444;", "SOS#");
        // Each line of a multi-line CENTER reply fills its own slot, and the missing A2 line
        // leaves Number2 empty.
        read.ParseBatchResponse("CENTER,A:222\r\nCENTER,A3:333", "CENTER#");
        read.ParseBatchResponse("DEFENSE:99", "DEFENSE#");
        // SOS numbers fill by position, and a missing third number becomes an empty string.
        Assert.Equal(("111", "444", ""), (read.SosNumbers.Number1, read.SosNumbers.Number2, read.SosNumbers.Number3));
        Assert.Equal(("222", "", "333"), (read.CenterNumber.Number1, read.CenterNumber.Number2, read.CenterNumber.Number3));
        Assert.Equal(60u, read.DelayDefense.DelayTimeMin);   // clamped to 1-60
    }

    [Fact]
    public void AlarmView_CommandsFromValues_RepliesRoutedByQuery()
    {
        var alarms = new AlarmSettingViewSettings();
        alarms.DecelerationAlarm.UploadMethod = AlarmUploadMethod.SmsAndGprs;
        // SmsAndGprs is sent as 1 and the threshold 4.0 is the default; isAcceleration false
        // selects the DECEL command.
        Assert.Equal("DECEL,ON,1,4.0#", alarms.DecelerationAlarm.GenerateCommand(isAcceleration: false));
        alarms.OverSpeedAlarm.IsEnabled = false;
        Assert.Equal("SPEED,OFF#", alarms.OverSpeedAlarm.GenerateCommand());

        var read = new AlarmSettingViewSettings();
        var queries = read.GetAllQueryCommands().ToList();
        // The alarm view issues exactly fourteen queries.
        Assert.Equal(14, queries.Count);
        Assert.Contains("DECEL#", queries);
        read.ParseBatchResponse("DECEL:ON,2,6.5", "DECEL#");
        read.ParseBatchResponse("SENALM:OFF", "SENALM#");
        // Upload code 2 parses to All, while acceleration keeps its default 3.0, so a DECEL reply
        // updates only the deceleration config.
        Assert.Equal((AlarmUploadMethod.All, 6.5), (read.DecelerationAlarm.UploadMethod, read.DecelerationAlarm.Threshold));
        Assert.Equal(3.0, read.AccelerationAlarm.Threshold);
        // The SENALM reply is routed to VibrationAlarm.
        Assert.False(read.VibrationAlarm.IsEnabled);
    }

    [Fact]
    public void DataAcquisitionView_CommandsFromValues_DeviceRepliesParsed()
    {
        var data = new DataAcquisitionViewSettings();
        data.GpsFrequency.AccOnIntervalSec = 30;
        data.CornerTransmission.IsEnabled = false;
        data.VibrationGps.WakeupTimeMin = 0;
        // 30 is the value set and 10 the default ACC-off interval; a disabled corner transmission
        // sends only OFF, and a wake-up time of 0 gives SENDS,0.
        Assert.Equal("TIMER,30,10#", data.GpsFrequency.GenerateCommand());
        Assert.Equal("ANGLEREP,OFF#", data.CornerTransmission.GenerateCommand());
        Assert.Equal("HBT,180,300#", data.Heartbeat.GenerateCommand());
        Assert.Equal("SENDS,0#", data.VibrationGps.GenerateSendsCommand());
        Assert.Equal("SENSORSET,10,2,3,1#", data.VibrationGps.GenerateSensorSetCommand());

        var read = new DataAcquisitionViewSettings();
        // 3 is raised to 5 and 20000 lowered to 18000.
        read.GpsFrequency.ParseResponse("TIMER:3,20000");   // clamped to 5-18000
        // A trailing semicolon on the reply is tolerated.
        read.CornerTransmission.ParseResponse("ANGLEREP:ON,30,5;");
        read.Heartbeat.ParseResponse("HBT:60,600");
        read.VibrationGps.ParseResponse("SENSORSET:20,4,5,2");
        read.VibrationGps.ParseResponse("SENDS,5");   // the comma form
        // Both systems listed are enabled whether marked FIXED or NOFIX.
        read.LocationMode.ParseResponse("$PARAM,SIM:1,GPS:FIXED,BeiDou (NOFIX)*hh;");
        read.LocationMode.ParseResponse("$sw:1,fmt:sst,time:300min*hh;");
        read.StaticPoint.ParseResponse("STATICPOINT:ON");
        Assert.Equal((5u, 18000u), (read.GpsFrequency.AccOnIntervalSec, read.GpsFrequency.AccOffIntervalSec));
        Assert.Equal((30u, 5u), (read.CornerTransmission.AngleThreshold, read.CornerTransmission.DetectionTimeSec));
        Assert.Equal((60u, 600u), (read.Heartbeat.AccOnIntervalSec, read.Heartbeat.AccOffIntervalSec));
        Assert.Equal("SENSORSET,20,4,5,2#", read.VibrationGps.GenerateSensorSetCommand());
        Assert.Equal(5u, read.VibrationGps.WakeupTimeMin);
        Assert.Equal(new[] { GnssSource.Gps, GnssSource.BeiDou }, read.LocationMode.EnabledGnssSources);
        Assert.Equal((true, 300u), (read.LocationMode.LowPowerEnabled, read.LocationMode.LowPowerWakeupMin));
        Assert.True(read.StaticPoint.IsEnabled);
    }

    [Fact]
    public void CustomCommands_NonBlankLinesTrimmed()
    {
        var custom = new CustomCommandViewSettings { CustomCommands = new ObservableCollection<string> { " VERSION# ", "", "   ", "RESET#" } };
        Assert.Equal(new[] { "VERSION#", "RESET#" }, custom.GenerateCustomCommands());
    }

    [Fact]
    public void SaveToJson_LoadFromJson_UpdateFromLoadedInstance()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var saved = new AppRootSettings { LogPanelVisible = false, DetailPageRefreshGuideCompleted = true };
            saved.SystemView.TimeZone.TimeZoneEastWest = TimeZoneEastWest.West;
            saved.GprsView.Servers[0].Protocol = GprsProtocol.Udp;
            saved.SmsView.SosNumbers.Number2 = "123";
            saved.AlarmView.DecelerationAlarm.Threshold = 7.5;
            saved.DataAcqView.LocationMode.EnabledGnssSources = new List<GnssSource> { GnssSource.Galileo };
            saved.CustomCommandView.CustomCommands.Add("STATUS#");
            var first = Path.Combine(dir, "sub", "a.json");
            // The "sub" folder does not exist yet, so SaveToJson has to create it.
            saved.SaveToJson(first);

            var loaded = AppRootSettings.LoadFromJson(first);
            var second = Path.Combine(dir, "b.json");
            loaded.SaveToJson(second);
            // Saving the loaded instance reproduces the first file exactly, and tooltips are left
            // out of the file yet present after loading.
            Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
            Assert.DoesNotContain("Tooltip", File.ReadAllText(first));
            Assert.Single(loaded.GprsView.Servers);   // the default server is not kept beside the loaded one
            Assert.Equal(new[] { GnssSource.Galileo }, loaded.DataAcqView.LocationMode.EnabledGnssSources);
            Assert.False(string.IsNullOrEmpty(loaded.SystemView.TimeZone.TimeZoneControlTooltip));

            var target = new AppRootSettings();
            target.UpdateFromLoadedInstance(loaded);
            // UpdateFromLoadedInstance takes over the loaded view objects themselves rather than
            // copies.
            Assert.Same(loaded.SmsView, target.SmsView);
            Assert.Equal((false, true, 7.5), (target.LogPanelVisible, target.DetailPageRefreshGuideCompleted, target.AlarmView.DecelerationAlarm.Threshold));
            Assert.Equal(new[] { "STATUS#" }, target.CustomCommandView.GenerateCustomCommands());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LogPanelVisible_KeptInSettingsFileForNextStart()
    {
        // This works on the real settings file and deletes it afterwards; setting LogPanelVisible
        // on Instance writes the file at once, as the loads below show.
        var path = AppRootSettings.SettingsFilePath;
        try
        {
            var edited = AppRootSettings.Instance;
            edited.SmsView.SosNumbers.Number1 = "unsent edit";
            edited.LogPanelVisible = false;
            var nextStart = AppRootSettings.LoadFromJson(path);
            Assert.False(nextStart.LogPanelVisible);
            Assert.Equal("", nextStart.SmsView.SosNumbers.Number1);   // only the flag is written
            edited.LogPanelVisible = true;
            Assert.True(AppRootSettings.LoadFromJson(path).LogPanelVisible);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task LoadAllFromDevice_FillsSettingsFromReplies_ReportsEveryStep()
    {
        using var device = new FakeDevice(new Dictionary<string, string>
        {
            ["MILEAGE#"] = "MILEAGE:ON,10,0000",
            ["SLEEPMODE#"] = "$sw:1,fmt:sst,time:300min*hh;",
            ["APN#"] = "APN:cmnet,u,p",
            ["DEFENSE#"] = "DEFENSE:20",
            ["DECEL#"] = "DECEL:ON,2,6.5",
            ["TIMER#"] = "TIMER:30,60",
            ["PARAM#"] = "$PARAM,SIM:1,GSM:0,GPS:FIXED,Galileo (FIXED)*hh;",
            ["SENSORSET#"] = "SENSORSET:20,4,5,2",
            ["ANGLEREP#"] = "ANGLEREP:ON,30,5",
        });
        using var port = device.OpenPort();
        var helper = new SerialPortHelper("GS915_V1.0");
        // Settings sent earlier are what the device answers with.
        var zone = new TimeZoneConfig { TimeZoneEastWest = TimeZoneEastWest.West, TimeZoneHourOffset = 5 };
        Assert.Equal("OK", helper.SendAndGetResponse(port, zone.GenerateManualTimeZoneCommand()));
        Assert.Equal("OK", helper.SendAndGetResponse(port, new StaticPointConfig { IsEnabled = true }.GenerateStaticPointCommand()));

        var settings = new AppRootSettings();
        var log = new List<string>();
        var steps = new List<(int, int)>();
        Action<int, int> progress = (step, total) => steps.Add((step, total));
        // OnConfigLoadProgress is static, so the handler is removed in finally to keep it from
        // running during other tests.
        AppRootSettings.OnConfigLoadProgress += progress;
        try
        {
            await settings.LoadAllFromDeviceAsync(port, helper, log.Add);
        }
        finally
        {
            AppRootSettings.OnConfigLoadProgress -= progress;
        }

        int total = settings.ConfigLoadTotalSteps;
        // Progress reports each step from 1 to ConfigLoadTotalSteps once, in order, each paired
        // with the total.
        Assert.Equal(Enumerable.Range(1, total).Select(step => (step, total)), steps);
        // Every step logs two lines, the query sent and the reply received, in the format shown.
        Assert.Equal(2 * total, log.Count);
        Assert.Equal(new[] { "[Sent]: MILEAGE#", "[Receive]: MILEAGE:ON,10,0000" }, log.Take(2));
        Assert.Contains("[Receive]: UNKNOWN CMD!", log);   // unanswered queries leave their defaults

        Assert.True(settings.SystemView.Mileage.IsEnabled);
        Assert.Equal("GMT,W,5,0#", settings.SystemView.TimeZone.GenerateManualTimeZoneCommand());
        // One STATICPOINT reply fills the static point on both the System and Data Acquisition
        // pages.
        Assert.True(settings.SystemView.StaticPoint.IsEnabled && settings.DataAcqView.StaticPoint.IsEnabled);
        // The single SLEEPMODE reply fills both the System low power and the location mode below.
        Assert.Equal((true, 300u), (settings.SystemView.LowPower.IsEnabled, settings.SystemView.LowPower.WakeUpIntervalMin));
        Assert.Equal((true, 300u), (settings.DataAcqView.LocationMode.LowPowerEnabled, settings.DataAcqView.LocationMode.LowPowerWakeupMin));
        // APNAUTO# has no entry in the replies, so ApnAdaptive keeps its default On while the APN
        // name comes from the APN reply.
        Assert.Equal(("cmnet", AdaptiveSwitchState.On), (settings.GprsView.APN.ApnName, settings.GprsView.APN.ApnAdaptive));
        Assert.Equal(20u, settings.SmsView.DelayDefense.DelayTimeMin);
        // The DECEL reply leaves acceleration at its default 3.0.
        Assert.Equal((6.5, 3.0), (settings.AlarmView.DecelerationAlarm.Threshold, settings.AlarmView.AccelerationAlarm.Threshold));
        Assert.Equal((30u, 60u), (settings.DataAcqView.GpsFrequency.AccOnIntervalSec, settings.DataAcqView.GpsFrequency.AccOffIntervalSec));
        Assert.Equal(new[] { GnssSource.Gps, GnssSource.Galileo }, settings.DataAcqView.LocationMode.EnabledGnssSources);
        // The first SENSORSET value, 20, becomes DetectionTimeSec.
        Assert.Equal(20u, settings.DataAcqView.VibrationGps.DetectionTimeSec);
        Assert.Equal((30u, 5u), (settings.DataAcqView.CornerTransmission.AngleThreshold, settings.DataAcqView.CornerTransmission.DetectionTimeSec));
    }
}
