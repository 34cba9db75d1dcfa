/*
 * Sends SMS through an HTTP JSON API, either at once or scheduled, and reads back a message's
 * status by its id. Envoyer and Programmer both go through EnvoyerInterne and differ only in
 * whether a schedule date is passed. Every public method returns a result object with Succes and
 * an error text instead of throwing. The request body is built by hand, and fields are read from
 * replies with JsonHelper.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    /// <summary>Réponse d'envoi Zenbeto.</summary>
    public class ResultatEnvoiSms
    {
        public bool Succes { get; set; }
        public string MessageId { get; set; }
        public string MessageErreur { get; set; }
    }

    /// <summary>Réponse de vérification de statut Zenbeto.</summary>
    public class ResultatStatutSms
    {
        public bool Succes { get; set; }
        public string Statut { get; set; }
        public string MessageErreur { get; set; }
    }

    /// <summary>
    /// Appelle l'API Zenbeto pour envoyer les SMS, programmer les envois et suivre leur statut
    /// (Api-key en en-tête et schedule_at optionnel).
    /// </summary>
    public class ZenbetoSmsService
    {
        private const string UrlEnvoi = "https://zenbeto.com/api/sms/send";

        public ResultatEnvoiSms Envoyer(string apiKey, string numeroInternational, string message, string smsType)
        {
            // With no date, schedule_at is left out of the body.
            return EnvoyerInterne(apiKey, numeroInternational, message, smsType, null);
        }

        public ResultatEnvoiSms Programmer(string apiKey, string numeroInternational, string message, string smsType, DateTime dateProgrammation)
        {
            // The date is sent as its own wall-clock value in "yyyy-MM-dd HH:mm:ss" with no
            // offset: 14:30 on 5 March 2026 is sent as "2026-03-05 14:30:00".
            return EnvoyerInterne(apiKey, numeroInternational, message, smsType, dateProgrammation);
        }

        private ResultatEnvoiSms EnvoyerInterne(string apiKey, string numeroInternational, string message, string smsType, DateTime? dateProgrammation)
        {
            ResultatEnvoiSms resultat = new ResultatEnvoiSms();

            // A missing key fails at once, without any network call.
            if (string.IsNullOrEmpty(apiKey))
            {
                resultat.Succes = false;
                resultat.MessageErreur = "Cle API Zenbeto non configuree (module Parametres).";
                return resultat;
            }

            try
            {
                string corps = ConstruireCorpsRequete(numeroInternational, message, smsType, dateProgrammation);
                // ContentLength must be the UTF-8 byte count, not the character count, since an
                // "é" in the message takes two bytes.
                byte[] octets = Encoding.UTF8.GetBytes(corps);

                HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(UrlEnvoi);
                requete.Method = "POST";
                requete.ContentType = "application/json";
                requete.Headers["Api-key"] = apiKey;
                requete.ContentLength = octets.Length;
                // Timeout is in milliseconds, 30 seconds here.
                requete.Timeout = 30000;

                // SecurityProtocol is static, so this setting applies to every later connection in
                // the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                using (Stream flux = requete.GetRequestStream())
                {
                    flux.Write(octets, 0, octets.Length);
                }

                string reponseTexte;
                bool succes;
                // GetResponse throws WebException for non-success HTTP statuses, and the catch
                // below reads that error body to build the message.
                try
                {
                    using (HttpWebResponse reponse = (HttpWebResponse)requete.GetResponse())
                    {
                        reponseTexte = LireFlux(reponse);
                        succes = true;
                    }
                }
                catch (WebException exceptionHttp)
                {
                    // Réponse HTTP en erreur : on lit son contenu pour construire le message.
                    if (exceptionHttp.Response != null)
                    {
                        reponseTexte = LireFlux((HttpWebResponse)exceptionHttp.Response);
                        succes = false;
                    }
                    else
                    {
                        // No response at all, such as a timeout or a name-resolution failure,
                        // gives a network error message.
                        resultat.Succes = false;
                        resultat.MessageErreur = "Erreur reseau : " + exceptionHttp.Message;
                        return resultat;
                    }
                }

                if (succes)
                {
                    resultat.Succes = true;
                    // Success rests only on the HTTP status; MessageId is whatever
                    // JsonHelper.ExtraireChamp finds for "id".
                    resultat.MessageId = JsonHelper.ExtraireChamp(reponseTexte, "id");
                }
                else
                {
                    resultat.Succes = false;
                    resultat.MessageErreur = ConstruireMessageErreur(reponseTexte);
                }
            }
            catch (Exception ex)
            {
                // Catches everything else, such as a failure while writing the request body.
                resultat.Succes = false;
                resultat.MessageErreur = "Erreur lors de l'envoi : " + ex.Message;
            }

            return resultat;
        }

        public ResultatStatutSms VerifierStatut(string apiKey, string messageId)
        {
            ResultatStatutSms resultat = new ResultatStatutSms();

            // Both are required; Succes stays false by default.
            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(messageId))
            {
                resultat.MessageErreur = "Clé API ou identifiant Zenbeto manquant.";
                return resultat;
            }

            try
            {
                // The id is escaped because it goes into the URL path.
                string url = "https://zenbeto.com/api/get/sms/" + Uri.EscapeDataString(messageId);
                HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(url);
                requete.Method = "GET";
                requete.Headers["Api-key"] = apiKey;
                requete.Timeout = 30000;

                using (HttpWebResponse reponse = (HttpWebResponse)requete.GetResponse())
                {
                    string texte = LireFlux(reponse);
                    resultat.Statut = JsonHelper.ExtraireDernierChamp(texte, "status");
                    // Success means only that a non-empty status string came back, whatever that
                    // status says.
                    resultat.Succes = !string.IsNullOrEmpty(resultat.Statut);
                    if (!resultat.Succes)
                    {
                        resultat.MessageErreur = "Réponse Zenbeto sans statut.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Error HTTP statuses also land here, and their body is not read.
                resultat.MessageErreur = "Erreur de vérification : " + ex.Message;
            }

            return resultat;
        }

        /// <summary>
        /// Construit un message lisible à partir de la réponse d'erreur : page HTML
        /// "Something went wrong" (500), crédit insuffisant, ou champs message/error/errors.
        /// </summary>
        private string ConstruireMessageErreur(string reponseTexte)
        {
            // Lowercasing makes the keyword checks below case-insensitive.
            string bas = (reponseTexte ?? string.Empty).ToLowerInvariant();
            bool evoqueSolde = bas.Contains("credit") || bas.Contains("balance") || bas.Contains("solde");
            bool creditInsuffisant =
                bas.Contains("insufficient") ||
                bas.Contains("not enough") ||
                bas.Contains("enough credit") ||
                bas.Contains("insuffisant") ||
                bas.Contains("epuise") ||
                bas.Contains("épuisé");
            // All three substrings must be present, so only the service's HTML 500 page matches.
            bool erreur500Zenbeto = bas.Contains("<title>zenbeto") && bas.Contains("something went wrong") && bas.Contains("500");

            if (erreur500Zenbeto)
            {
                return "Erreur : contactez le SAV de Zenbeto.";
            }
            // Both flags are needed: "Insufficient balance" and "not enough credit" match, but
            // "insufficient permissions" does not, since it names no credit or balance.
            if (evoqueSolde && creditInsuffisant)
            {
                return "Votre crédit SMS est insuffisant.";
            }

            string message = JsonHelper.ExtraireChamp(reponseTexte, "message");
            string autreErreur = JsonHelper.ExtraireChamp(reponseTexte, "error");
            string errors = JsonHelper.ExtraireObjetBrut(reponseTexte, "errors");

            // "message" takes precedence over "error".
            string principal = !string.IsNullOrEmpty(message) ? message : autreErreur;
            if (string.IsNullOrEmpty(principal)) principal = "Reponse inattendue de l'API Zenbeto.";
            if (!string.IsNullOrEmpty(errors))
            {
                // The raw "errors" content is appended after the main text.
                return principal + " " + errors;
            }

            // Aucun champ exploitable dans la réponse : on affiche la réponse brute.
            if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(autreErreur) && !string.IsNullOrEmpty(reponseTexte))
            {
                // The raw reply is shown only when neither "message" nor "error" was found and no
                // "errors" was appended.
                return principal + " (reponse brute : " + reponseTexte + ")";
            }

            return principal;
        }

        private string ConstruireCorpsRequete(string numero, string message, string smsType, DateTime? dateProgrammation)
        {
            // An empty type defaults to "plain".
            string typeSms = string.IsNullOrEmpty(smsType) ? "plain" : smsType;

            StringBuilder corps = new StringBuilder();
            // The body is always a contact array holding exactly one entry.
            corps.Append("{\"contact\":[{");
            corps.Append("\"number\":\"").Append(JsonHelper.EchapperChaine(numero)).Append("\",");
            corps.Append("\"message\":\"").Append(JsonHelper.EchapperChaine(message)).Append("\",");
            corps.Append("\"sms_type\":\"").Append(JsonHelper.EchapperChaine(typeSms)).Append("\"");
            // schedule_at is added only when a date is given, which is what turns a send into a
            // scheduled one.
            if (dateProgrammation != null)
            {
                corps.Append(",\"schedule_at\":\"").Append(dateProgrammation.Value.ToString("yyyy-MM-dd HH:mm:ss")).Append("\"");
            }
            corps.Append("}]}");
            return corps.ToString();
        }

        private string LireFlux(HttpWebResponse reponse)
        {
            using (Stream flux = reponse.GetResponseStream())
            {
                // A null stream gives an empty text rather than an exception.
                if (flux == null) return string.Empty;
                // The body is always decoded as UTF-8, whatever charset the response declares.
                using (StreamReader lecteur = new StreamReader(flux, Encoding.UTF8))
                {
                    return lecteur.ReadToEnd();
                }
            }
        }
    }
}
