/*
 * Checks the shared LocalizationService singleton: argument formatting, fallback for unknown keys
 * and cultures, culture switching, that every per-culture JSON table has the en-US keys with the
 * same placeholders, and that each settings tooltip changes text after a language switch. Every
 * test that changes the culture saves CurrentCulture first and restores it in finally, because the
 * instance is shared and a culture left behind would change what later tests read. Tooltips walks
 * the settings models by reflection to collect the texts that are compared across cultures.
 */
using System.Text.RegularExpressions;
using System.Reflection;
using LanmeLia.Localization;
using LanmeLia.Models;
using Newtonsoft.Json;
using Xunit;

namespace LanmeLia.Tests;

public class LocalizationTests
{
    private static readonly LocalizationService Loc = LocalizationService.Instance;
    /// <summary>
    /// The twelve cultures besides en-US that the table and tooltip tests check; a table for any
    /// other culture is not checked unless it is listed here.
    /// </summary>
    private static readonly string[] OtherCultures = { "zh-CN", "es-ES", "pt-BR", "ar-SA", "fr-FR", "bn-BD", "ru-RU", "ur-PK", "id-ID", "de-DE", "ja-JP", "tr-TR" };

    [Fact]
    public void GetString_FormatsArgs_FallsBackToEnglish_AndReturnsUnknownKeyItself()
    {
        var original = Loc.CurrentCulture;
        try
        {
            Loc.SetCulture("en-US");
            // Extra arguments fill the text's numbered placeholders in order, and a key found in
            // no table comes back unchanged as the result.
            Assert.Equal("Send 3 commands to the device on COM4?", Loc.GetString("mw.confirm_batch_send", 3, "COM4"));
            Assert.Equal("no.such.key", Loc.GetString("no.such.key"));

            // A culture without a table takes its texts from en-US.
            Loc.SetCulture("xx-XX");
            // CurrentCulture reports the requested name even though no table exists for it; only
            // the texts fall back to English.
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
        // Placeholders reduces a text to its distinct {n} markers in sorted order, e.g. "Sending
        // {0}/{1}, {0} left" gives "{0},{1}", so order and repeats in a translation do not matter,
        // only which indices appear.
        string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p));

        var english = Read("en-US");
        foreach (var culture in OtherCultures)
        {
            // Tooltips have no en-US entries: their English text is the default in the models.
            var table = Read(culture);
            // Keys must match in both directions once tooltip keys are dropped from the translated
            // table, so one missing or extra key fails here before table[key] below could throw.
            Assert.Equal(english.Keys.OrderBy(k => k), table.Keys.Where(k => !k.StartsWith("tooltip.")).OrderBy(k => k));
            foreach (var (key, text) in english)
            {
                // The message names the culture and key, so a failure points at the one entry
                // whose placeholders differ.
                Assert.True(Placeholders(text) == Placeholders(table[key]), $"{culture} {key}");
            }
        }
    }

    [Fact]
    public void LanguageChange_LocalizesEverySettingsTooltip()
    {
        var original = Loc.CurrentCulture;
        try
        {
            Loc.SetCulture("en-US");
            var english = Tooltips(new AppRootSettings());
            // Guards against the walk finding nothing, which would let the loop below pass without
            // checking anything.
            Assert.True(english.Count > 100);

            foreach (var culture in OtherCultures)
            {
                // As MainWindow does on a language change: switch, then localize the live settings.
                var settings = new AppRootSettings();
                Loc.SetCulture(culture);
                settings.ApplyLocalization();
                var localized = Tooltips(settings);
                foreach (var (path, text) in english)
                {
                    Assert.False(string.IsNullOrWhiteSpace(localized[path]), $"{culture} {path}");
                    // A translation that is identical to the English text also fails, not only an
                    // empty one.
                    Assert.True(localized[path] != text, $"{culture} {path} stays English: {text}");
                }
                Loc.SetCulture("en-US");
            }
        }
        finally
        {
            Loc.SetCulture(original);
        }
    }

    /// <summary>Every *Tooltip text of the four localized settings models, by property path.</summary>
    private static Dictionary<string, string> Tooltips(AppRootSettings settings)
    {
        var result = new Dictionary<string, string>();
        void Walk(object? node, string path)
        {
            // Recursion stops at null and at any object outside the LanmeLia.Models namespace, so
            // strings, lists and other framework types are never walked into.
            if (node == null || node.GetType().Namespace != "LanmeLia.Models")
                return;
            foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue without index arguments throws on them.
                if (property.GetIndexParameters().Length > 0)
                    continue;
                // Only string properties whose names end in Tooltip are recorded, keyed by dotted
                // path such as "System.TimeZone.TimeZoneControlTooltip"; other class-typed
                // properties are descended into with their name appended.
                if (property.PropertyType == typeof(string) && property.Name.EndsWith("Tooltip"))
                    result[path + "." + property.Name] = (string)property.GetValue(node)!;
                else if (property.PropertyType.IsClass && property.PropertyType != typeof(string))
                    Walk(property.GetValue(node), path + "." + property.Name);
            }
        }
        Walk(settings.SystemView, "System");
        Walk(settings.SmsView, "Sms");
        Walk(settings.AlarmView, "Alarm");
        // Data Acquisition's StaticPoint is only read back from the device; no view shows it, and
        // its tooltips are localized on the System page's StaticPoint.
        Walk(settings.DataAcqView, "DataAcq");
        // ToList copies the matching keys first, because removing entries while enumerating the
        // dictionary's Keys would throw.
        result.Keys.Where(path => path.StartsWith("DataAcq.StaticPoint.")).ToList().ForEach(path => result.Remove(path));
        return result;
    }
}
