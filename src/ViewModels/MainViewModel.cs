/*
 * Main window view model that builds the shared services once, hands them to four page view
 * models, and swaps the displayed page through navigation commands. Connectivity events update
 * bound flags, and each switch to connected queues background work that downloads a banner and
 * fetches the server time. Once the time arrives, a stopwatch and a one-second DispatcherTimer
 * keep the displayed server time advancing locally. Each tick may queue a reminder check, at most
 * hourly, that writes to settings. Results from thread-pool work and service events are posted
 * through the dispatcher before they touch bound properties, and an update check is queued once at
 * startup.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared against the published version in VerifierMiseAJour; ToString(3) makes the label
        /// read "Version 2.5.1".
        /// </summary>
        private static readonly Version VersionApplication = new Version(2, 5, 1);

        /// <summary>
        /// The same settings and history service instances are passed to the planning service and
        /// to the page view models, so all of them work on shared objects.
        /// </summary>
        private readonly SettingsService _settingsService;
        private readonly HistoriqueService _historiqueService;
        private readonly BanniereService _banniereService;
        private readonly PlanificationSmsService _planificationSmsService;
        /// <summary>
        /// Captured in the constructor, falling back to the current thread's dispatcher when there
        /// is no Application, and used to post work back to the UI thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly HeureServeurService _heureServeurService;
        private readonly VersionService _versionService;
        /// <summary>
        /// Page view models are created once and kept; navigation only changes which one
        /// VueCourante points to.
        /// </summary>
        public EnvoiSmsViewModel EnvoiSmsVm { get; private set; }
        public EnvoiAutomatiqueViewModel EnvoiAutomatiqueVm { get; private set; }
        public HistoriqueViewModel HistoriqueVm { get; private set; }
        public ParametresViewModel ParametresVm { get; private set; }

        private ViewModelBase _vueCourante;
        public ViewModelBase VueCourante
        {
            get { return _vueCourante; }
            set { DefinirPropriete(ref _vueCourante, value); }
        }

        private string _ongletActif;
        public string OngletActif
        {
            get { return _ongletActif; }
            set { DefinirPropriete(ref _ongletActif, value); }
        }

        private bool _estConnecte;
        public bool EstConnecte
        {
            get { return _estConnecte; }
            set
            {
                // DefinirPropriete's result is used as "value changed", so the derived DrapeauLeve
                // is raised only on a real change.
                if (DefinirPropriete(ref _estConnecte, value))
                {
                    OnPropertyChanged("DrapeauLeve");
                }
            }
        }

        private bool _estServeurZenbetoConnecte;
        public bool EstServeurZenbetoConnecte
        {
            get { return _estServeurZenbetoConnecte; }
            set
            {
                if (DefinirPropriete(ref _estServeurZenbetoConnecte, value))
                {
                    OnPropertyChanged("DrapeauLeve");
                }
            }
        }

        /// <summary>
        /// True only when both connection flags are true; it has no field, so both setters raise
        /// its change notification.
        /// </summary>
        public bool DrapeauLeve
        {
            get { return EstConnecte && EstServeurZenbetoConnecte; }
        }

        private System.Windows.Media.ImageSource _imageBanniere;
        public System.Windows.Media.ImageSource ImageBanniere
        {
            get { return _imageBanniere; }
            set { DefinirPropriete(ref _imageBanniere, value); }
        }

        private System.Windows.Threading.DispatcherTimer _minuteurAffichageHeure;
        /// <summary>
        /// Stays null until the first server time arrives; non-null means the time is known and
        /// stops further fetches.
        /// </summary>
        private System.Diagnostics.Stopwatch _chronometreHeureServeur;
        private DateTime _heureServeurInitiale;

        private string _dateHeureServeurTexte;
        public string DateHeureServeurTexte
        {
            get { return _dateHeureServeurTexte; }
            set { DefinirPropriete(ref _dateHeureServeurTexte, value); }
        }

        public string VersionApplicationTexte
        {
            get { return "Version " + VersionApplication.ToString(3); }
        }

        private bool _miseAJourDisponible;
        public bool MiseAJourDisponible
        {
            get { return _miseAJourDisponible; }
            set { DefinirPropriete(ref _miseAJourDisponible, value); }
        }

        /// <summary>
        /// Local time of the last queued reminder check; DateTime.MinValue means none has been
        /// queued yet.
        /// </summary>
        private DateTime _derniereVerificationRappel;

        private bool _rappelDisponible;
        public bool RappelDisponible
        {
            get { return _rappelDisponible; }
            set { DefinirPropriete(ref _rappelDisponible, value); }
        }

        private bool _rappelMessageVisible;
        public bool RappelMessageVisible
        {
            get { return _rappelMessageVisible; }
            set { DefinirPropriete(ref _rappelMessageVisible, value); }
        }

        /// <summary>
        /// 0/1 gates switched with Interlocked.Exchange, so only one banner download and one time
        /// fetch run at once.
        /// </summary>
        private int _chargementBanniereEnCours;
        private int _recuperationHeureEnCours;

        public RelayCommand AllerEnvoiSmsCommand { get; private set; }
        public RelayCommand AllerEnvoiAutomatiqueCommand { get; private set; }
        public RelayCommand AllerHistoriqueCommand { get; private set; }
        public RelayCommand AllerParametresCommand { get; private set; }
        public RelayCommand OuvrirMiseAJourCommand { get; private set; }
        public RelayCommand OuvrirRappelCommand { get; private set; }
        public MainViewModel()
        {
            _settingsService = new SettingsService();
            _historiqueService = new HistoriqueService();
            _banniereService = new BanniereService();
            _heureServeurService = new HeureServeurService();
            _versionService = new VersionService();
            _planificationSmsService = new PlanificationSmsService(_settingsService, _historiqueService);
            _dispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;

            EnvoiSmsVm = new EnvoiSmsViewModel(_settingsService, _historiqueService);
            EnvoiAutomatiqueVm = new EnvoiAutomatiqueViewModel(_settingsService, _planificationSmsService);
            HistoriqueVm = new HistoriqueViewModel(_historiqueService);
            ParametresVm = new ParametresViewModel(_settingsService);

            // The event can come from a non-UI thread, so the history refresh is posted to the
            // dispatcher.
            _planificationSmsService.PlanificationsModifiees += (sender, args) => _dispatcher.BeginInvoke(new Action(() => HistoriqueVm.Rafraichir()));

            AllerEnvoiSmsCommand = new RelayCommand(param => AllerA("EnvoiSms"));
            AllerEnvoiAutomatiqueCommand = new RelayCommand(param => AllerA("EnvoiAutomatique"));
            AllerHistoriqueCommand = new RelayCommand(param => AllerA("Historique"));
            AllerParametresCommand = new RelayCommand(param => AllerA("Parametres"));
            OuvrirMiseAJourCommand = new RelayCommand(param => OuvrirMiseAJour());
            OuvrirRappelCommand = new RelayCommand(param => OuvrirRappel());
            // Restores the unread reminder flag saved by VerifierRappelProgrammation, so the
            // indicator survives a restart.
            RappelDisponible = _settingsService.Charger().RappelProgrammationNonLu;

            // Seeds from the singleton's current state, then subscribes to later changes.
            EstConnecte = ConnectiviteService.Instance.EstConnecte;
            EstServeurZenbetoConnecte = ConnectiviteService.Instance.EstServeurZenbetoConnecte;
            ConnectiviteService.Instance.EtatChange += ConnectiviteService_EtatChange;
            ConnectiviteService.Instance.EtatServeurZenbetoChange += ConnectiviteService_EtatServeurZenbetoChange;
            AllerA("EnvoiSms");
            _planificationSmsService.Demarrer();
            
            DateHeureServeurTexte = string.Empty;
            // Created but not started; RecupererHeureServeurUneFois starts it once a server time
            // exists.
            _minuteurAffichageHeure = new DispatcherTimer();
            _minuteurAffichageHeure.Interval = TimeSpan.FromSeconds(1);
            _minuteurAffichageHeure.Tick += (s, e) => ActualiserTexteHeureServeur();

            // Already connected at startup means no EtatChange will fire to trigger the load, so
            // it is started here.
            if (EstConnecte)
            {
                ChargerInformationsServeurApresConnexion();
            }

            ThreadPool.QueueUserWorkItem(_ => VerifierMiseAJour());
        }

        /// <summary>
        /// Both steps run in sequence on one pool thread; each has its own guard, so repeated
        /// connection events do nothing once both results are in.
        /// </summary>
        private void ChargerInformationsServeurApresConnexion()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                RafraichirBanniere();
                RecupererHeureServeurUneFois();
            });
        }

        private void RecupererHeureServeurUneFois()
        {
            // Skips when the time is already known or another fetch holds the gate; the null test
            // runs off the UI thread, so the posted block tests again.
            if (_chronometreHeureServeur != null || Interlocked.Exchange(ref _recuperationHeureEnCours, 1) != 0)
            {
                return;
            }

            try
            {
                DateTime? heure = _heureServeurService.ObtenirDateAlgerie();
                // No time leaves the stopwatch null, so the next connection event retries.
                if (!heure.HasValue)
                {
                    return;
                }

                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_chronometreHeureServeur != null)
                    {
                        return;
                    }

                    _heureServeurInitiale = heure.Value;
                    _chronometreHeureServeur = System.Diagnostics.Stopwatch.StartNew();
                    // Asked first, so the refresh below sees the check as done and doesn't queue it
                    // a second time.
                    DemanderVerificationRappel(heure.Value);
                    ActualiserTexteHeureServeur();
                    _minuteurAffichageHeure.Start();
                }));
            }
            finally
            {
                // Runs in the finally block, so the gate reopens whether the fetch returned early
                // or threw.
                Interlocked.Exchange(ref _recuperationHeureEnCours, 0);
            }
        }

        private void ActualiserTexteHeureServeur()
        {
            if (_chronometreHeureServeur == null)
            {
                return;
            }

            // Server time is the fetched value plus stopwatch elapsed time, e.g. 10:00:00 fetched
            // plus 90 s elapsed shows 10:01:30, unaffected by later changes to the local clock.
            DateTime heureServeur = _heureServeurInitiale.Add(_chronometreHeureServeur.Elapsed);
            DateHeureServeurTexte = "Heure Zenbeto : " + heureServeur.ToString("dd/MM/yyyy HH:mm:ss");
            // The hourly gate runs on the local clock; the first tick after MinValue always asks.
            if (_derniereVerificationRappel == DateTime.MinValue || (DateTime.Now - _derniereVerificationRappel).TotalHours >= 1)
            {
                DemanderVerificationRappel(heureServeur);
            }
        }

        private void DemanderVerificationRappel(DateTime heureServeur)
        {
            // Stamped before queuing, so ticks during the next hour don't queue another check
            // while this one runs.
            _derniereVerificationRappel = DateTime.Now;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    VerifierRappelProgrammation(heureServeur);
                }
                catch
                {
                }
            });
        }

        private void VerifierRappelProgrammation(DateTime heureServeur)
        {
            Models.AppSettings settings = _settingsService.Charger();
            // A day count of zero or less turns the reminder off.
            if (settings.JoursRappelProgrammation <= 0)
            {
                return;
            }

            DateTime dernier = settings.DateDernierRappelProgrammation ?? DateTime.MinValue;
            // With 7 days and the last reminder at day 1 08:00, day 8 07:59 gives 6.99 days and
            // returns, while day 8 08:00 fires; a missing date fires at the first check.
            if (dernier != DateTime.MinValue && (heureServeur - dernier).TotalDays < settings.JoursRappelProgrammation)
            {
                return;
            }

            // The date and unread flag are saved before the UI flag is raised, so a restart shows
            // the same state.
            settings.DateDernierRappelProgrammation = heureServeur;
            settings.RappelProgrammationNonLu = true;
            _settingsService.Enregistrer(settings);
            _dispatcher.BeginInvoke(new Action(() => RappelDisponible = true));
        }

        private void OuvrirRappel()
        {
            // The first open clears the unread flag in memory and in settings; a failed save is
            // ignored and the in-memory flag stays false.
            if (RappelDisponible)
            {
                RappelDisponible = false;
                try
                {
                    Models.AppSettings settings = _settingsService.Charger();
                    settings.RappelProgrammationNonLu = false;
                    _settingsService.Enregistrer(settings);
                }
                catch
                {
                }
            }

            // Each invocation toggles the message, so the same command both shows and hides it.
            RappelMessageVisible = !RappelMessageVisible;
        }

        private void RafraichirBanniere()
        {
            // Once a banner is set, no further download happens; a null download leaves it unset
            // so a later connection retries.
            if (ImageBanniere != null || Interlocked.Exchange(ref _chargementBanniereEnCours, 1) != 0)
            {
                return;
            }

            try
            {
                System.Windows.Media.ImageSource image = _banniereService.Telecharger();
                if (image == null)
                {
                    return;
                }

                _dispatcher.BeginInvoke(new Action(() => ImageBanniere = image));
            }
            finally
            {
                Interlocked.Exchange(ref _chargementBanniereEnCours, 0);
            }
        }

        private void VerifierMiseAJour()
        {
            Version versionDisponible = _versionService.ObtenirVersionDisponible();
            // A null result means no version could be read; equal or older versions (2.5.1 or
            // 2.4.9) leave the flag off, newer ones such as 2.6.0 raise it.
            if (versionDisponible == null || versionDisponible <= VersionApplication)
            {
                return;
            }

            _dispatcher.BeginInvoke(new Action(() => MiseAJourDisponible = true));
        }

        private void OuvrirMiseAJour()
        {
            try
            {
                // Any failure to start the process is ignored.
                System.Diagnostics.Process.Start(VersionService.UrlMiseAJour);
            }
            catch
            {
            }
        }

        private void ConnectiviteService_EtatChange(object sender, EventArgs e)
        {
            // The state is read on the event's thread and captured, so the posted assignment uses
            // the value from when the event fired.
            bool nouvelEtat = ConnectiviteService.Instance.EstConnecte;
            _dispatcher.BeginInvoke(new Action(() => EstConnecte = nouvelEtat));
            // Only a switch to connected triggers the server load; the guards in the loaders make
            // repeats cheap.
            if (nouvelEtat)
            {
                ChargerInformationsServeurApresConnexion();
            }
        }

        private void ConnectiviteService_EtatServeurZenbetoChange(object sender, EventArgs e)
        {
            bool nouvelEtat = ConnectiviteService.Instance.EstServeurZenbetoConnecte;
            _dispatcher.BeginInvoke(new Action(() => EstServeurZenbetoConnecte = nouvelEtat));
        }

        private void AllerA(string onglet)
        {
            // Set first so the active tab is marked; a name matching none of the branches changes
            // OngletActif but keeps the previous view.
            OngletActif = onglet;

            if (onglet == "EnvoiSms") { VueCourante = EnvoiSmsVm; }
            else if (onglet == "Historique")
            {
                // History, scheduling and settings pages are reloaded before being shown so they
                // show edits made elsewhere; the SMS page is shown as it is.
                HistoriqueVm.Rafraichir();
                VueCourante = HistoriqueVm;
            }
            else if (onglet == "EnvoiAutomatique")
            {
                EnvoiAutomatiqueVm.Rafraichir();
                VueCourante = EnvoiAutomatiqueVm;
            }
            else if (onglet == "Parametres") 
            {
                ParametresVm.Recharger();
                VueCourante = ParametresVm; 
            }
        }
    }
}
