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

        sos.ParseResponse("SOSALM:OFF,1");
        Assert.False(sos.IsEnabled);
        Assert.Equal("SOSALM,OFF#", sos.GenerateCommand());
    }
}
