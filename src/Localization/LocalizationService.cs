/*
 * Keeps one lazily created instance whose tables are read from disk once per culture and cached
 * under a lock, with culture names compared case-insensitively. The starting culture is the UI
 * culture when its table has entries, otherwise en-US.
 */
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace LanmeLia.Localization
{
    /// <summary>
    /// Looks up the program's texts in one table per language, Localization/&lt;culture&gt;.json
    /// beside the exe. A key missing from the current table falls back to en-US, and a key that
    /// no table holds is returned as it is.
    /// </summary>
    public class LocalizationService
    {
        private const string DefaultCulture = "en-US";

        private static readonly Lazy<LocalizationService> _instance = new Lazy<LocalizationService>(() => new LocalizationService());
        private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static LocalizationService Instance => _instance.Value;

        public string CurrentCulture { get; private set; }

        private LocalizationService()
        {
            var uiCulture = CultureInfo.CurrentUICulture.Name;
            CurrentCulture = GetTable(uiCulture).Count > 0 ? uiCulture : DefaultCulture;
        }

        public void SetCulture(string culture)
        {
            // The culture is not checked. A culture with no file gives an empty table, so every
            // key falls back to en-US.
            CurrentCulture = culture;
        }

        public string GetString(string key, params object[] args)
        {
            if (!GetTable(CurrentCulture).TryGetValue(key, out var text) &&
                !GetTable(DefaultCulture).TryGetValue(key, out text))
            {
                return key;
            }

            // The text is formatted only when arguments are given, so braces in a text without
            // arguments stay as they are. For example, "Port {0}" with "COM3" gives "Port COM3".
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        private Dictionary<string, string> GetTable(string culture)
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(culture, out var table))
                {
                    var path = Path.Combine(AppContext.BaseDirectory, "Localization", culture + ".json");
                    // A missing file, or one holding JSON null, caches an empty table that stays
                    // until restart. Malformed JSON throws out of the lookup.
                    table = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                    _tables[culture] = table;
                }
                return table;
            }
        }
    }
}
