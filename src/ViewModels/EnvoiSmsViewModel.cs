/*
 * Builds a list of SMS recipients from typed numbers or from an Excel file, then sends them
 * through the Zenbeto service. Each number is normalised with the configured country code before
 * it joins Destinataires. After an import, or after selected or duplicate rows are removed, the
 * handlers run DetecterDoublons, NumeroterDestinataires and LeverActionsListe in that order, so
 * duplicate flags, display numbers and command states stay in step. Sending runs on a
 * BackgroundWorker that checks connectivity, sends each row not yet Envoye one by one, writes the
 * outcome back onto the row, reports progress and saves history. EnvoiEnCours is the shared flag
 * that enables or disables the commands during a send.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    public class EnvoiSmsViewModel : ViewModelBase
    {
        private readonly SettingsService _settingsService;
        private readonly HistoriqueService _historiqueService;
        private readonly ExcelImportService _excelImportService;
        /// <summary>
        /// Unlike the two services passed in, the Excel and Zenbeto services are created by this
        /// view model in its constructor.
        /// </summary>
        private readonly ZenbetoSmsService _zenbetoSmsService;

        private System.Collections.ObjectModel.ObservableCollection<DestinataireSms> _destinataires;
        public System.Collections.ObjectModel.ObservableCollection<DestinataireSms> Destinataires
        {
            get { return _destinataires; }
            private set
            {
                // When the setter installs a new collection, the duplicate counters are announced
                // again, because bindings must now read them from the new list.
                if (DefinirPropriete(ref _destinataires, value))
                {
                    OnPropertyChanged("NombreDoublonsDansListe");
                    OnPropertyChanged("TexteNombreDoublons");
                }
            }
        }

        public int NombreDoublonsDansListe
        {
            // Counts only rows flagged EstDoublon, which excludes the first occurrence of each
            // group: three identical rows give 2.
            get { return Destinataires == null ? 0 : Destinataires.Count(d => d.EstDoublon); }
        }

        public string TexteNombreDoublons
        {
            get { return string.Format(LocalizationService.Instance["TexteCompteurDoublons"], NombreDoublonsDansListe); }
        }

        private string _numerosManuelsTexte;
        public string NumerosManuelsTexte
        {
            get { return _numerosManuelsTexte; }
            set { DefinirPropriete(ref _numerosManuelsTexte, value); }
        }

        private string _messageManuel;
        public string MessageManuel
        {
            get { return _messageManuel; }
            set { DefinirPropriete(ref _messageManuel, value); }
        }

        private string _cheminFichierExcel;
        public string CheminFichierExcel
        {
            get { return _cheminFichierExcel; }
            set { DefinirPropriete(ref _cheminFichierExcel, value); }
        }

        private string _infoImport;
        public string InfoImport
        {
            get { return _infoImport; }
            set { DefinirPropriete(ref _infoImport, value); }
        }

        private string _statutEnvoiTexte;
        public string StatutEnvoiTexte
        {
            get { return _statutEnvoiTexte; }
            set { DefinirPropriete(ref _statutEnvoiTexte, value); }
        }

        private string _erreurGenerale;
        public string ErreurGenerale
        {
            get { return _erreurGenerale; }
            set { DefinirPropriete(ref _erreurGenerale, value); }
        }

        private bool _envoiEnCours;
        public bool EnvoiEnCours
        {
            get { return _envoiEnCours; }
            set { DefinirPropriete(ref _envoiEnCours, value); }
        }

        private int _progression;
        public int Progression
        {
            get { return _progression; }
            set { DefinirPropriete(ref _progression, value); }
        }

        /// <summary>
        /// Holds the running worker so that AnnulerEnvoi can reach it; it is null before the first
        /// send and again after each send completes.
        /// </summary>
        private BackgroundWorker _workerEnvoi;

        public RelayCommand ChargerNumerosManuelsCommand { get; private set; }
        public RelayCommand ParcourirExcelCommand { get; private set; }
        public RelayCommand EnvoyerCommand { get; private set; }
        public RelayCommand ViderCommand { get; private set; }
        public RelayCommand SupprimerSelectionCommand { get; private set; }
        public RelayCommand SupprimerDoublonsCommand { get; private set; }
        public RelayCommand AnnulerEnvoiCommand { get; private set; }
        public RelayCommand RafraichirCommand { get; private set; }

        public EnvoiSmsViewModel(SettingsService settingsService, HistoriqueService historiqueService)
        {
            _settingsService = settingsService;
            _historiqueService = historiqueService;
            _excelImportService = new ExcelImportService();
            _zenbetoSmsService = new ZenbetoSmsService();
            // The list must exist before the commands below are built, because their CanExecute
            // predicates read it.
            Destinataires = new System.Collections.ObjectModel.ObservableCollection<DestinataireSms>();
            MessageManuel = string.Empty;
            InfoImport = string.Empty;
            StatutEnvoiTexte = string.Empty;
            ErreurGenerale = string.Empty;

            ChargerNumerosManuelsCommand = new RelayCommand(param => ChargerNumerosManuels());
            ParcourirExcelCommand = new RelayCommand(param => ParcourirEtImporterExcel());
            EnvoyerCommand = new RelayCommand(param => ConfirmerEtLancerEnvoi(), param => PeutEnvoyer());
            // Clearing needs no duplicate pass because an empty list has none; LeverActionsListe
            // re-announces counters that now read zero.
            ViderCommand = new RelayCommand(param => { Destinataires.Clear(); InfoImport = string.Empty; LeverActionsListe(); });
            SupprimerSelectionCommand = new RelayCommand(param => SupprimerSelection(), param => Destinataires.Any(d => d.EstSelectionne));
            SupprimerDoublonsCommand = new RelayCommand(param => SupprimerDoublons(), param => !EnvoiEnCours && Destinataires.Any(d => d.EstDoublon));
            AnnulerEnvoiCommand = new RelayCommand(param => AnnulerEnvoi(), param => EnvoiEnCours);
            RafraichirCommand = new RelayCommand(param => Rafraichir(), param => !EnvoiEnCours);
        }

        private void ConfirmerEtLancerEnvoi()
        {
            // Counts the rows that LancerEnvoi sends: every row not yet Envoye, failed ones too.
            int nombre = Destinataires.Count(d => d.Statut != StatutEnvoi.Envoye);
            // A modal Yes/No box; any answer other than Yes abandons the send without touching the
            // list.
            var result = System.Windows.MessageBox.Show(
                string.Format("Vous êtes sur le point d'envoyer '{0}' SMS maintenant. Êtes-vous sûr de vouloir continuer ?", nombre),
                "Confirmation d'envoi instantanée",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                LancerEnvoi();
            }
        }

        private bool PeutEnvoyer()
        {
            // Counts every row, even rows already sent; LancerEnvoi handles a list with nothing
            // left to send by showing a message.
            return !EnvoiEnCours && Destinataires.Count > 0;
        }

        private void SupprimerSelection()
        {
            // ToList takes a snapshot because removing rows while a live Where enumerates the same
            // collection would throw.
            var selection = Destinataires.Where(d => d.EstSelectionne).ToList();
            foreach (var destinataire in selection)
            {
                Destinataires.Remove(destinataire);
            }
            // Flags are recomputed on the rows that remain: removing the first of two identical
            // rows makes the other one non-duplicate.
            DetecterDoublons();
            NumeroterDestinataires();
            LeverActionsListe();
        }

        private void SupprimerDoublons()
        {
            // Removes every flagged copy, which leaves the first row of each group; the next pass
            // then marks that row as non-duplicate with NombreDoublons 1.
            var doublons = Destinataires.Where(d => d.EstDoublon).ToList();
            foreach (var doublon in doublons)
            {
                Destinataires.Remove(doublon);
            }
            DetecterDoublons();
            NumeroterDestinataires();
            LeverActionsListe();
        }

        private void NumeroterDestinataires()
        {
            for (int i = 0; i < Destinataires.Count; i++)
            {
                // NumeroVisuel is 1-based and positional, so it is renumbered after every removal
                // or import.
                Destinataires[i].NumeroVisuel = i + 1;
            }
        }

        /// <summary>
        /// Raises CanExecuteChanged for each command whose predicate depends on the list or on
        /// EnvoiEnCours, then re-announces the duplicate counters.
        /// </summary>
        private void LeverActionsListe()
        {
            EnvoyerCommand.LeverCanExecuteChanged();
            SupprimerSelectionCommand.LeverCanExecuteChanged();
            SupprimerDoublonsCommand.LeverCanExecuteChanged();
            AnnulerEnvoiCommand.LeverCanExecuteChanged();
            RafraichirCommand.LeverCanExecuteChanged();
            OnPropertyChanged("NombreDoublonsDansListe");
            OnPropertyChanged("TexteNombreDoublons");
        }

        private void ChargerNumerosManuels()
        {
            // The settings supply IndicatifPays, which Normaliser uses to turn local numbers into
            // international ones.
            var parametres = _settingsService.Charger();

            if (string.IsNullOrWhiteSpace(NumerosManuelsTexte))
            {
                InfoImport = "Veuillez saisir au moins un numero de telephone.";
                return;
            }

            // RemoveEmptyEntries drops blank pieces between separators, so "0612;;0613" yields two
            // entries rather than three.
            var numerosBruts = NumerosManuelsTexte.Split(new[] { "\r\n", "\n", ",", ";" }, StringSplitOptions.RemoveEmptyEntries);
            int ignores = 0;

            foreach (var numeroBrut in numerosBruts)
            {
                // A null result means the number was rejected; it is counted in ignores and adds
                // no row.
                var international = PhoneNumberHelper.Normaliser(numeroBrut, parametres.IndicatifPays);
                if (international == null)
                {
                    ignores++;
                    continue;
                }

                // Manual rows carry no plate or owner, so DetecterDoublons skips them and they are
                // never flagged; the message is copied now, so later edits of MessageManuel do not
                // change rows already added.
                var destinataire = new DestinataireSms
                {
                    NumeroBrut = numeroBrut.Trim(),
                    NumeroInternational = international,
                    Message = MessageManuel ?? string.Empty
                };

                Destinataires.Add(destinataire);
            }

            // numerosBruts.Length minus ignores equals the number of rows added, because each
            // accepted entry adds exactly one row.
            InfoImport = string.Format(
                "{0} numero(s) ajoute(s) a la liste.{1}",
                numerosBruts.Length - ignores,
                ignores > 0 ? " " + ignores + " numero(s) invalide(s) ignore(s)." : string.Empty);

            // The input box is cleared so that a second click does not add the same numbers again.
            NumerosManuelsTexte = string.Empty;

            DetecterDoublons();
            NumeroterDestinataires();
            LeverActionsListe();
        }

        private void ParcourirEtImporterExcel()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Fichiers Excel (*.xls;*.xlsx)|*.xls;*.xlsx|Tous les fichiers (*.*)|*.*",
                Title = "Selectionner le fichier Prochain Controle"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            CheminFichierExcel = dialog.FileName;
            ImporterExcel(dialog.FileName);
        }

        private void ImporterExcel(string chemin)
        {
            var parametres = _settingsService.Charger();
            // If the import fails, the error text replaces InfoImport and the list is left
            // unchanged.
            ImportResult resultat = _excelImportService.Importer(chemin);

            if (!resultat.ReussiSansErreur)
            {
                InfoImport = resultat.Erreur;
                return;
            }

            int vehiculesTraites = 0;
            int destinatairesAjoutes = 0;
            var nouveaux = new List<DestinataireSms>();

            foreach (var vehicule in resultat.Lignes)
            {
                // The message is built once per vehicle and shared by that vehicle's fixed and
                // mobile rows; the unicode flag comes from a case-insensitive comparison with
                // SmsType.
                var message = MessageTemplateService.Appliquer(
                    parametres.TemplateMessage,
                    vehicule.DateEcheance,
                    vehicule.Immatriculation,
                    vehicule.NomProprietaire,
                    string.Equals(parametres.SmsType, "unicode", StringComparison.OrdinalIgnoreCase),
                    parametres.LimiterAUnSms);

                var numeros = new List<string>();
                // The fixed number goes first, then the mobile one; each valid number becomes its
                // own row, so a vehicle with both numbers yields two rows.
                if (!string.IsNullOrEmpty(vehicule.TelephoneFixe)) numeros.Add(vehicule.TelephoneFixe);
                if (!string.IsNullOrEmpty(vehicule.TelephoneMobile)) numeros.Add(vehicule.TelephoneMobile);

                bool aAtteint = false;
                foreach (var numeroBrut in numeros)
                {
                    var international = PhoneNumberHelper.Normaliser(numeroBrut, parametres.IndicatifPays);
                    if (international == null)
                    {
                        continue;
                    }

                    nouveaux.Add(new DestinataireSms
                    {
                        NumeroBrut = numeroBrut,
                        NumeroInternational = international,
                        Message = message,
                        Immatriculation = vehicule.Immatriculation,
                        NomProprietaire = vehicule.NomProprietaire,
                        DateEcheance = vehicule.DateEcheance
                    });
                    destinatairesAjoutes++;
                    aAtteint = true;
                }

                // A vehicle counts once however many of its numbers were accepted: with 3
                // vehicles, where one has two valid numbers and one has none, vehiculesTraites is
                // 2 and destinatairesAjoutes is 3.
                if (aAtteint)
                {
                    vehiculesTraites++;
                }
            }

            if (nouveaux.Count > 0)
            {
                // Existing rows stay first and new rows follow; the combined list is assigned
                // through the setter as a single new collection, so bindings and counters see one
                // swap.
                var liste = Destinataires.ToList();
                liste.AddRange(nouveaux);
                Destinataires = new System.Collections.ObjectModel.ObservableCollection<DestinataireSms>(liste);
            }
            
            // Runs even when nothing was added, which leaves the flags of existing rows
            // consistent.
            DetecterDoublons();
            NumeroterDestinataires();

            InfoImport = string.Format(
                "{0} vehicule(s) importe(s), {1} destinataire(s) SMS prets. {2} ligne(s) d'en-tete/pied de page ignoree(s) automatiquement.",
                vehiculesTraites, destinatairesAjoutes, resultat.LignesIgnorees);

            LeverActionsListe();
        }

        private void DetecterDoublons()
        {
            // The first pass counts occurrences per key. Rows with neither plate nor owner are
            // skipped here, and the second pass applies the same rule, so compte always has an
            // entry for each key it looks up.
            var compte = new Dictionary<string, int>();
            foreach (var d in Destinataires)
            {
                if (string.IsNullOrEmpty(d.Immatriculation) && string.IsNullOrEmpty(d.NomProprietaire))
                    continue;

                string cle = ClePourDoublon(d);
                int total;
                compte.TryGetValue(cle, out total);
                compte[cle] = total + 1;
            }

            // The second pass walks the list in order and flags every occurrence after the first.
            // For rows A, B, A2, where A2 has the same key as A, both A and A2 get NombreDoublons
            // 2, but only A2 gets EstDoublon.
            var comptePartiel = new Dictionary<string, int>();
            foreach (var d in Destinataires)
            {
                if (string.IsNullOrEmpty(d.Immatriculation) && string.IsNullOrEmpty(d.NomProprietaire))
                {
                    // The flags are reset explicitly because a row kept from an earlier pass may
                    // still carry old values.
                    d.EstDoublon = false;
                    d.NombreDoublons = 0;
                    continue;
                }

                string cle = ClePourDoublon(d);
                int totalCle = compte[cle];
                int dejaVu;
                comptePartiel.TryGetValue(cle, out dejaVu);
                dejaVu = dejaVu + 1;
                comptePartiel[cle] = dejaVu;

                d.NombreDoublons = totalCle;
                d.EstDoublon = totalCle > 1 && dejaVu > 1;
            }
        }

        private string ClePourDoublon(DestinataireSms d)
        {
            // Trimming and lower-casing make case and spacing differences collapse into one key.
            // The number is part of the key, so the fixed and mobile rows of one vehicle never
            // match each other. The date is compared by day only.
            return (d.NumeroInternational ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   (d.Immatriculation ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   (d.NomProprietaire ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   (d.DateEcheance.HasValue ? d.DateEcheance.Value.Date.ToString("yyyyMMdd") : string.Empty);
        }

        private void LancerEnvoi()
        {
            ErreurGenerale = string.Empty;
            // Settings are loaded once here, and the worker closure keeps using this copy for the
            // key and the SMS type.
            var parametres = _settingsService.Charger();

            if (string.IsNullOrEmpty(parametres.ZenbetoApiKey))
            {
                StatutEnvoiTexte = "Cle API Zenbeto non configuree. Rendez-vous dans le module Parametres.";
                return;
            }

            // The snapshot includes Echec rows, so a new send retries earlier failures while
            // skipping rows already sent; the worker iterates this list, not Destinataires.
            var aEnvoyer = Destinataires.Where(d => d.Statut != StatutEnvoi.Envoye).ToList();
            if (aEnvoyer.Count == 0)
            {
                StatutEnvoiTexte = "Tous les SMS de la liste ont deja ete envoyes.";
                return;
            }

            // The state is set before the worker starts, so LeverActionsListe disables Envoyer,
            // Rafraichir and SupprimerDoublons and enables Annuler for the whole run.
            EnvoiEnCours = true;
            Progression = 0;
            StatutEnvoiTexte = "Envoi en cours...";
            LeverActionsListe();

            // A captured local set inside DoWork and read in RunWorkerCompleted, which the worker
            // raises only after DoWork has returned.
            bool horsLigneDetecte = false;

            var worker = new BackgroundWorker();
            _workerEnvoi = worker;
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += (sender, e) =>
            {
                // When the connection test fails, the worker returns at once: nothing is sent and
                // no history is written.
                if (!ConnectiviteService.Instance.TesterConnexionSynchrone())
                {
                    horsLigneDetecte = true;
                    return;
                }

                var resultats = new List<HistoriqueEntry>();

                for (int i = 0, total = aEnvoyer.Count; i < total; i++)
                {
                    // Cancellation is checked only before each row, so the SMS in progress still
                    // finishes; rows processed before the check keep their new status.
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    var destinataire = aEnvoyer[i];
                    var reponse = _zenbetoSmsService.Envoyer(
                        parametres.ZenbetoApiKey,
                        destinataire.NumeroInternational,
                        destinataire.Message,
                        parametres.SmsType);

                    if (reponse.Succes)
                    {
                        // The outcome is written onto the same row object that the list holds, so
                        // the list shows it and a later send skips rows marked Envoye.
                        destinataire.Statut = StatutEnvoi.Envoye;
                        destinataire.ZenbetoMessageId = reponse.MessageId;
                        destinataire.MessageErreur = string.Empty;
                    }
                    else
                    {
                        destinataire.Statut = StatutEnvoi.Echec;
                        destinataire.MessageErreur = reponse.MessageErreur;
                    }

                    var entree = new HistoriqueEntry
                    {
                        DateEnvoi = DateTime.Now,
                        Numero = destinataire.NumeroInternational,
                        Immatriculation = destinataire.Immatriculation,
                        NomProprietaire = destinataire.NomProprietaire,
                        Message = destinataire.Message,
                        Statut = destinataire.Statut.ToString(),
                        MessageErreur = destinataire.MessageErreur,
                        ZenbetoMessageId = destinataire.ZenbetoMessageId,
                        Source = destinataire.Immatriculation != null ? "Excel" : "Manuel"
                    };
                    resultats.Add(entree);

                    // Truncated after a floating-point division: with 3 rows, the reports are 33,
                    // 66 and 100.
                    int pourcentage = (int)(((i + 1) * 100.0) / total);
                    worker.ReportProgress(pourcentage);
                }

                // History is saved once, after the loop; the loop leaves through break on
                // cancellation, so a cancelled run still records the rows it handled.
                _historiqueService.AjouterEntrees(resultats);
                e.Result = resultats;
            };

            worker.ProgressChanged += (sender, e) =>
            {
                // BackgroundWorker raises ProgressChanged on the thread that started it, so
                // Progression is updated there rather than on the worker thread.
                Progression = e.ProgressPercentage;
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // The flag and the worker reference are cleared first, so that the final
                // LeverActionsListe re-enables the commands.
                EnvoiEnCours = false;
                _workerEnvoi = null;

                // The offline case is tested first because DoWork returned normally in that case,
                // which leaves neither Error nor Cancelled set.
                if (horsLigneDetecte)
                {
                    ErreurGenerale = LocalizationService.Instance["MessageHorsLigne"];
                }
                else if (e.Error != null)
                {
                    StatutEnvoiTexte = "Erreur inattendue : " + e.Error.Message;
                }
                else if (e.Cancelled)
                {
                    StatutEnvoiTexte = "Envoi annulé. Les SMS non traités restent dans la liste.";
                }
                else
                {
                    // The totals cover only this run's snapshot, so rows sent in earlier runs are
                    // not counted again.
                    int reussis = aEnvoyer.Count(d => d.Statut == StatutEnvoi.Envoye);
                    int echecs = aEnvoyer.Count(d => d.Statut == StatutEnvoi.Echec);

                    StatutEnvoiTexte = string.Format("Termine : {0} SMS envoye(s), {1} echec(s).", reussis, echecs);
                }

                LeverActionsListe();
            };

            worker.RunWorkerAsync();
        }

        private void AnnulerEnvoi()
        {
            // IsBusy guards against a click after the run has ended; CancelAsync only sets
            // CancellationPending, which the loop polls before each row.
            if (_workerEnvoi != null && _workerEnvoi.IsBusy)
            {
                _workerEnvoi.CancelAsync();
                StatutEnvoiTexte = "Annulation demandée...";
            }
        }

        /// <summary>
        /// Resets only the progress and the messages; the list and the row statuses are left
        /// unchanged.
        /// </summary>
        private void Rafraichir()
        {
            Progression = 0;
            StatutEnvoiTexte = string.Empty;
            ErreurGenerale = string.Empty;
        }
    }
}
