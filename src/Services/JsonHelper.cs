/*
 * Handles JSON as plain text without a parser. EchapperChaine escapes a value for use inside a
 * JSON string literal, the two Extraire…Champ methods pull a scalar value for a key with a regex,
 * and ExtraireObjetBrut returns an object's text by counting braces. Matching runs on the raw
 * text, so a key is found at any nesting depth, even inside another string value.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ControleTechniqueSMS.Services
{
    public static class JsonHelper
    {
        public static string EchapperChaine(string valeur)
        {
            if (valeur == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder(valeur.Length + 8);
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        public static string ExtraireChamp(string json, string cle)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            // Group 1 captures the body of a quoted value, allowing backslash escapes. Group 2
            // captures an unquoted value up to the next comma, closing brace or bracket. For
            // example, "id": 42} yields "42", and a null literal comes back as the text "null".
            string pattern = "\"" + Regex.Escape(cle) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^,}\\]]+))";
            // The first occurrence in the text wins, whatever its depth.
            var match = Regex.Match(json, pattern);
            if (!match.Success)
                return null;

            if (match.Groups[1].Success)
                return Desechapper(match.Groups[1].Value);

            return match.Groups[2].Value.Trim();
        }

        public static string ExtraireDernierChamp(string json, string cle)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            string pattern = "\"" + Regex.Escape(cle) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^,}\\]]+))";
            // Same pattern as ExtraireChamp, but the last occurrence wins, which matters when the
            // key appears several times.
            var matches = Regex.Matches(json, pattern);
            if (matches.Count == 0)
                return null;

            var dernier = matches[matches.Count - 1];
            if (!dernier.Groups[1].Success)
                return dernier.Groups[2].Value.Trim();

            return Desechapper(dernier.Groups[1].Value);
        }

        public static string ExtraireObjetBrut(string json, string cle)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            string declaration = "\"" + Regex.Escape(cle) + "\"\\s*:\\s*\\{";
            var match = Regex.Match(json, declaration);
            if (!match.Success)
                return null;

            int debut = match.Index + match.Length;
            int depth = 1;
            int i = debut;
            // Braces inside string values are counted too, so a "{" within a quoted value shifts
            // the depth.
            while (i < json.Length && depth > 0)
            {
                if (json[i] == '{')
                    depth++;
                else if (json[i] == '}')
                    depth--;
                i++;
            }

            // An object that is never closed gives null rather than a partial text.
            if (depth != 0)
                return null;

            // The pattern already consumed the opening brace, so it is put back in front. i stops
            // just past the matching closing brace, so "a":{"b":{}} yields {"b":{}}.
            return "{" + json.Substring(debut, i - debut);
        }

        private static string Desechapper(string valeur)
        {
            // One pass, so the character after an escaped backslash is never read as an escape.
            return Regex.Replace(valeur, "\\\\([\"\\\\nrt])", m =>
                m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
        }
    }
}
