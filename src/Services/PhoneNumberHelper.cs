/*
 * Turns a typed phone number into digits only in international form without '+', or null when no
 * plausible number results.
 */
using System.Text;

namespace ControleTechniqueSMS.Services
{
    public static class PhoneNumberHelper
    {
        /// <summary>
        /// Any non-digit characters are dropped. When indicatifPays has no digits, "213" is used as
        /// the country code. For example, "0555 12 34 56" with "+213" gives "213555123456".
        /// </summary>
        public static string Normaliser(string numeroBrut, string indicatifPays)
        {
            if (string.IsNullOrEmpty(numeroBrut))
                return null;

            string chiffres = GarderChiffres(numeroBrut);
            if (chiffres.Length == 0)
                return null;

            string indicatif = GarderChiffres(indicatifPays ?? string.Empty);
            if (indicatif.Length == 0)
                indicatif = "213";

            string resultat;
            // "00" must be tested before "0", otherwise an international prefix would be treated
            // as a leading trunk zero.
            if (chiffres.StartsWith("00"))
                resultat = chiffres.Substring(2);
            else if (chiffres.StartsWith(indicatif))
                resultat = chiffres;
            else if (chiffres.StartsWith("0"))
                resultat = indicatif + chiffres.Substring(1);
            else
                resultat = indicatif + chiffres;

            // The result must be 8 to 15 digits long; 15 is the international maximum length of a
            // phone number.
            if (resultat.Length < 8 || resultat.Length > 15)
                return null;

            return resultat;
        }

        private static string GarderChiffres(string valeur)
        {
            StringBuilder sb = new StringBuilder(valeur.Length);
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (c >= '0' && c <= '9')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
