/*
 * Tests the alarm configuration models through their device protocol: the query each sends, how a
 * reply is read into the properties, and the command generated from the result. The theory runs a
 * table of replies against fresh configs. AccelDecelAlarmConfig gets its own test because its
 * query and command take a flag choosing acceleration or deceleration. That test also checks the
 * threshold formatting under a German culture.
 */
using System.Globalization;
using LanmeLia.Models;
using Xunit;

namespace LanmeLia.Tests;

public class AlarmConfigTests
{
    [Fact]
    public void SosAlarm_GeneratesCommandAndParsesReply()
    {
        var sos = new SosAlarmConfig { IsEnabled = true, UploadMethod = AlarmUploadMethod.GprsOnly };
        Assert.Equal("SOSALM#", sos.GetQueryCommand());
        Assert.StartsWith("SOSALM,ON,", sos.GenerateCommand());

        // An OFF reply clears IsEnabled, and the command then carries no values after OFF.
        sos.ParseResponse("SOSALM:OFF,1");
        Assert.False(sos.IsEnabled);
        Assert.Equal("SOSALM,OFF#", sos.GenerateCommand());
    }

    // A fresh config parses the reply; its command then shows what was taken (clamped, kept or reset).
    public static TheoryData<IQueryableConfig, string, string, string> Replies => new()
    {
        { new VibrationAlarmConfig(), "SENALM#", "SENALM:ON,2", "SENALM,ON,2#" },
        { new VibrationAlarmConfig(), "SENALM#", "BATALM:OFF,1", "SENALM,ON,0#" },   // other key: unchanged
        { new LowBatteryAlarmConfig(), "BATALM#", "BATALM:on,3", "BATALM,ON,3#" },
        { new AccChangeAlarmConfig(), "ACCALM#", "ACCALM:ON,9", "ACCALM,ON,0#" },     // unknown method kept
        { new ExternalPowerAlarmConfig(), "POWERONALM#", "POWERONALM:ON,1", "POWERONALM,ON,1#" },
        { new PowerOffAlarmConfig(), "POWERALM#", "POWERALM:ON,1,90,4000", "POWERALM,ON,1,60,3600#" },
        { new OverSpeedAlarmConfig(), "SPEED#", "SPEED:ON,900,0,2", "SPEED,ON,600,1,2#" },
        { new NormalizedSpeedAlarmConfig(), "NSPEEDALM#", "NSPEEDALM:ON,3,300,1", "NSPEEDALM,ON,5,255,1#" },
        { new NormalizedSpeedAlarmConfig(), "NSPEEDALM#", "NSPEEDALM:OFF,600,9", "NSPEEDALM,OFF,30,120,0#" },
        { new CollisionAlarmConfig(), "COLLIDEALM#", "COLLIDEALM:1,2,2000", "COLLIDEALM,ON,2,1024#" },
        { new CollisionAlarmConfig(), "COLLIDEALM#", "COLLIDEALM:1,7", "COLLIDEALM,ON,0,10#" },  // missing threshold -> min
        { new CollisionAlarmConfig(), "COLLIDEALM#", "COLLIDEALM:ON,1,720", "COLLIDEALM,ON,1,720#" },  // ON as the command sends it
        { new EngineIdleAlarmConfig(), "IDLEALM#", "IDLEALM:ON,30,3", "IDLEALM,ON,60,3#" },
        { new EngineOnOffAlarmConfig(), "VEHALM#", "VEHALM:ON,13000,12000,400,10,2", "VEHALM,ON,13000,12000,400,10,2#" },
        { new EngineOnOffAlarmConfig(), "VEHALM#", "VEHALM:OFF,x", "VEHALM,OFF,13400,12500,500,5,0#" }, // bad numbers kept
        { new RushTurnAlarmConfig(), "RASHTURNALM#", "RASHTURNALM:1,1,200,5,40", "RASHTURNALM,ON,1,180,10,30#" },
        { new RushTurnAlarmConfig(), "RASHTURNALM#", "RASHTURNALM:0,5,x,y,z", "RASHTURNALM,OFF,0,20,50,3#" },
        { new RushTurnAlarmConfig(), "RASHTURNALM#", "RASHTURNALM:ON,1,90,60,5", "RASHTURNALM,ON,1,90,60,5#" },
    };

    [Theory]
    [MemberData(nameof(Replies))]
    public void Alarm_QueryReplyAndCommand(IQueryableConfig config, string query, string reply, string command)
    {
        Assert.Equal(query, config.GetQueryCommand());
        config.ParseResponse(reply);
        // The call goes through dynamic, so it binds at run time to the concrete class's
        // parameterless GenerateCommand. A class without one fails its row with a binder
        // exception.
        Assert.Equal(command, ((dynamic)config).GenerateCommand());
    }

    [Fact]
    public void AccelDecel_CommandsAndReplies()
    {
        var alarm = new AccelDecelAlarmConfig { UploadMethod = AlarmUploadMethod.All };
        // false selects the DECEL form of the query.
        Assert.Equal("DECEL#", alarm.GetQueryCommand(false));
        // With only UploadMethod set, the ACCEL command already reads ON and shows the threshold
        // with one decimal.
        Assert.Equal("ACCEL,ON,2,3.0#", alarm.GenerateCommand(isAcceleration: true));

        // The reply's threshold of 20 comes back as 10.0, so the parser limits it, while the
        // method 3 is taken as sent.
        alarm.ParseResponse("DECEL:ON,3,20");
        Assert.Equal("DECEL,ON,3,10.0#", alarm.GenerateCommand(false));
        // After the short reply ACCEL:OFF,9, the test expects IsEnabled false, UploadMethod
        // CallAndGprs and Threshold 0.1. An unknown method and a missing threshold leave this
        // state.
        alarm.ParseResponse("ACCEL:OFF,9");
        Assert.Equal((false, AlarmUploadMethod.CallAndGprs, 0.1), (alarm.IsEnabled, alarm.UploadMethod, alarm.Threshold));

        // The command is for the device, so its decimal point must not follow the user's culture.
        var culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally, so a failed assertion does not leave de-DE set for
        // later tests on this thread.
        try
        {
            // de-DE writes 2.5 as "2,5", which the device would read as an extra comma-separated
            // field.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            alarm.IsEnabled = true;
            alarm.Threshold = 2.5;
            Assert.Equal("ACCEL,ON,3,2.5#", alarm.GenerateCommand(true));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
