using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Gère la file d'attente des SMS de rappel planifiés et leur persistance locale,
    /// et vérifie périodiquement auprès d'Zenbeto le statut d'envoi des SMS planifiés.
    /// Tant que l'application est ouverte, la vérification est faite toutes les cinq minutes.
    /// </summary>
    public class PlanificationSmsService : IDisposable
    {
        /// <summary>
        /// The folder is created lazily by EnregistrerInterne, so reads must tolerate it being
        /// absent.
        /// </summary>
        private readonly string _dossierApp;
        private readonly string _cheminFichier;
        /// <summary>
        /// Guards every load-modify-save of the XML file; the timer thread and the UI thread both
        /// reach this file through these methods.
        /// </summary>
        private readonly object _verrou = new object();
        private readonly SettingsService _settingsService;
        private readonly HistoriqueService _historiqueService;
        private readonly ZenbetoSmsService _zenbetoSmsService;
        private Timer _minuteur;
        /// <summary>
        /// Built once: each serializer made with a custom root generates an assembly that is never
        /// unloaded.
        /// </summary>
        private static readonly XmlSerializer SerialiseurPlanifications = new XmlSerializer(typeof(List<PlanificationSms>), new XmlRootAttribute("Planifications"));

        public event EventHandler PlanificationsModifiees;

        public PlanificationSmsService(SettingsService settingsService, HistoriqueService historiqueService)
        {
            _settingsService = settingsService;
            _historiqueService = historiqueService;
            _zenbetoSmsService = new ZenbetoSmsService();
            _dossierApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControleTechniqueSMS");
            _cheminFichier = Path.Combine(_dossierApp, "planifications.xml");
        }

        /// <summary>
        /// Returns a fresh copy read from disk on each call; changes to the returned list are not
        /// saved.
        /// </summary>
        public List<PlanificationSms> Charger()
        {
            lock (_verrou)
            {
                return ChargerInterne();
            }
        }

        /// <summary>
        /// Vrai si une planification identique (même numéro, même immatriculation et
        /// même date d'échéance) existe déjà dans la file.
        /// </summary>
        public bool ExisteDeja(PlanificationSms planification)
        {
            lock (_verrou)
            {
                List<PlanificationSms> planifications = ChargerInterne();
                return planifications.Any(p =>
                    p.NumeroInternational == planification.NumeroInternational &&
                    p.Immatriculation == planification.Immatriculation &&
                    p.DateEcheance.Date == planification.DateEcheance.Date);
            }
        }

        /// <summary>
        /// Returns the number actually queued; duplicates (same number, plate and due day) are
        /// skipped silently, including duplicates within the same batch, since each accepted item
        /// joins the list before the next check.
        /// </summary>
        public int Ajouter(IEnumerable<PlanificationSms> nouvellesPlanifications)
        {
            lock (_verrou)
            {
                List<PlanificationSms> planifications = ChargerInterne(true);
                int ajoutes = 0;

                foreach (PlanificationSms nouvelle in nouvellesPlanifications)
                {
                    // An Id is needed before the history entry is written, because the history
                    // links back to the queue through PlanificationId and Supprimer matches on it.
                    if (string.IsNullOrEmpty(nouvelle.Id))
                    {
                        nouvelle.Id = Guid.NewGuid().ToString("N");
                    }

                    bool dejaPresent = planifications.Any(p =>
                        p.NumeroInternational == nouvelle.NumeroInternational &&
                        p.Immatriculation == nouvelle.Immatriculation &&
                        p.DateEcheance.Date == nouvelle.DateEcheance.Date);

                    if (dejaPresent)
                    {
                        continue;
                    }

                    planifications.Add(nouvelle);

                    var entree = new HistoriqueEntry
                    {
                        DateEnvoi = nouvelle.DatePlanifiee,
                        Numero = nouvelle.NumeroInternational,
                        Immatriculation = nouvelle.Immatriculation,
                        NomProprietaire = nouvelle.NomProprietaire,
                        Message = nouvelle.Message,
                        Statut = nouvelle.Statut == StatutEnvoi.Echec ? "Échec" : nouvelle.Statut == StatutEnvoi.Annule ? "Annulé" : "Planifié",
                        MessageErreur = nouvelle.MessageErreur,
                        ZenbetoMessageId = nouvelle.ZenbetoMessageId,
                        Source = "Automatique",
                        PlanificationId = nouvelle.Id
                    };
                    // History is written one entry per accepted item, before the queue file is
                    // saved; if saving throws, these history entries remain without a queued item.
                    _historiqueService.AjouterEntrees(new List<HistoriqueEntry> { entree });
                    ajoutes++;
                }

                // Saved even when nothing was added.
                EnregistrerInterne(planifications);

                if (ajoutes > 0)
                {
                    LeverPlanificationsModifiees();
                }

                return ajoutes;
            }
        }

        /// <summary>
        /// Items without an Id cannot be matched and are ignored; if none has one, neither the file
        /// nor the event is touched.
        /// </summary>
        public void Supprimer(IEnumerable<PlanificationSms> aSupprimer)
        {
            HashSet<string> ids = new HashSet<string>(aSupprimer.Where(p => !string.IsNullOrEmpty(p.Id)).Select(p => p.Id));
            if (ids.Count == 0)
            {
                return;
            }

            lock (_verrou)
            {
                List<PlanificationSms> planifications = ChargerInterne(true);
                planifications.RemoveAll(p => ids.Contains(p.Id));
                EnregistrerInterne(planifications);
                // Their "Planifié" history entries go too, so the status check stops polling them.
                _historiqueService.SupprimerPlanifications(ids);
            }

            // Raised outside the lock so handlers that call back into this service do not run
            // while holding it.
            LeverPlanificationsModifiees();
        }

        /// <summary>
        /// Supprime toutes les planifications de la file.
        /// </summary>
        public void ViderTout()
        {
            lock (_verrou)
            {
                // The loaded list is discarded; the file is replaced by an empty one.
                ChargerInterne();
                EnregistrerInterne(new List<PlanificationSms>());
            }

            LeverPlanificationsModifiees();
        }

        /// <summary>
        /// Démarre la vérification périodique du statut des SMS planifiés auprès d'Zenbeto.
        /// </summary>
        public void Demarrer()
        {
            // Calling Demarrer twice keeps the first timer.
            if (_minuteur != null)
            {
                return;
            }

            // First check after 5 s, then every 300 000 ms = 5 minutes. Ticks run on thread-pool
            // threads and can overlap if a pass takes longer than five minutes.
            _minuteur = new Timer(_ => { RafraichirStatutsZenbeto(); }, null, dueTime: 5000, period: 300000);
        }

        /// <summary>
        /// Interroge Zenbeto pour connaître le vrai statut d'envoi des SMS planifiés.
        /// </summary>
        private void RafraichirStatutsZenbeto()
        {
            try
            {
                AppSettings parametres = _settingsService.Charger();
                if (string.IsNullOrEmpty(parametres.ZenbetoApiKey))
                {
                    return;
                }

                // Only "Planifié" entries that Zenbeto already gave a message id are polled;
                // entries without an id stay "Planifié" indefinitely.
                List<HistoriqueEntry> envoyes = _historiqueService.Charger()
                    .Where(e => e.Statut == "Planifié" && !string.IsNullOrEmpty(e.ZenbetoMessageId))
                    .ToList();

                bool modifie = false;

                foreach (HistoriqueEntry entree in envoyes)
                {
                    ResultatStatutSms resultat = _zenbetoSmsService.VerifierStatut(parametres.ZenbetoApiKey, entree.ZenbetoMessageId);

                    if (!resultat.Succes)
                    {
                        string message = string.IsNullOrEmpty(resultat.MessageErreur) ? "Impossible de vérifier le statut auprès d'Zenbeto." : resultat.MessageErreur;
                        // Rewrites only when the error text changes, so repeated identical
                        // failures do not raise the event on every tick.
                        if (entree.MessageErreur != message)
                        {
                            _historiqueService.MettreAJourPlanification(entree.PlanificationId, "Planifié", message, entree.ZenbetoMessageId);
                            modifie = true;
                        }
                        continue;
                    }

                    // Compared case-insensitively; a null status is treated like an unknown one.
                    string statut = (resultat.Statut ?? string.Empty).ToLowerInvariant();

                    if (statut == "delivered" || statut == "sent")
                    {
                        _historiqueService.MettreAJourPlanification(entree.PlanificationId, "Envoyé", string.Empty, entree.ZenbetoMessageId);
                        modifie = true;
                    }
                    else if (statut == "fail" || statut == "failed")
                    {
                        _historiqueService.MettreAJourPlanification(entree.PlanificationId, "Échec", "Échec signalé par Zenbeto.", entree.ZenbetoMessageId);
                        modifie = true;
                    }
                    else if (!string.IsNullOrEmpty(entree.MessageErreur))
                    {
                        _historiqueService.MettreAJourPlanification(entree.PlanificationId, "Planifié", string.Empty, entree.ZenbetoMessageId);
                        modifie = true;
                    }
                }

                if (modifie)
                {
                    // Raised from the timer thread; UI subscribers must marshal to the dispatcher
                    // themselves.
                    LeverPlanificationsModifiees();
                }
            }
            catch
            {
                // La vérification automatique ne doit jamais faire tomber l'application.
            }
        }

        private List<PlanificationSms> ChargerInterne(bool pourModification = false)
        {
            // A missing file is an empty queue, not an error.
            if (!File.Exists(_cheminFichier))
            {
                return new List<PlanificationSms>();
            }

            try
            {
                using (FileStream flux = new FileStream(_cheminFichier, FileMode.Open, FileAccess.Read))
                {
                    return (List<PlanificationSms>)SerialiseurPlanifications.Deserialize(flux) ?? new List<PlanificationSms>();
                }
            }
            catch
            {
                // A file that exists but can't be read is not an empty queue: saving a change
                // would overwrite it, so the change fails instead.
                if (pourModification)
                {
                    throw;
                }

                return new List<PlanificationSms>();
            }
        }

        private void EnregistrerInterne(List<PlanificationSms> planifications)
        {
            if (!Directory.Exists(_dossierApp))
            {
                Directory.CreateDirectory(_dossierApp);
            }

            // FileMode.Create truncates first; a failure while serializing can leave a partial
            // file, which the next load reads as empty and the next change refuses.
            using (FileStream flux = new FileStream(_cheminFichier, FileMode.Create, FileAccess.Write))
            {
                SerialiseurPlanifications.Serialize(flux, planifications);
            }
        }

        private void LeverPlanificationsModifiees()
        {
            // Copied to a local so an unsubscribe on another thread between the null check and the
            // call cannot cause a NullReferenceException.
            EventHandler gestionnaire = PlanificationsModifiees;
            if (gestionnaire != null)
            {
                gestionnaire(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stops future ticks only; a pass already running is not waited for.
        /// </summary>
        public void Dispose()
        {
            if (_minuteur != null)
            {
                _minuteur.Dispose();
            }
        }
    }
}
