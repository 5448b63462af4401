using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorraLia.Services
{
    /// <summary>
    /// Türkçe-duyarlı arama. Aksan ve büyük/küçük harf farkı yok sayılır
    /// (ı→i, ğ→g, ü→u, ş→s, ö→o, ç→c...). Böylece "bahcivan" diye yazan
    /// "Bahçıvan" kaydını bulur.
    /// </summary>
    public static class TextSearch
    {
        /// <summary>
        /// Metni karşılaştırılabilir hale getirir: küçük harf + aksan kırpılmış.
        /// Boş/null girdi boş döner.
        /// </summary>
        public static string Normalize(string s)
        {
            // Null and empty both give "", so a blank query matches everything.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool space = false;
            // FormD: "ç"→"c"+aksan, "ğ"→"g"+aksan... sonra aksanları at.
            string d = s.Normalize(NormalizationForm.FormD);
            for (int n = 0; n < d.Length; n++)
            {
                char ch = d[n];
                // FormD splits a letter from its mark, so "İ" becomes "I" plus a dot, and Fold
                // then gives "i".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;  // aksanlar
                // Whitespace runs collapse to a single space, and a space is written only before a
                // following character. "  Bahçe   Evi " gives "bahce evi".
                if (char.IsWhiteSpace(ch)) { space = sb.Length > 0; continue; }                          // baş boşlukları at
                if (space) { sb.Append(' '); space = false; }
                sb.Append(Fold(ch));
            }
            return sb.ToString();
        }

        // Türkçe: I→i ı→i İ→i Ş→s Ğ→g Ü→u Ö→o Ç→c; gerisini küçült
        private static char Fold(char ch)
        {
            switch (ch)
            {
                case 'I': case 'Î': case 'î': case 'İ': case 'ı': return 'i';
                case 'Ş': case 'ş': return 's';
                case 'Ğ': case 'ğ': return 'g';
                case 'Ü': case 'Û': case 'û': case 'ü': return 'u';
                case 'Ö': case 'ö': return 'o';
                case 'Ç': case 'ç': return 'c';
                case 'Â': case 'â': return 'a';
                // Invariant lowering keeps results the same under every culture setting.
                default: return char.ToLowerInvariant(ch);
            }
        }

        // Aranabilir parçalara (kelimelere) ayırır.
        private static string[] Tokens(string query)
        {
            return Normalize(query).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Sorgu metnin içinde mi? Boşluğa göre: her kelime ayrı aranır ("Bahç iva" → "Bahçıvan").</summary>
        public static bool Matches(string text, string query)
        {
            var parts = Tokens(query);
            if (parts.Length == 0) return true;
            string t = Normalize(text);
            // Each token is an ordinal substring test, and token order is free, so "van bah"
            // matches "Bahçıvan".
            return parts.All(k => t.IndexOf(k, StringComparison.Ordinal) >= 0);
        }

        /// <summary>Sorgunun <b>her kelimesi</b> alanlardan birinde geçiyor mu? (Alanlar birleştirilip aranır.)</summary>
        public static bool MatchFields(string query, params string[] fields)
        {
            var parts = Tokens(query);
            if (parts.Length == 0) return true;
            // Tokens never hold a space, so one token cannot match across two joined fields.
            string t = string.Join(" ", (fields ?? new string[0]).Select(Normalize));
            return parts.All(k => t.IndexOf(k, StringComparison.Ordinal) >= 0);
        }
    }
}
