/*
 * Turns free text into a URL slug of ASCII letters, digits and single hyphens, stripping accents
 * first and keeping the original letter case.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;


namespace obrono.lib.helpers.Helpers.General
{
    public class NormalizeUrl
    {
        public static string Replace(string input)
        {
            // Null, empty or whitespace-only input gives an empty string.
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Normaliza e remove diacríticos (acentos)
            var normalized = input.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder(normalized.Length);

            foreach (var c in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            // Converte volta para forma composta
            var formC = sb.ToString().Normalize(NormalizationForm.FormC);

            // Remove caracteres não alfanuméricos e substitui por "-"
            var safe = Regex.Replace(formC.Replace(":", "-").Replace(" ", "-"), @"[^a-zA-Z0-9\-]", "-");

            // Remove múltiplos traços consecutivos
            var trimmed = Regex.Replace(safe, @"-+", "-").Trim('-');

            // For "São Paulo: Centro", FormD splits ã into a plus a combining tilde, which is
            // dropped; the colon and spaces become hyphens, giving "Sao-Paulo--Centro", then
            // "Sao-Paulo-Centro".
            return trimmed;
        }
    }
}
