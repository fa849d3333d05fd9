using System.Collections.Generic;
using System.Text;

namespace PelneNex.MindrayBS240.Hl7
{
    /// <summary>
    /// Транслитерация кириллицы в латиницу для полей HL7, которые прибор показывает в ASCII (кличка, хозяин).
    /// </summary>
    public static class UtilsTranslit
    {
        private static readonly Dictionary<char, string> Map = new Dictionary<char, string>
        {
            ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "e",
            ['ж'] = "zh", ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m",
            ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
            ['ф'] = "f", ['х'] = "kh", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shch", ['ъ'] = "",
            ['ы'] = "y", ['ь'] = "", ['э'] = "e", ['ю'] = "yu", ['я'] = "ya",
            ['і'] = "i", ['ї'] = "yi", ['є'] = "ye", ['ґ'] = "g"
        };

        /// <summary>
        /// Кириллические буквы заменяются латинскими (заглавная даёт заглавную первую букву: "Щ" -> "Shch"),
        /// остальные символы остаются как есть.
        /// </summary>
        public static string Translit(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (Map.TryGetValue(char.ToLowerInvariant(c), out var latin))
                {
                    if (char.IsUpper(c) && latin.Length > 0)
                        latin = char.ToUpperInvariant(latin[0]) + latin.Substring(1);
                    sb.Append(latin);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
