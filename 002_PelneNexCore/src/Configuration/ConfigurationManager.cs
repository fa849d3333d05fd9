using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using PelneNex.Core.Adapters;

namespace PelneNex.Core.Configuration
{
    /// <summary>
    /// Manages adapter configuration persistence
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// The file lives beside the executable, so its location follows the install directory
        /// rather than the working directory.
        /// </summary>
        private static readonly string ConfigFileName = "adapter_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Gets the full path to the configuration file
        /// </summary>
        public static string GetConfigFilePath()
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(exePath, ConfigFileName);
        }

        /// <summary>
        /// Checks if configuration file exists
        /// </summary>
        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
        /// Loads configuration from JSON file
        /// </summary>
        public static AdapterConfiguration LoadConfiguration()
        {
            string configPath = GetConfigFilePath();

            // A missing file returns null instead of throwing, so callers must treat null as "not
            // configured yet".
            if (!File.Exists(configPath))
            {
                return null;
            }

            try
            {
                string json = File.ReadAllText(configPath, Encoding.UTF8);
                // Migration runs only when BaseUrl is set and the host is empty or the port is not
                // positive; a file that already has both keeps them even if BaseUrl is still
                // present.
                var config = Serializer.Deserialize<AdapterConfiguration>(json);

                // Migration: if old format with BaseUrl, convert to new format
                if (config != null && !string.IsNullOrEmpty(config.BaseUrl) &&
                    (string.IsNullOrEmpty(config.AdapterHost) || !(config.AdapterPort > 0)))
                {
                    MigrateFromBaseUrl(config);
                }

                return config;
            }
            catch (Exception ex)
            {
                // Read and parse failures are wrapped so callers see one exception type; the
                // original stays in InnerException.
                throw new Exception($"Failed to load configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Migrates from old BaseUrl format to new AdapterHost/AdapterPort format
        /// </summary>
        private static void MigrateFromBaseUrl(AdapterConfiguration config)
        {
            try
            {
                // An unparseable or relative BaseUrl throws here and the catch below leaves host
                // and port as they were.
                var uri = new Uri(config.BaseUrl);
                config.AdapterHost = uri.Host;
                if (uri.Port > 0)
                {
                    config.AdapterPort = uri.Port;
                }
                else
                {
                    config.AdapterPort = 1080;
                }
            }
            catch
            {
                // If migration fails, leave defaults
            }
        }

        /// <summary>
        /// Saves configuration to JSON file
        /// </summary>
        public static void SaveConfiguration(AdapterConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                string json = Serializer.Serialize(config);
                string configPath = GetConfigFilePath();

                // The whole file is overwritten in one call; BaseUrl is saved again along with the
                // migrated host and port.
                File.WriteAllText(configPath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes the configuration file
        /// </summary>
        public static void DeleteConfiguration()
        {
            string configPath = GetConfigFilePath();
            // Deleting a file that is not there is a no-op, so this can be called repeatedly.
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
        }
    }
}
