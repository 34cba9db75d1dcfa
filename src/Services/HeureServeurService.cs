using System;
using System.Globalization;
using System.Net;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Récupère la date/heure du serveur Zenbeto (en-tête HTTP "Date" en GMT) et la
    /// convertit en heure d'Algérie (UTC+1, sans changement d'heure).
    /// <para>
    /// L'horloge de Windows peut être déréglée sur certains postes. Pour les
    /// rappels affichés à l'utilisateur il est donc préférable d'utiliser l'heure
    /// du serveur Zenbeto lorsqu'elle est accessible.
    /// </para>
    /// </summary>
    public class HeureServeurService
    {
        /// <summary>
        /// Retourne la date/heure actuelle en Algérie (UTC+1) d'après l'en-tête
        /// "Date" du serveur Zenbeto, ou null en cas d'échec (connexion/lecture).
        /// </summary>
        public DateTime? ObtenirDateAlgerie()
        {
            try
            {
                // Autorise TLS 1.0, 1.1 et 1.2 pour les connexions sortantes.
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;

                var request = (HttpWebRequest)WebRequest.Create("https://zenbeto.example/");
                request.Method = "HEAD";
                request.Timeout = 15000;

                HttpWebResponse response = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException wx)
                {
                    // Les codes d'erreur (404, 403, 400...) lèvent une WebException
                    // alors que la réponse est valide et contient bien l'en-tête
                    // "Date" : on la récupère quand même.
                    response = wx.Response as HttpWebResponse;
                }

                if (response == null)
                {
                    return null;
                }

                using (response)
                {
                    DateTime dateGmt;
                    // A missing header gives null and TryParse fails. AssumeUniversal with
                    // AdjustToUniversal keeps the value in GMT instead of shifting it by the local
                    // Windows time zone.
                    if (!DateTime.TryParse(
                        response.Headers["Date"],
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out dateGmt))
                    {
                        return null;
                    }

                    // GMT+1 : l'Algérie est en UTC+1 toute l'année.
                    return dateGmt.AddHours(1);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
