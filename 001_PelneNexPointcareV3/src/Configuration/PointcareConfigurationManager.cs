/*
 * Loads, saves and deletes the JSON configuration file kept in the application base directory.
 * Each method rebuilds the path from that directory, and reading and writing both use UTF-8
 * through one shared JavaScriptSerializer.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PelneNex.PointcareV3.Configuration
{
    public static class PointcareConfigurationManager
    {
        private static readonly string ConfigFileName = "pointcare_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string GetConfigFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        public static bool ConfigFileExists() => File.Exists(GetConfigFilePath());

        public static PointcareConfiguration LoadConfiguration()
        {
            string path = GetConfigFilePath();
            // A missing file returns null rather than throwing, so callers must treat null as "not
            // configured".
            if (!File.Exists(path)) return null;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                return Serializer.Deserialize<PointcareConfiguration>(json);
            }
            catch (Exception ex)
            {
                // Read and parse failures are rethrown wrapped, with the original exception kept
                // as InnerException.
                throw new Exception($"Ошибка загрузки конфигурации: {ex.Message}", ex);
            }
        }

        public static void SaveConfiguration(PointcareConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            try
            {
                string json = Serializer.Serialize(config);
                string path = GetConfigFilePath();
                // WriteAllText replaces any existing file in full.
                File.WriteAllText(path, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка сохранения конфигурации: {ex.Message}", ex);
            }
        }

        public static void DeleteConfiguration()
        {
            string path = GetConfigFilePath();
            // Deleting when no file exists does nothing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
