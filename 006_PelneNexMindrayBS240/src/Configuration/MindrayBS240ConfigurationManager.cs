/*
 * Stores a MindrayBS240Configuration as a JSON file beside the application, using
 * JavaScriptSerializer. LoadConfiguration returns null when the file is absent and wraps any read
 * or parse failure in an exception that keeps the original as its inner exception.
 * SaveConfiguration serializes the object, re-indents it with FormatJson and overwrites the file.
 * Every method resolves the path through GetConfigFilePath, so they all act on the same file.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PelneNex.MindrayBS240.Configuration
{
    /// <summary>
    /// Управление сохранением и загрузкой конфигурации MindrayBS240 из файла
    /// </summary>
    public static class MindrayBS240ConfigurationManager
    {
        private static readonly string ConfigFileName = "mindraybs240_config.json";
        /// <summary>
        /// One static serializer instance is shared by LoadConfiguration and SaveConfiguration.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string GetConfigFilePath()
        {
            // The application's base directory is used, not the current working directory, so the
            // path does not depend on where the process was started.
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(basePath, ConfigFileName);
        }

        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        public static MindrayBS240Configuration LoadConfiguration()
        {
            var filePath = GetConfigFilePath();

            if (!File.Exists(filePath))
            {
                // Null means no saved configuration, which is distinct from the exception thrown
                // for an unreadable file. Callers must check for null.
                return null;
            }

            try
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                var config = Serializer.Deserialize<MindrayBS240Configuration>(json);
                return config;
            }
            catch (Exception ex)
            {
                // The message gets a prefix, and the original exception is kept as the inner
                // exception.
                throw new Exception($"Ошибка загрузки конфигурации: {ex.Message}", ex);
            }
        }

        public static void SaveConfiguration(MindrayBS240Configuration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                var json = Serializer.Serialize(config);

                // Форматируем JSON для читаемости
                json = FormatJson(json);

                var filePath = GetConfigFilePath();
                // WriteAllText replaces any existing file completely.
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка сохранения конфигурации: {ex.Message}", ex);
            }
        }

        public static void DeleteConfiguration()
        {
            var filePath = GetConfigFilePath();

            if (File.Exists(filePath))
            {
                // A missing file is not an error, so deleting twice is harmless.
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Re-indents in one pass, tracking whether it is inside a string literal so braces, commas
        /// and colons in values are copied unchanged. For example, {"a":[1,2]} becomes "{", then "
        /// \"a\": [", "    1,", "    2", "  ]", "}", with two spaces per level.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return json;

            // The extra 64 characters are only a capacity hint for the added newlines and spaces.
            var sb = new StringBuilder(json.Length + 64);

            int indent = 0;
            bool inString = false;
            bool escaped = false;

            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];

                // The character after a backslash is copied as is, so an escaped quote does not
                // end the string.
                if (escaped)
                {
                    sb.Append(ch);
                    escaped = false;
                    continue;
                }

                if (inString)
                {
                    if (ch == '\\')
                        escaped = true;
                    else if (ch == '"')
                        inString = false;

                    sb.Append(ch);
                    continue;
                }

                if (ch == '"')
                {
                    inString = true;
                    sb.Append(ch);
                    continue;
                }

                switch (ch)
                {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        sb.AppendLine();
                        indent++;
                        sb.Append(new string(' ', indent * 2));
                        break;

                    case '}':
                    case ']':
                        sb.AppendLine();
                        indent--;
                        sb.Append(new string(' ', indent * 2));
                        sb.Append(ch);
                        break;

                    case ',':
                        sb.Append(ch);
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                        break;

                    case ':':
                        sb.Append(": ");
                        break;

                    // Whitespace outside strings is dropped so that existing spacing is not added
                    // on top of the new indentation.
                    default:
                        if (!char.IsWhiteSpace(ch))
                            sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
