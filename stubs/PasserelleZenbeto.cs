// Stand-in for the servers that the program calls at fixed https addresses, which can't be
// reached here: the Zenbeto SMS gateway (send, schedule, status), the vendor's server (its clock
// through the Date header, its version page) and the connectivity test hosts. A small HttpListener
// on 127.0.0.1 at a free port; WebRequest.RegisterPrefix routes those addresses to it, so the
// program's code stays as it is. Compiled into the tests only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ControleTechniqueSMS.Stubs
{
    /// <summary>One SMS as the gateway received it.</summary>
    public class SmsRecu
    {
        public string Id { get; set; }
        public string Numero { get; set; }
        public string Message { get; set; }
        public string TypeSms { get; set; }
        /// <summary>schedule_at, in Algerian time (UTC+1) like the program sends it; null when absent.</summary>
        public DateTime? ProgrammeA { get; set; }
    }

    public class PasserelleZenbeto : IDisposable
    {
        private static readonly string[] HotesRediriges =
        {
            "https://zenbeto.com", "https://zenbeto.example", "https://www.google.com", "https://www.cloudflare.com"
        };
        private const string CheminVersion = "/logiciel/ofiliscontrole/version/version.php";

        private static readonly object VerrouEnregistrement = new object();
        private static bool _prefixesEnregistres;
        /// <summary>Port of the stand-in last started; once it is stopped, nothing answers there.</summary>
        private static volatile int _portActif;

        private readonly string _cleApi;
        private readonly string _version;
        private readonly object _verrou = new object();
        private readonly List<SmsRecu> _recus = new List<SmsRecu>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private int _credit;
        private int _dernierId;
        private HttpListener _ecouteur;

        public PasserelleZenbeto(string cleApi, int credit, string version)
        {
            _cleApi = cleApi;
            _credit = credit;
            _version = version;
        }

        /// <summary>Every SMS accepted so far, in the order received.</summary>
        public SmsRecu[] Recus
        {
            get { lock (_verrou) { return _recus.ToArray(); } }
        }

        public void Demarrer()
        {
            lock (VerrouEnregistrement)
            {
                // A prefix can be registered once per process; the route reads the active port.
                if (!_prefixesEnregistres)
                {
                    foreach (string hote in HotesRediriges)
                    {
                        WebRequest.RegisterPrefix(hote, new Redirection());
                    }
                    _prefixesEnregistres = true;
                }
            }

            TcpListener sonde = new TcpListener(IPAddress.Loopback, 0);
            sonde.Start();
            int port = ((IPEndPoint)sonde.LocalEndpoint).Port;
            sonde.Stop();

            _ecouteur = new HttpListener();
            _ecouteur.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _ecouteur.Start();
            _portActif = port;
            Thread fil = new Thread(Ecouter);
            fil.IsBackground = true;
            fil.Start();
        }

        public void Arreter()
        {
            if (_ecouteur != null)
            {
                _ecouteur.Close();
                _ecouteur = null;
            }
        }

        public void Dispose()
        {
            Arreter();
        }

        private void Ecouter()
        {
            HttpListener ecouteur = _ecouteur;
            while (true)
            {
                HttpListenerContext contexte;
                try
                {
                    contexte = ecouteur.GetContext();
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }

                try
                {
                    Repondre(contexte);
                }
                catch (Exception ex)
                {
                    EcrireJson(contexte, 500, Objet("message", ex.Message));
                }
            }
        }

        private void Repondre(HttpListenerContext contexte)
        {
            string methode = contexte.Request.HttpMethod;
            string chemin = contexte.Request.Url.AbsolutePath;
            if (methode == "POST" && chemin == "/api/sms/send")
            {
                Envoyer(contexte);
            }
            else if (methode == "GET" && chemin.StartsWith("/api/get/sms/"))
            {
                Statut(contexte, Uri.UnescapeDataString(chemin.Substring("/api/get/sms/".Length)));
            }
            else if (chemin == CheminVersion)
            {
                Ecrire(contexte, 200, "text/plain", _version);
            }
            else
            {
                Ecrire(contexte, 200, "text/html", "<html><body>OK</body></html>");
            }
        }

        private void Envoyer(HttpListenerContext contexte)
        {
            if (!CleAcceptee(contexte))
            {
                return;
            }

            string corps;
            using (StreamReader lecteur = new StreamReader(contexte.Request.InputStream, Encoding.UTF8))
            {
                corps = lecteur.ReadToEnd();
            }
            Dictionary<string, object> requete = (Dictionary<string, object>)_json.DeserializeObject(corps);
            IList contacts = (IList)requete["contact"];

            List<SmsRecu> nouveaux = new List<SmsRecu>();
            Dictionary<string, object> erreurs = new Dictionary<string, object>();
            for (int i = 0; i < contacts.Count; i++)
            {
                Dictionary<string, object> contact = (Dictionary<string, object>)contacts[i];
                SmsRecu sms = new SmsRecu();
                sms.Numero = Texte(contact, "number");
                sms.Message = Texte(contact, "message");
                sms.TypeSms = Texte(contact, "sms_type");
                if (!Regex.IsMatch(sms.Numero ?? string.Empty, "^[0-9]{8,15}$"))
                {
                    erreurs["contact." + i + ".number"] = new[] { "The number must be 8 to 15 digits." };
                }

                string programme = Texte(contact, "schedule_at");
                if (programme != null)
                {
                    DateTime date;
                    if (DateTime.TryParseExact(programme, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        sms.ProgrammeA = date;
                    }
                    else
                    {
                        erreurs["contact." + i + ".schedule_at"] = new[] { "The schedule_at must be a date as Y-m-d H:i:s." };
                    }
                }
                nouveaux.Add(sms);
            }

            if (erreurs.Count > 0)
            {
                EcrireJson(contexte, 422, Objet("message", "The given data was invalid.", "errors", erreurs));
                return;
            }

            List<object> donnees = new List<object>();
            lock (_verrou)
            {
                // Each SMS spends one credit.
                if (_credit < nouveaux.Count)
                {
                    EcrireJson(contexte, 402, Objet("message", "Insufficient credit balance to send this SMS."));
                    return;
                }
                _credit -= nouveaux.Count;
                foreach (SmsRecu sms in nouveaux)
                {
                    _dernierId++;
                    sms.Id = _dernierId.ToString(CultureInfo.InvariantCulture);
                    _recus.Add(sms);
                    donnees.Add(Objet("id", sms.Id, "number", sms.Numero));
                }
            }
            EcrireJson(contexte, 200, Objet("status", "success", "data", donnees));
        }

        private void Statut(HttpListenerContext contexte, string id)
        {
            if (!CleAcceptee(contexte))
            {
                return;
            }

            SmsRecu sms = null;
            lock (_verrou)
            {
                sms = _recus.Find(s => s.Id == id);
            }
            if (sms == null)
            {
                EcrireJson(contexte, 404, Objet("message", "SMS not found."));
                return;
            }

            // schedule_at is read in Algerian time, as the program sends it.
            DateTime maintenant = DateTime.UtcNow.AddHours(1);
            string statut = sms.ProgrammeA.HasValue && sms.ProgrammeA.Value > maintenant ? "scheduled" : "sent";
            EcrireJson(contexte, 200, Objet("status", "success", "data", Objet("id", sms.Id, "number", sms.Numero, "status", statut)));
        }

        private bool CleAcceptee(HttpListenerContext contexte)
        {
            if (contexte.Request.Headers["Api-key"] == _cleApi)
            {
                return true;
            }
            EcrireJson(contexte, 401, Objet("message", "Unauthenticated: invalid API key."));
            return false;
        }

        private static string Texte(Dictionary<string, object> objet, string cle)
        {
            object valeur;
            return objet.TryGetValue(cle, out valeur) && valeur != null ? Convert.ToString(valeur, CultureInfo.InvariantCulture) : null;
        }

        private static Dictionary<string, object> Objet(params object[] clesValeurs)
        {
            Dictionary<string, object> objet = new Dictionary<string, object>();
            for (int i = 0; i < clesValeurs.Length; i += 2)
            {
                objet[(string)clesValeurs[i]] = clesValeurs[i + 1];
            }
            return objet;
        }

        private void EcrireJson(HttpListenerContext contexte, int code, object contenu)
        {
            Ecrire(contexte, code, "application/json", _json.Serialize(contenu));
        }

        private static void Ecrire(HttpListenerContext contexte, int code, string type, string texte)
        {
            HttpListenerResponse reponse = contexte.Response;
            reponse.StatusCode = code;
            reponse.ContentType = type + "; charset=utf-8";
            if (contexte.Request.HttpMethod != "HEAD")
            {
                byte[] octets = Encoding.UTF8.GetBytes(texte);
                reponse.ContentLength64 = octets.Length;
                reponse.OutputStream.Write(octets, 0, octets.Length);
            }
            reponse.Close();
        }

        /// <summary>Sends a request for one of the routed hosts to the same path and query on 127.0.0.1.</summary>
        private sealed class Redirection : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                HttpWebRequest requete = (HttpWebRequest)WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + _portActif + uri.PathAndQuery));
                requete.Proxy = null;
                return requete;
            }
        }
    }
}
