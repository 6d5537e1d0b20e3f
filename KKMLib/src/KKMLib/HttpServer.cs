using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KKMLib
{
    /// <summary>
    /// Исправление кода маркировки, введенного сканером в русской раскладке клавиатуры
    /// </summary>
    public static class HttpServer
    {
        public enum EnumLanguage
        {
            Latin,
            Cyrillic
        }

        /// <summary>
        /// Соответствие клавиш русской раскладки ЙЦУКЕН клавишам латинской раскладки QWERTY
        /// </summary>
        public static readonly Dictionary<char, char> CyrillicToLatinMap = BuildMap(
            "йцукенгшщзхъфывапролджэячсмитьбюёЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ№",
            "qwertyuiop[]asdfghjkl;'zxcvbnm,.`QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>~#");

        /// <summary>
        /// Pairs characters by position, e.g. 'й' to 'q' and 'Ж' to ':'. Zip stops at the shorter
        /// string. ToDictionary throws at type initialization if a key repeats.
        /// </summary>
        private static Dictionary<char, char> BuildMap(string cyrillic, string latin)
        {
            return cyrillic.Zip(latin, (c, l) => new KeyValuePair<char, char>(c, l)).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// ё and Ё lie outside the А..я block, so they are listed separately.
        /// </summary>
        private static bool IsCyrillic(char ch) => (ch >= 'А' && ch <= 'я') || ch == 'ё' || ch == 'Ё';

        private static bool IsLatin(char ch) => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');

        /// <summary>
        /// Есть ли в тексте кириллица и, кроме нее, буквы указанного языка
        /// </summary>
        public static bool ContainsBothCyrillicAndLatin(string text, EnumLanguage language)
        {
            // With Cyrillic as the language both checks are the same, so the result only says
            // whether any Cyrillic letter is present.
            return text.Any(IsCyrillic) && text.Any(language == EnumLanguage.Latin ? IsLatin : IsCyrillic);
        }

        public static string ReplaceCyrillicWithLatin(string text, Dictionary<char, char> map)
        {
            var result = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                // Characters missing from the map pass through unchanged, so the length never
                // changes.
                result.Append(map.TryGetValue(ch, out var latin) ? latin : ch);
            }
            return result.ToString();
        }
    }
}
