using System;
using System.Net;
using System.Threading;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Service de connectivite : surveille en arriere-plan la presence d'une
    /// connexion internet. Utilise des requetes "HEAD" legeres et tente plusieurs
    /// URL de test en cas d'echec afin d'eviter les fausses alertes.
    /// </summary>
    public class ConnectiviteService
    {
        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static readonly ConnectiviteService Instance = new ConnectiviteService();

        private const int IntervalleMs = 15000;
        private const int IntervalleServeurZenbetoMs = 60000;
        private const int TimeoutMs = 6000;
        private const int DelaiNouvelleTentativeMs = 2000;

        private static readonly string[] UrlsTest = new string[]
        {
            "https://www.google.com",
            "https://www.cloudflare.com"
        };

        private volatile bool _estConnecte;
        private volatile bool _estServeurZenbetoConnecte;
        private Timer _minuteur;
        private Timer _minuteurServeurZenbeto;

        /// <summary>Declenche l'evenement a chaque changement d'etat d'internet.</summary>
        public event EventHandler EtatChange;

        /// <summary>Declenche l'evenement a chaque changement d'etat du serveur Zenbeto.</summary>
        public event EventHandler EtatServeurZenbetoChange;

        private ConnectiviteService()
        {
            _estConnecte = false;
            _estServeurZenbetoConnecte = false;

            // Reduit les risques de DNS/proxy figes dans le processus en cours.
            ServicePointManager.DnsRefreshTimeout = 0;
            // ServicePointManager settings are process-wide and apply to every HttpWebRequest in
            // the application, not only these tests.
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Indique si internet est actuellement detecte (acces aux serveurs externes).
        /// Reste independant du serveur Zenbeto afin d'eviter un faux hors-ligne local.
        /// </summary>
        public bool EstConnecte
        {
            get { return _estConnecte; }
        }

        /// <summary>
        /// Indique si le serveur Zenbeto repond actuellement. Verifie separement a
        /// une cadence plus longue pour ne pas perturber la surveillance principale.
        /// </summary>
        public bool EstServeurZenbetoConnecte
        {
            get { return _estServeurZenbetoConnecte; }
        }

        /// <summary>
        /// Demarre la surveillance periodique en arriere-plan (une seule fois).
        /// Ne declenche pas d'evenement tant que l'etat n'evolue pas.
        /// </summary>
        public void DemarrerSurveillance()
        {
            // A second call returns here once the first timers exist.
            if (_minuteur != null)
            {
                return;
            }

            // The internet check runs at once and then every 15 s. The server check waits 60 s,
            // but VerifierPeriodiquement runs it earlier when internet comes back.
            _minuteur = new Timer(VerifierPeriodiquement, null, 0, IntervalleMs);
            _minuteurServeurZenbeto = new Timer(VerifierServeurZenbeto, null, IntervalleServeurZenbetoMs, IntervalleServeurZenbetoMs);
        }

        private void VerifierPeriodiquement(object state)
        {
            // Captured before the retry and the update below, so an offline-to-online transition
            // is still detected at the end of the method.
            bool ancienEtat = _estConnecte;
            bool estConnecte = TesterConnexionSynchrone();

            // Une coupure soudaine du reseau local peut durer quelques millisecondes.
            // Une deuxieme tentative evite d'annoncer a l'utilisateur une fausse
            // deconnexion internet.
            if (!estConnecte)
            {
                // Worst case per tick: 2 URLs x 6 s, a 2 s wait, then 2 x 6 s again, about 26 s.
                // That is longer than the 15 s period, and System.Threading.Timer callbacks can
                // overlap on pool threads.
                Thread.Sleep(DelaiNouvelleTentativeMs);
                estConnecte = TesterConnexionSynchrone();
            }

            if (estConnecte != _estConnecte)
            {
                _estConnecte = estConnecte;

                EventHandler handler = EtatChange;

                if (handler != null)
                {
                    // Raised on a thread-pool thread. Handlers that touch the UI must marshal to
                    // the dispatcher.
                    handler(this, EventArgs.Empty);
                }
            }

            // When internet comes back, the server is checked now instead of waiting up to 60 s.
            // When offline, the server is marked down without any request.
            if (estConnecte && !ancienEtat)
            {
                VerifierServeurZenbeto(null);
            }
            else if (!estConnecte)
            {
                DefinirEtatServeurZenbeto(false);
            }
        }

        private void VerifierServeurZenbeto(object state)
        {
            // While internet is down the server is always reported down, and no request is made.
            bool estConnecte = _estConnecte && TesterUnHote("https://zenbeto.example");
            DefinirEtatServeurZenbeto(estConnecte);
        }

        private void DefinirEtatServeurZenbeto(bool nouvelEtat)
        {
            // Events fire only on an actual state change.
            if (nouvelEtat == _estServeurZenbetoConnecte)
            {
                return;
            }

            _estServeurZenbetoConnecte = nouvelEtat;

            EventHandler handler = EtatServeurZenbetoChange;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Teste la connexion de maniere synchrone. Essaie successivement plusieurs
        /// URL de test et retourne true des qu'une reponse est obtenue. Retourne
        /// false uniquement si toutes ont echoue (aucune connexion reseau).
        /// </summary>
        public bool TesterConnexionSynchrone()
        {
            for (int i = 0; i < UrlsTest.Length; i++)
            {
                if (TesterUnHote(UrlsTest[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TesterUnHote(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                request.KeepAlive = false;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Une reponse HTTP prouve que le poste peut joindre le serveur cible.
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Un WebException porteur d'une reponse (ex: 404, 503) signifie
                // tout de meme qu'internet est disponible - seul un echec reseau
                // effectif (DNS, timeout, connexion refusee) doit invalider la
                // connexion. La reponse d'erreur est fermee pour liberer sa connexion.
                if (ex.Response != null)
                {
                    // Closing the error response frees its connection.
                    ex.Response.Close();
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
