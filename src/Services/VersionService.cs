/*
 * Fetches the version text published at UrlVersion and pulls a dotted version number out of it;
 * any network failure, read failure or missing number yields null instead of an exception.
 * UrlMiseAJour is only a constant here.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace ControleTechniqueSMS.Services
{
    public class VersionService
    {
        public const string UrlVersion =
            "https://zenbeto.example/logiciel/ofiliscontrole/version/version.php";

        public const string UrlMiseAJour =
            "https://zenbeto.example/logiciel/ofiliscontrole/update/";

        /// <summary>
        /// Retourne la version disponible sur le serveur ou null en cas d'erreur.
        /// </summary>
        public Version ObtenirVersionDisponible()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UrlVersion);
                request.Method = "GET";
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.KeepAlive = false;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string reponse = reader.ReadToEnd().Trim();

                    // Takes the first run of two to four dot-separated numbers, matching what
                    // Version.TryParse accepts. Example: "version: 2.4.1" gives 2.4.1; "3" alone
                    // does not match, so null.
                    Match match = Regex.Match(reponse, @"\d+(\.\d+){1,3}");

                    Version version;

                    return match.Success &&
                           Version.TryParse(match.Value, out version)
                            ? version
                            : null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
