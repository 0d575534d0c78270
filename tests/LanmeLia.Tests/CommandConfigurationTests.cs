/*
 * Checks CommandConfigurationService against a command file written into the app's Config/Commands
 * folder. Version lookup tries an exact case-insensitive match, then a prefix match, then the
 * first version. Command names resolve through aliases and ignore case. Placeholders with no
 * supplied value stay in the string, and an unknown device gives null or an empty list.
 */
using LanmeLia.Services;
using Xunit;

namespace LanmeLia.Tests;

public class CommandConfigurationTests
{
    private const string Json = """
    { "DeviceType": "TESTDEV", "Versions": [
      { "Version": "V1", "Commands": [ { "Name": "Reboot", "CommandFormat": "RESET#" } ] },
      { "Version": "V2.1", "CommandAliases": { "Server": "SetServer" },
        "Commands": [ { "Name": "SetServer", "CommandFormat": "SERVER,{ip},{port},{mode}#" } ] },
      { "Version": "V2.1.5", "Commands": [ { "Name": "SetServer", "CommandFormat": "SERVER2,{ip}#" } ] } ] }
    """;

    [Fact]
    public void LoadsFileAndResolvesVersionsAliasesAndPlaceholders()
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Commands", "tests-testdev.json");
        var service = CommandConfigurationService.Instance;
        // The file is written before LoadAllConfigurations so the shared singleton reads it, and
        // it is deleted in finally. File.WriteAllText throws if the Config/Commands folder is
        // absent from the test output.
        File.WriteAllText(file, Json);
        try
        {
            service.LoadAllConfigurations();

            Assert.Equal("V2.1.5", service.GetVersionConfig("TESTDEV", "v2.1.5").Version); // exact, before prefix
            Assert.Equal("V2.1", service.GetVersionConfig("TESTDEV", "V2.1.7").Version);  // prefix
            Assert.Equal("V1", service.GetVersionConfig("TESTDEV", "X9").Version);        // first

            var cmd = service.GetCommand("TESTDEV", "V2.1.7", "Server");                 // alias
            Assert.Equal("SERVER,1.2.3.4,5000,{mode}#", service.GetCommandString(cmd,
                new Dictionary<string, object> { ["ip"] = "1.2.3.4", ["port"] = 5000 }));
            Assert.Equal("RESET#", service.GetCommandString(service.GetCommand("TESTDEV", "V1", "reboot")));

            Assert.Null(service.GetCommand("NODEV", "V1", "Reboot"));
            Assert.Empty(service.GetAllCommands("NODEV", "V1"));
        }
        finally { File.Delete(file); }
    }
}
