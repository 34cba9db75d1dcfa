/*
 * Fills an SMS template's {date}, {imma} and {nom} placeholders, then fits the text into a
 * character limit. That limit depends on Unicode encoding and whether the text must fit one SMS or
 * may use two. When the text is too long, it first cuts the name to its surname part, then drops
 * the name entirely, and finally truncates.
 */
namespace ControleTechniqueSMS.Services
{
    public static class MessageTemplateService
    {
        public const int LongueurMaximumSms = 160;
        public const int LongueurMaximumSmsUnicode = 70;
        public const int LongueurMaximumDeuxSms = 306;
        public const int LongueurMaximumDeuxSmsUnicode = 134;

        public static string Appliquer(
            string template,
            System.DateTime? date,
            string immatriculation,
            string nom,
            bool unicode,
            bool limiterAUnSms)
        {
            if (string.IsNullOrEmpty(template))
                template = string.Empty;

            // In a custom format, "/" is replaced by the current culture's date separator.
            string dateTexte = date.HasValue ? date.Value.ToString("dd/MM/yyyy") : string.Empty;
            string immaTexte = immatriculation ?? string.Empty;
            string nomTexte = nom ?? string.Empty;

            string resultat = template.Replace("{date}", dateTexte);
            resultat = resultat.Replace("{imma}", immaTexte);
            resultat = resultat.Replace("{nom}", nomTexte);

            int maximum = unicode
                ? (limiterAUnSms ? LongueurMaximumSmsUnicode : LongueurMaximumDeuxSmsUnicode)
                : (limiterAUnSms ? LongueurMaximumSms : LongueurMaximumDeuxSms);

            // The text is rebuilt from the template, because resultat no longer contains the
            // placeholders.
            if (resultat.Length > maximum && template.Contains("{nom}"))
            {
                nomTexte = RetirerPrenom(nomTexte);
                resultat = template.Replace("{date}", dateTexte);
                resultat = resultat.Replace("{imma}", immaTexte);
                resultat = resultat.Replace("{nom}", nomTexte);
            }

            // Reached only if the shortened name still overflows; the name is then left out
            // completely.
            if (resultat.Length > maximum && template.Contains("{nom}"))
            {
                resultat = template.Replace("{date}", dateTexte);
                resultat = resultat.Replace("{imma}", immaTexte);
                resultat = resultat.Replace("{nom}", string.Empty);
            }

            // Cuts by UTF-16 character count, possibly mid-word. For example, a 90-character
            // Unicode text limited to one SMS keeps its first 70 characters.
            if (resultat.Length > maximum)
                resultat = resultat.Substring(0, maximum);

            return resultat;
        }

        /// <summary>
        /// Keeps the text before a '/' if one appears after the first character. Otherwise it keeps
        /// the leading words written entirely in capitals, and always at least the first word.
        /// "BENALI Karim" gives "BENALI", "Karim Benali" gives "Karim", and "BENALI AHMED" stays
        /// whole.
        /// </summary>
        private static string RetirerPrenom(string nomComplet)
        {
            if (string.IsNullOrWhiteSpace(nomComplet))
                return string.Empty;

            nomComplet = nomComplet.Trim();

            int slash = nomComplet.IndexOf('/');
            if (slash > 0)
                return nomComplet.Substring(0, slash).Trim();

            string[] mots = nomComplet.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (mots.Length <= 1)
                return nomComplet;

            int debutPrenom = 0;
            // A word without letters, such as a number, is unchanged by ToUpperInvariant and so
            // counts as capitalised.
            while (debutPrenom < mots.Length && mots[debutPrenom] == mots[debutPrenom].ToUpperInvariant())
                debutPrenom++;

            if (debutPrenom == 0)
                debutPrenom = 1;

            return string.Join(" ", mots, 0, debutPrenom);
        }
    }
}
