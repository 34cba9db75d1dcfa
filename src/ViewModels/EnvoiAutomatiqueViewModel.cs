/*
 * Turns imported spreadsheet rows into pending SMS entries, flags duplicates among them and
 * schedules them with a remote SMS service on a background worker. Imported rows stay only in
 * memory, with DatePlanifiee equal to DateTime.MinValue, until scheduling hands each processed row
 * to the shared planning service. Rows read back from that service carry their scheduled date.
 * After each change to the list, the code recomputes duplicates, renumbers rows and calls
 * LeverActions so commands and counters refresh. While ProgrammationEnCours is true, change events
 * from the planning service do not rebuild the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    public class EnvoiAutomatiqueViewModel : ViewModelBase
    {
        private readonly SettingsService _settingsService;
        private readonly ExcelImportService _excelImportService;
        private readonly PlanificationSmsService _planificationService;
        private readonly ZenbetoSmsService _zenbetoSmsService;
        private readonly HeureServeurService _heureServeurService;
        private ObservableCollection<PlanificationSms> _planifications;
        private string _cheminFichierExcel;
        private string _messageStatut;
        private string _infoImport;
        private bool _programmationEnCours;
        private int _progression;
        private string _derniereManipulationTexte;
        /// <summary>
        /// Holds the running scheduling worker so AnnulerProgrammation can reach it; it is set back
        /// to null when the worker completes.
        /// </summary>
        private BackgroundWorker _workerProgrammation;

        public ObservableCollection<PlanificationSms> Planifications
        {
            get { return _planifications; }
            // When DefinirPropriete reports a change, the two duplicate counters are announced as
            // well, because they are computed from the collection and have no fields of their own.
            private set { if (DefinirPropriete(ref _planifications, value, "Planifications")) { OnPropertyChanged("NombreDoublonsDansListe"); OnPropertyChanged("TexteNombreDoublons"); } }
        }

        public int NombreDoublonsDansListe
        {
            get
            {
                if (Planifications != null)
                {
                    // Counts only flagged rows, meaning every copy after the first of a key: three
                    // identical rows give 2.
                    return Planifications.Count(p => p.EstDoublon);
                }
                return 0;
            }
        }

        public string TexteNombreDoublons
        {
            // The localized format receives the duplicate count as its {0} argument.
            get { return string.Format(LocalizationService.Instance["TexteCompteurDoublons"], NombreDoublonsDansListe); }
        }

        public string CheminFichierExcel
        {
            get { return _cheminFichierExcel; }
            set { DefinirPropriete(ref _cheminFichierExcel, value, "CheminFichierExcel"); }
        }

        public string MessageStatut
        {
            get { return _messageStatut; }
            set { DefinirPropriete(ref _messageStatut, value, "MessageStatut"); }
        }

        public string InfoImport
        {
            get { return _infoImport; }
            set { DefinirPropriete(ref _infoImport, value, "InfoImport"); }
        }

        public bool ProgrammationEnCours
        {
            get { return _programmationEnCours; }
            set { DefinirPropriete(ref _programmationEnCours, value, "ProgrammationEnCours"); }
        }

        public int Progression
        {
            get { return _progression; }
            set { DefinirPropriete(ref _progression, value, "Progression"); }
        }

        public string DerniereManipulationTexte
        {
            get { return _derniereManipulationTexte; }
            set { DefinirPropriete(ref _derniereManipulationTexte, value, "DerniereManipulationTexte"); }
        }

        public RelayCommand ParcourirExcelCommand { get; private set; }
        public RelayCommand RafraichirCommand { get; private set; }
        public RelayCommand ProgrammerCommand { get; private set; }
        public RelayCommand ViderCommand { get; private set; }
        public RelayCommand SupprimerSelectionCommand { get; private set; }
        public RelayCommand SupprimerDoublonsCommand { get; private set; }
        public RelayCommand AnnulerProgrammationCommand { get; private set; }

        /// <summary>
        /// The settings and planning services are passed in by the caller, while the SMS,
        /// server-time and Excel services are created here.
        /// </summary>
        public EnvoiAutomatiqueViewModel(SettingsService settingsService, PlanificationSmsService planificationService)
        {
            _settingsService = settingsService;
            _planificationService = planificationService;
            _zenbetoSmsService = new ZenbetoSmsService();
            _heureServeurService = new HeureServeurService();
            _excelImportService = new ExcelImportService();
            Planifications = new ObservableCollection<PlanificationSms>();
            MessageStatut = string.Empty;
            InfoImport = string.Empty;

            ParcourirExcelCommand = new RelayCommand(p => ParcourirEtImporterExcel());
            RafraichirCommand = new RelayCommand(p => RafraichirDepuisBouton(), p => !ProgrammationEnCours);
            // Enabled only when at least one row is still unscheduled (DatePlanifiee equal to
            // DateTime.MinValue) and no run is active.
            ProgrammerCommand = new RelayCommand(p => ConfirmerEtProgrammer(), p => Planifications.Any(x => x.DatePlanifiee == DateTime.MinValue) && !ProgrammationEnCours);
            ViderCommand = new RelayCommand(p => ViderListe(), p => !ProgrammationEnCours);
            SupprimerSelectionCommand = new RelayCommand(p => SupprimerSelection(), p => Planifications.Any(x => x.EstSelectionne));
            SupprimerDoublonsCommand = new RelayCommand(p => SupprimerDoublons(), p => !ProgrammationEnCours && Planifications.Any(x => x.EstDoublon));
            AnnulerProgrammationCommand = new RelayCommand(p => AnnulerProgrammation(), p => ProgrammationEnCours);
            // The event may fire on the worker thread while rows are being stored, so the refresh
            // is queued on the UI dispatcher. ProgrammationEnCours is read when the event fires,
            // not when the queued refresh runs.
            _planificationService.PlanificationsModifiees += delegate
            {
                if (Application.Current != null && !ProgrammationEnCours)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(Rafraichir));
                }
            };

            // Initial load, so stored schedules and the last-run date appear at startup.
            Rafraichir();
        }

        private void ConfirmerEtProgrammer()
        {
            // Counts the same unscheduled rows that ProgrammerCommand checks for; Programmer also
            // filters out rows without an Id.
            int nb = Planifications.Count(p => p.DatePlanifiee == DateTime.MinValue);
            MessageBoxResult r = MessageBox.Show("Vous êtes sur le point de programmer '" + nb + "' SMS. Êtes-vous sûr de vouloir continuer ?", "Confirmation de programmation", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Any answer other than Yes leaves everything untouched.
            if (r == MessageBoxResult.Yes) Programmer();
        }

        public void Rafraichir()
        {
            AppSettings settings = _settingsService.Charger();
            // The text stays empty when the settings hold no recorded run.
            DerniereManipulationTexte = settings.DateDerniereProgrammationAutomatique.HasValue ? "Dernière programmation : " + settings.DateDerniereProgrammationAutomatique.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty;
            // Sorting by DatePlanifiee puts unscheduled rows (DateTime.MinValue) first, so
            // DetecterDoublons keeps an unscheduled copy and flags the stored copies of the same
            // key.
            var liste = _planificationService.Charger().OrderBy(p => p.DatePlanifiee).ThenBy(p => p.Immatriculation).ToList();
            // The collection is replaced wholesale by the service's list; nothing from the current
            // in-memory collection is merged in.
            Planifications = new ObservableCollection<PlanificationSms>(liste);
            // Duplicate flags depend on list order, so they are recomputed before numbering.
            DetecterDoublons();
            NumeroterPlanifications();
            LeverActions();
        }

        private void ParcourirEtImporterExcel()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Fichiers Excel (*.xls;*.xlsx)|*.xls;*.xlsx|Tous les fichiers (*.*)|*.*";
            dlg.Title = "Selectionner le fichier Prochain Controle";
            // Cancelling the dialog changes nothing, not even the stored path.
            if (dlg.ShowDialog() != true) return;
            CheminFichierExcel = dlg.FileName;

            ImportResult resultat = _excelImportService.Importer(dlg.FileName);
            // On failure only the error is shown and the current list is kept.
            if (!resultat.ReussiSansErreur)
            {
                MessageStatut = resultat.Erreur;
                return;
            }

            AppSettings settings = _settingsService.Charger();
            int nbVeh = 0, nbSms = 0;
            ObservableCollection<PlanificationSms> nouvelles = new ObservableCollection<PlanificationSms>();
            foreach (var ligne in resultat.Lignes)
            {
                // One message is built per spreadsheet line and shared by its fixed and mobile
                // entries. The unicode flag is a case-insensitive match of SmsType against
                // "unicode".
                string msg = MessageTemplateService.Appliquer(settings.TemplateMessage, ligne.DateEcheance, ligne.Immatriculation, ligne.NomProprietaire, string.Equals(settings.SmsType, "unicode", StringComparison.OrdinalIgnoreCase), settings.LimiterAUnSms);
                // Each phone column adds 0 or 1 entries, so ajoutes ranges from 0 to 2. Example:
                // an invalid fixed number and a valid mobile add 1 to nbSms and 1 to nbVeh.
                int ajoutes = AjouterNumero(nouvelles, ligne.TelephoneFixe, settings.IndicatifPays, msg, ligne);
                ajoutes += AjouterNumero(nouvelles, ligne.TelephoneMobile, settings.IndicatifPays, msg, ligne);
                nbSms += ajoutes;
                if (ajoutes > 0) nbVeh++;
            }

            // New rows go after the existing ones, so an imported row matching an earlier one is
            // the copy flagged as a duplicate. Assigning a new collection goes through the setter,
            // which announces the counters.
            if (nouvelles.Count > 0)
            {
                var liste = Planifications.ToList();
                liste.AddRange(nouvelles);
                Planifications = new ObservableCollection<PlanificationSms>(liste);
            }
            DetecterDoublons();
            NumeroterPlanifications();
            LeverActions();
            InfoImport = nbVeh + " vehicule(s) importe(s), " + nbSms + " destinataire(s) SMS prets. " + resultat.LignesIgnorees + " ligne(s) d'en-tete/pied de page ignoree(s) automatiquement.";
            MessageStatut = string.Empty;
        }

        private void Programmer()
        {
            AppSettings parametres = _settingsService.Charger();
            // A negative lead time is clamped to 0, which plans the SMS on the due date itself.
            int jours = parametres.JoursAvantEcheance < 0 ? 0 : parametres.JoursAvantEcheance;
            TimeSpan heure;
            // An unparsable send time falls back to 10:00.
            if (!TimeSpan.TryParse(parametres.HeureEnvoiAutomatique, out heure)) heure = new TimeSpan(10, 0, 0);

            // This check comes before any state change, so a missing key leaves the list and
            // commands as they were.
            if (string.IsNullOrEmpty(parametres.ZenbetoApiKey))
            {
                MessageStatut = "Clé API Zenbeto non configurée. Rendez-vous dans Paramètres.";
                return;
            }

            // Only rows with an Id and an unset DatePlanifiee (DateTime.MinValue marks "not yet
            // scheduled") are sent. Every PlanificationSms gets an Id in its constructor.
            List<PlanificationSms> nouvelles = Planifications.Where(p => !string.IsNullOrEmpty(p.Id) && p.DatePlanifiee == DateTime.MinValue).ToList();
            // Set before the worker starts, so the commands disable and service change events stop
            // rebuilding the list during the run.
            ProgrammationEnCours = true;
            Progression = 0;
            MessageStatut = "Envoi en cours...";
            LeverActions();

            // These locals are captured by the worker delegates: DoWork writes them, and
            // RunWorkerCompleted reads them after the work ends.
            int programmes = 0, echecs = 0, doublonsIgnores = 0;
            DateTime? dateDerniereManipulation = null;
            string resultatRappelSms = string.Empty;
            BackgroundWorker worker = new BackgroundWorker();
            _workerProgrammation = worker;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // Server time is fetched once. Every row in this run is compared with that single
                // instant, which also becomes the recorded date of the run.
                DateTime? maintenant = _heureServeurService.ObtenirDateAlgerie();
                if (maintenant.HasValue) dateDerniereManipulation = maintenant.Value;
                for (int i = 0; i < nouvelles.Count; i++)
                {
                    // Cancellation is checked only between rows. Rows not reached keep
                    // DateTime.MinValue and stay pending.
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    PlanificationSms sms = nouvelles[i];
                    // Planned time is the due date minus the lead days, at the send time: due on
                    // the 20th with 3 days and 10:00 gives the 17th at 10:00. From here on the row
                    // no longer counts as pending, whichever branch follows.
                    sms.DatePlanifiee = sms.DateEcheance.Date.AddDays(-jours).Add(heure);

                    // Without server time, each row is stored as failed instead of being sent.
                    if (!maintenant.HasValue)
                    {
                        sms.Statut = StatutEnvoi.Echec;
                        sms.MessageErreur = "Impossible de vérifier la date du serveur Zenbeto.";
                        echecs++;
                        _planificationService.Ajouter(new List<PlanificationSms>() { sms });
                        worker.ReportProgress((int)((i + 1) * 100.0 / nouvelles.Count), sms);
                        continue;
                    }
                    // A due date already past cancels the row. It is stored, but counted neither
                    // as a failure nor as scheduled.
                    if (maintenant.Value.Date > sms.DateEcheance.Date)
                    {
                        sms.Statut = StatutEnvoi.Annule;
                        sms.MessageErreur = "La date d'échéance est dépassée.";
                        _planificationService.Ajouter(new List<PlanificationSms>() { sms });
                        worker.ReportProgress((int)((i + 1) * 100.0 / nouvelles.Count), sms);
                        continue;
                    }
                    // A planned time already past is moved to now. For example, with now on the
                    // 18th at 09:00 and a planned time of the 17th at 10:00, the SMS goes out on
                    // the 18th at 09:00.
                    if (sms.DatePlanifiee < maintenant.Value)
                    {
                        sms.DatePlanifiee = maintenant.Value;
                    }

                    // A row the service already holds is counted and skipped without being stored
                    // again.
                    if (_planificationService.ExisteDeja(sms))
                    {
                        doublonsIgnores++;
                        worker.ReportProgress((int)((i + 1) * 100.0 / nouvelles.Count), sms);
                        continue;
                    }

                    // The possibly adjusted DatePlanifiee is the send time given to the remote
                    // service.
                    ResultatEnvoiSms resultat = _zenbetoSmsService.Programmer(parametres.ZenbetoApiKey, sms.NumeroInternational, sms.Message, parametres.SmsType, sms.DatePlanifiee);
                    if (resultat.Succes)
                    {
                        sms.Statut = StatutEnvoi.Programme;
                        sms.ZenbetoMessageId = resultat.MessageId;
                        sms.MessageErreur = string.Empty;
                        programmes++;
                    }
                    else
                    {
                        sms.Statut = StatutEnvoi.Echec;
                        sms.MessageErreur = resultat.MessageErreur;
                        echecs++;
                    }

                    // Rows are stored one at a time, so rows handled before a cancellation or an
                    // error are already kept.
                    _planificationService.Ajouter(new List<PlanificationSms>() { sms });
                    // The percentage is truncated: with 3 rows the reports are 33, 66 and 100.
                    worker.ReportProgress((int)((i + 1) * 100.0 / nouvelles.Count), sms);
                }

                // This block also runs after a cancelled loop, provided at least one SMS was
                // scheduled. It also needs server time and a positive reminder delay.
                if (programmes > 0 && maintenant.HasValue && parametres.RappelProgrammationParSms && parametres.JoursRappelProgrammation > 0)
                {
                    string numeroRappel = PhoneNumberHelper.Normaliser(parametres.NumeroRecuperation, parametres.IndicatifPays);
                    if (string.IsNullOrEmpty(numeroRappel))
                    {
                        resultatRappelSms = "Numéro de récupération invalide : rappel SMS non programmé.";
                        // Leaves DoWork without scheduling; this message is still appended to the
                        // final status.
                        return;
                    }
                    // The reminder date counts from this run's server time, not from any planned
                    // date.
                    DateTime dateRappel = maintenant.Value.AddDays(parametres.JoursRappelProgrammation);
                    ResultatEnvoiSms rappel = _zenbetoSmsService.Programmer(parametres.ZenbetoApiKey, numeroRappel, "Rappel d'Zenbeto : pensez a programmer vos SMS automatiques.", "plain", dateRappel);
                    resultatRappelSms = rappel.Succes ? string.Format("Rappel SMS programmé pour le {0:dd/MM/yyyy HH:mm}.", dateRappel) : "Rappel SMS non programmé : " + rappel.MessageErreur;
                }
            };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // ProgressChanged runs on the thread that started the worker, here the UI thread,
                // so bound properties are raised there.
                Progression = e.ProgressPercentage;
                PlanificationSms sms = e.UserState as PlanificationSms;
                // Row fields were changed on the worker thread; this raises their change
                // notifications for the view.
                if (sms != null) sms.NotifierMiseAJour();
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // The last-run date is saved only when something was scheduled and server time was
                // known. Settings are reloaded first so other saved values are kept.
                if (programmes > 0 && dateDerniereManipulation.HasValue)
                {
                    AppSettings s = _settingsService.Charger();
                    s.DateDerniereProgrammationAutomatique = dateDerniereManipulation.Value;
                    _settingsService.Enregistrer(s);
                    DerniereManipulationTexte = "Dernière programmation : " + dateDerniereManipulation.Value.ToString("dd/MM/yyyy HH:mm:ss");
                }
                // Cleared before LeverActions so the commands re-enable.
                ProgrammationEnCours = false;
                _workerProgrammation = null;
                // An error takes precedence over cancellation, which takes precedence over the
                // summary; the reminder outcome is appended in every case.
                if (e.Error != null) MessageStatut = "Erreur pendant la programmation : " + e.Error.Message;
                else if (e.Cancelled) MessageStatut = "Programmation annulée. Les SMS non traités restent en attente.";
                else MessageStatut = programmes + " SMS programmé(s), " + echecs + " échec(s), " + doublonsIgnores + " doublon(s) ignoré(s). Heure : " + heure.Hours.ToString("00") + ":" + heure.Minutes.ToString("00") + ", " + jours + " jour(s) avant l'échéance.";
                if (!string.IsNullOrEmpty(resultatRappelSms)) MessageStatut = MessageStatut + " " + resultatRappelSms;
                LeverActions();
            };
            worker.RunWorkerAsync();
        }

        private void ViderListe()
        {
            // The service's ViderTout runs first, then the list is cleared in place. This bypasses
            // the setter, so LeverActions raises the counters.
            _planificationService.ViderTout();
            Planifications.Clear();
            InfoImport = string.Empty;
            MessageStatut = string.Empty;
            Progression = 0;
            LeverActions();
        }

        private void AnnulerProgrammation()
        {
            // Only requests cancellation: the worker stops before its next row, and
            // RunWorkerCompleted resets the state.
            if (_workerProgrammation != null && _workerProgrammation.IsBusy)
            {
                _workerProgrammation.CancelAsync();
                MessageStatut = "Annulation demandée...";
            }
        }

        private void RafraichirDepuisBouton()
        {
            Rafraichir();
            // Unlike the automatic refresh, the button also clears progress and messages.
            Progression = 0;
            MessageStatut = string.Empty;
            InfoImport = string.Empty;
        }

        private void SupprimerSelection()
        {
            var aSupprimer = Planifications.Where(p => p.EstSelectionne).ToList();
            // Only rows with a planned date are passed to the service; unscheduled ones exist only
            // in this list.
            var aSupprimerDeLaFile = aSupprimer.Where(p => p.DatePlanifiee != DateTime.MinValue).ToList();
            _planificationService.Supprimer(aSupprimerDeLaFile);
            foreach (var p in aSupprimer) Planifications.Remove(p);
            DetecterDoublons();
            NumeroterPlanifications();
            LeverActions();
        }

        private void SupprimerDoublons()
        {
            // Removes every flagged copy but keeps the first of each key, so after recomputation
            // no row stays flagged.
            var aSupprimer = Planifications.Where(p => p.EstDoublon).ToList();
            // As in SupprimerSelection, only scheduled copies are passed to the service.
            var aSupprimerDeLaFile = aSupprimer.Where(p => p.DatePlanifiee != DateTime.MinValue).ToList();
            _planificationService.Supprimer(aSupprimerDeLaFile);
            foreach (var p in aSupprimer) Planifications.Remove(p);
            DetecterDoublons();
            NumeroterPlanifications();
            LeverActions();
        }

        private void NumeroterPlanifications()
        {
            for (int i = 0; i < Planifications.Count; i++)
            {
                // Display numbers are 1-based and follow the current order, so this runs after
                // each reload, import or removal.
                Planifications[i].NumeroVisuel = i + 1;
            }
        }

        private int AjouterNumero(ObservableCollection<PlanificationSms> liste, string numeroBrut, string indicatif, string message, LigneVehicule ligne)
        {
            string numero = PhoneNumberHelper.Normaliser(numeroBrut, indicatif);
            // A number that cannot be normalised adds nothing and returns 0, which the import adds
            // to its counts.
            if (numero == null) return 0;

            PlanificationSms planif = new PlanificationSms();
            planif.NumeroInternational = numero;
            planif.Message = message;
            planif.Immatriculation = ligne.Immatriculation;
            planif.NomProprietaire = ligne.NomProprietaire;
            planif.DateEcheance = ligne.DateEcheance;
            // MinValue marks the row as not yet scheduled, which is what ProgrammerCommand and
            // Programmer look for.
            planif.DatePlanifiee = DateTime.MinValue;
            liste.Add(planif);
            return 1;
        }

        private void DetecterDoublons()
        {
            // The first pass counts rows per key; the second gives each row its running position
            // within its key.
            Dictionary<string, int> nombreParCle = new Dictionary<string, int>();
            foreach (PlanificationSms p in Planifications)
            {
                string cle = CleDoublon(p);
                int actuel;
                nombreParCle.TryGetValue(cle, out actuel);
                nombreParCle[cle] = actuel + 1;
            }

            Dictionary<string, int> indexParCle = new Dictionary<string, int>();
            foreach (PlanificationSms p in Planifications)
            {
                string cle = CleDoublon(p);
                int idx;
                indexParCle.TryGetValue(cle, out idx);
                idx++;
                indexParCle[cle] = idx;
                p.NombreDoublons = nombreParCle[cle];
                // Only the first occurrence in list order stays unflagged. Three rows with one key
                // each get NombreDoublons 3, and EstDoublon false, true, true.
                p.EstDoublon = (nombreParCle[cle] > 1 && idx > 1);
            }
        }

        private static string CleDoublon(PlanificationSms p)
        {
            // Fields are trimmed and lower-cased, nulls count as empty, and only the day of
            // DateEcheance is used. So " AB12 " and "ab12" match when the number, owner and day
            // are the same.
            return (p.NumeroInternational ?? string.Empty).Trim().ToLowerInvariant() + "|" + (p.Immatriculation ?? string.Empty).Trim().ToLowerInvariant() + "|" + (p.NomProprietaire ?? string.Empty).Trim().ToLowerInvariant() + "|" + p.DateEcheance.Date.ToString("yyyyMMdd");
        }

        private void LeverActions()
        {
            // The can-execute predicates read ProgrammationEnCours and row flags, so they are
            // re-evaluated here after each change. The counters are raised too, since row flag
            // changes do not pass through the Planifications setter.
            ProgrammerCommand.LeverCanExecuteChanged();
            SupprimerSelectionCommand.LeverCanExecuteChanged();
            SupprimerDoublonsCommand.LeverCanExecuteChanged();
            AnnulerProgrammationCommand.LeverCanExecuteChanged();
            RafraichirCommand.LeverCanExecuteChanged();
            OnPropertyChanged("NombreDoublonsDansListe");
            OnPropertyChanged("TexteNombreDoublons");
        }
    }
}
