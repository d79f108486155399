using System.Collections.Generic;
using System.Configuration;

namespace PowerPhone.Helper
{
    /// <summary>
    /// Reads and writes the appSettings of the program's config file.
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Opens the program's config file
        /// </summary>
        public static Configuration GetConfig()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Returns the value of the key, or "" when the key is absent
        /// </summary>
        public static string GetValue(string key, Configuration config)
        {
            KeyValueConfigurationElement setting = config.AppSettings.Settings[key];
            return setting == null ? string.Empty : setting.Value;
        }

        /// <summary>
        /// Sets or adds each key, saves the file and refreshes the cached appSettings
        /// </summary>
        public static void UpdateConfig(List<KeyValuePair<string, string>> settings, Configuration config)
        {
            foreach (KeyValuePair<string, string> setting in settings)
            {
                if (config.AppSettings.Settings[setting.Key] == null)
                {
                    config.AppSettings.Settings.Add(setting.Key, setting.Value);
                }
                else
                {
                    config.AppSettings.Settings[setting.Key].Value = setting.Value;
                }
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
