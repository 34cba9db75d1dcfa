/*
 * Exercises the scheduled-SMS queue against a local stub gateway that is started for each test and
 * torn down in Dispose. A helper first schedules a message on the gateway and only then adds it to
 * the queue, which also writes a history entry. The tests can then check the queue, the history
 * and what the gateway received side by side. They cover duplicate detection, refusal to overwrite
 * an unreadable queue file, removal of rows with their pending history entries, and the background
 * check that marks due messages as sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.Stubs;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class PlanificationSmsServiceTests : IDisposable
    {
        private const string Cle = "cle-test";
        private readonly SettingsService _settingsService;
        private readonly HistoriqueService _historiqueService;
        private readonly PlanificationSmsService _service;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own stub with ten
        /// credits, which covers the helper's calls in any test here.
        /// </summary>
        private readonly PasserelleZenbeto _passerelle = new PasserelleZenbeto(Cle, 10, "2.5.1");

        public PlanificationSmsServiceTests()
        {
            Environnement.Preparer();
            _settingsService = new SettingsService();
            _historiqueService = new HistoriqueService();
            _service = new PlanificationSmsService(_settingsService, _historiqueService);
            // The gateway starts after the services are built, and before any test body runs its
            // scheduling calls against it.
            _passerelle.Demarrer();
        }

        public void Dispose()
        {
            // Disposed in reverse of their dependency: the queue service, which talks to the
            // gateway, goes before the gateway itself.
            _service.Dispose();
            _passerelle.Dispose();
        }

        /// <summary>
        /// One row as EnvoiAutomatiqueViewModel.Programmer handles it: scheduled on the gateway,
        /// then queued with its history entry.
        /// </summary>
        private PlanificationSms Programmer(string numero, string immatriculation, DateTime echeance, DateTime datePlanifiee)
        {
            PlanificationSms sms = new PlanificationSms();
            sms.NumeroInternational = numero;
            sms.Immatriculation = immatriculation;
            sms.NomProprietaire = "BENALI Karim";
            sms.Message = "Votre controle technique expire le " + echeance.ToString("dd/MM/yyyy");
            sms.DateEcheance = echeance;
            sms.DatePlanifiee = datePlanifiee;
            // Scheduling goes to the gateway first, with the plain type and the planned date. If
            // it fails, the assert stops the test with the gateway's error text and nothing is
            // queued.
            ResultatEnvoiSms resultat = new ZenbetoSmsService().Programmer(Cle, numero, sms.Message, "plain", datePlanifiee);
            Assert.True(resultat.Succes, resultat.MessageErreur);
            // Status and gateway message id are set before Ajouter, so the queued row and its
            // history entry both carry them.
            sms.Statut = StatutEnvoi.Programme;
            sms.ZenbetoMessageId = resultat.MessageId;
            _service.Ajouter(new List<PlanificationSms> { sms });
            return sms;
        }

        [Fact]
        public void Programmer_EnvoieLaDateEtMetEnFile()
        {
            DateTime echeance = new DateTime(2027, 6, 20);
            PlanificationSms sms = Programmer("213550123456", "12345-116-16", echeance, new DateTime(2027, 6, 17, 10, 0, 0));

            SmsRecu recu = Assert.Single(_passerelle.Recus);
            Assert.Equal(new DateTime(2027, 6, 17, 10, 0, 0), recu.ProgrammeA);
            // A Programme status is shown as "Programmé", while the history entry written by
            // Ajouter uses "Planifié".
            Assert.Equal("Programmé", sms.TexteStatut);
            PlanificationSms enFile = Assert.Single(_service.Charger());
            Assert.Equal(sms.Id, enFile.Id);
            Assert.Equal(StatutEnvoi.Programme, enFile.Statut);
            HistoriqueEntry entree = Assert.Single(_historiqueService.Charger());
            Assert.Equal("Planifié", entree.Statut);
            Assert.Equal(sms.Id, entree.PlanificationId);
            Assert.Equal(recu.Id, entree.ZenbetoMessageId);
            // The history records the planned date, 17 June at 10:00, not the moment the row was
            // queued.
            Assert.Equal(new DateTime(2027, 6, 17, 10, 0, 0), entree.DateEnvoi);

            // The same number, plate and due day is queued once.
            PlanificationSms doublon = new PlanificationSms();
            doublon.NumeroInternational = "213550123456";
            doublon.Immatriculation = "12345-116-16";
            // The due day is compared by date only: 20 June plus 15 hours is 20 June at 15:00,
            // still a match. ExisteDeja is therefore true, Ajouter returns 0 added rows, and no
            // history entry is written.
            doublon.DateEcheance = echeance.AddHours(15);
            Assert.True(_service.ExisteDeja(doublon));
            Assert.Equal(0, _service.Ajouter(new List<PlanificationSms> { doublon }));
            Assert.Single(_service.Charger());
            Assert.Single(_historiqueService.Charger());

            // ViderTout leaves the next Charger with nothing in the queue.
            _service.ViderTout();
            Assert.Empty(_service.Charger());
        }

        [Fact]
        public void Ajouter_NEcrasePasUneFileIllisible()
        {
            // The queue file sits under the user's application data folder, and the test writes
            // XML to it that is cut off mid-element.
            string fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControleTechniqueSMS", "planifications.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(fichier));
            File.WriteAllText(fichier, "<Planifications><PlanificationSms><Id>a1");
            PlanificationSms sms = new PlanificationSms();
            sms.NumeroInternational = "213550123456";
            sms.Id = "a1";

            // Adding and removing both throw InvalidOperationException on an unreadable file
            // rather than replacing it. The file keeps its exact contents, while Charger reports
            // an empty queue instead of throwing.
            Assert.Throws<InvalidOperationException>(() => _service.Ajouter(new List<PlanificationSms> { sms }));
            Assert.Throws<InvalidOperationException>(() => _service.Supprimer(new List<PlanificationSms> { sms }));
            Assert.Equal("<Planifications><PlanificationSms><Id>a1", File.ReadAllText(fichier));
            Assert.Empty(_service.Charger());
        }

        [Fact]
        public void Supprimer_RetireLaFileEtLesEntreesPlanifiees()
        {
            PlanificationSms premier = Programmer("213550123456", "12345-116-16", new DateTime(2027, 6, 20), new DateTime(2027, 6, 17, 10, 0, 0));
            PlanificationSms envoye = Programmer("213661223344", "998-117-31", new DateTime(2027, 6, 21), new DateTime(2027, 6, 18, 10, 0, 0));
            // Only this entry moves from "Planifié" to "Envoyé"; the first one keeps its planned
            // status.
            _historiqueService.MettreAJourPlanification(envoye.Id, "Envoyé", string.Empty, envoye.ZenbetoMessageId);

            // Removing both rows drops the history entry still marked "Planifié" and keeps the one
            // already marked "Envoyé".
            _service.Supprimer(new List<PlanificationSms> { premier, envoye });

            Assert.Empty(_service.Charger());
            HistoriqueEntry reste = Assert.Single(_historiqueService.Charger());
            Assert.Equal(envoye.Id, reste.PlanificationId);
            Assert.Equal("Envoyé", reste.Statut);
        }

        [Fact]
        public void Demarrer_PasseEnEnvoyeCeQueLaPasserelleAEnvoye()
        {
            AppSettings settings = _settingsService.Charger();
            // Demarrer takes no key, so the key is saved through the settings service that the
            // queue service was built with.
            settings.ZenbetoApiKey = Cle;
            _settingsService.Enregistrer(settings);
            // Now is taken as UTC plus one hour, the same offset the server clock test expects.
            // "passe" is planned one minute before that moment and "avenir" 27 days after it.
            DateTime maintenant = DateTime.UtcNow.AddHours(1);
            PlanificationSms passe = Programmer("213550123456", "12345-116-16", maintenant.Date, maintenant.AddMinutes(-1));
            PlanificationSms avenir = Programmer("213661223344", "998-117-31", maintenant.Date.AddDays(30), maintenant.AddDays(27));
            int modifications = 0;
            // The event can be raised from the service's background work, so the counter is
            // incremented atomically.
            _service.PlanificationsModifiees += delegate { Interlocked.Increment(ref modifications); };

            _service.Demarrer();

            // The first check runs five seconds after the start.
            DateTime limite = DateTime.UtcNow.AddSeconds(20);
            while (modifications == 0 && DateTime.UtcNow < limite)
            {
                Thread.Sleep(200);
            }
            List<HistoriqueEntry> historique = _historiqueService.Charger();
            // The row whose planned time has passed becomes "Envoyé", while the one 27 days ahead
            // stays "Planifié".
            Assert.Equal("Envoyé", historique.Single(e => e.PlanificationId == passe.Id).Statut);
            Assert.Equal("Planifié", historique.Single(e => e.PlanificationId == avenir.Id).Statut);
        }
    }
}
