/*
 * Translates the English captions of another mod's map-selection screen into Russian, either by
 * exact match or by regex. A null result means the text is left as it is. Text that is already
 * Russian matches none of the patterns, so running it again on every refresh changes nothing.
 */
using System.Text.RegularExpressions;

namespace RussianFix
{
    // Экран выбора карты из мода RegionsExpanded: его надписи собираются из кусков.
    // Разбираем готовые строки регуляркой.
    internal static class MapScreenText
    {
        /// <summary>
        /// Accepts both "DAY" and "DAYS". The number is captured so the Russian plural form can be
        /// chosen for it.
        /// </summary>
        private static readonly Regex SelectInDays = new Regex(@"^SELECT IN (\d+) DAYS?$");
        private static readonly Regex MaxDepthMeters = new Regex(@"^Max depth: (\d+) meters$");
        /// <summary>
        /// Lazy non-digit prefix plus digits ending in "m", e.g. "120m" → "" + "120" + " м" = "120
        /// м". A prefix of non-digits is kept untranslated.
        /// </summary>
        private static readonly Regex Depth = new Regex(@"^(\D*?)(\d+)m$");

        internal static string Translate(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            switch (text)
            {
                case "MAP SELECTION": return "ВЫБОР КАРТЫ";
                case "MAP SELECTED": return "КАРТА ВЫБРАНА";
                case "MAX DEPTH": return "МАКС. ГЛУБИНА";
            }
            Match m = SelectInDays.Match(text);
            if (m.Success)
            {
                int n = int.Parse(m.Groups[1].Value);
                return "ВЫБОР ЧЕРЕЗ " + n + " " + Days(n);
            }
            m = MaxDepthMeters.Match(text);
            if (m.Success) return "Макс. глубина: " + m.Groups[1].Value + " м";
            m = Depth.Match(text);
            if (m.Success) return m.Groups[1].Value + m.Groups[2].Value + " м";
            return null;
        }

        /// <summary>
        /// Russian plural form for a count. Examples: 1 and 21 give "ДЕНЬ", 3 gives "ДНЯ", 11–14
        /// and 112 give "ДНЕЙ", and 5 gives "ДНЕЙ".
        /// </summary>
        private static string Days(int n)
        {
            int lastTwo = n % 100;
            int last = n % 10;
            if (lastTwo >= 11 && lastTwo <= 14) return "ДНЕЙ";
            if (last == 1) return "ДЕНЬ";
            if (last >= 2 && last <= 4) return "ДНЯ";
            return "ДНЕЙ";
        }
    }
}
