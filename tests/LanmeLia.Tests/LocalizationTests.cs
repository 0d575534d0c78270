using System.Text.RegularExpressions;
using LanmeLia.Localization;
using Newtonsoft.Json;
using Xunit;

namespace LanmeLia.Tests;

public class LocalizationTests
{
    private static readonly LocalizationService Loc = LocalizationService.Instance;

    [Fact]
    public void GetString_FormatsArgs_FallsBackToEnglish_AndReturnsUnknownKeyItself()
    {
        var original = Loc.CurrentCulture;
        try
        {
            Loc.SetCulture("en-US");
            Assert.Equal("Send 3 commands to the device on COM4?", Loc.GetString("mw.confirm_batch_send", 3, "COM4"));
            Assert.Equal("no.such.key", Loc.GetString("no.such.key"));

            // A culture without a table takes its texts from en-US.
            Loc.SetCulture("xx-XX");
            Assert.Equal("xx-XX", Loc.CurrentCulture);
            Assert.Equal("Sending commands: 2/5", Loc.GetString("mw.sending_commands_progress", 2, 5));
        }
        finally
        {
            Loc.SetCulture(original);
        }
    }

    [Fact]
    public void SetCulture_SwitchesTextAndCurrentCulture()
    {
        var original = Loc.CurrentCulture;
        try
        {
            Loc.SetCulture("de-DE");
            Assert.Equal("de-DE", Loc.CurrentCulture);
            Assert.Equal("Port COM3 geöffnet", Loc.GetString("mw.log_port_opened", "COM3"));

            Loc.SetCulture("ja-JP");
            Assert.Equal("警告", Loc.GetString("mw.warning_title"));
        }
        finally
        {
            Loc.SetCulture(original);
        }
    }

    [Fact]
    public void EveryTable_HoldsEveryEnglishKeyWithTheSamePlaceholders()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Localization");
        Dictionary<string, string> Read(string culture) =>
            JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, culture + ".json")))!;
        string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p));

        var english = Read("en-US");
        var cultures = new[] { "zh-CN", "es-ES", "pt-BR", "ar-SA", "fr-FR", "bn-BD", "ru-RU", "ur-PK", "id-ID", "de-DE", "ja-JP", "tr-TR" };
        foreach (var culture in cultures)
        {
            var table = Read(culture);
            Assert.Equal(english.Keys.OrderBy(k => k), table.Keys.OrderBy(k => k));
            foreach (var (key, text) in english)
            {
                Assert.True(Placeholders(text) == Placeholders(table[key]), $"{culture} {key}");
            }
        }
    }
}
