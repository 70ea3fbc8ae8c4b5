/*
 * Keeps the app's one Settings object in memory and stores it as indented JSON in a file beside
 * the executable. InitialiseAsync loads it on a worker thread; until that finishes,
 * CurrentSettings holds defaults. Saving writes the file first and swaps the in-memory object only
 * after the write succeeds. A static event lets any caller broadcast a currency change.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.BusinessLogic
{
    public class SettingsBLL
    {
        private static readonly object _settingsLock = new object();
        /// <summary>
        /// Replace makes deserialisation build fresh lists and dictionaries instead of adding to
        /// the defaults that Settings creates. A file with currencies ["$"] loads as just "$", not
        /// the three defaults plus "$".
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static SettingsBLL Instance { get; } = new SettingsBLL();

        public static event Action<string> OnCurrencyChanged;

        // Settings are kept as JSON beside the database (ZalnoRix.db)
        public static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalnoRix.settings.json");

        public Settings CurrentSettings { get; private set; } = new Settings();

        private SettingsBLL()
        {
        }

        public Task InitialiseAsync()
        {
            return Task.Run(() => { CurrentSettings = LoadFromFile(); });
        }

        public Settings GetSettings()
        {
            return CurrentSettings;
        }

        public void SaveSettings(Settings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            lock (_settingsLock)
            {
                try
                {
                    File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented, _jsonSettings));
                    CurrentSettings = settings;
                }
                catch (Exception ex)
                {
                    Logger.Error("SettingsBLL: SaveSettings failed", ex);
                    throw;
                }
            }
        }

        public static void NotifyCurrencyChanged(string currency)
        {
            OnCurrencyChanged?.Invoke(currency);
        }

        private static Settings LoadFromFile()
        {
            lock (_settingsLock)
            {
                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        // A file holding the JSON literal null deserialises to null, so a default
                        // Settings replaces it. A read or parse error is logged and also falls
                        // through to defaults.
                        return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsPath), _jsonSettings) ?? new Settings();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("SettingsBLL: Loading settings failed, defaults used", ex);
                }
                return new Settings();
            }
        }
    }
}
