/*
 * Tests HistoriqueService against its history file under ApplicationData. Environnement.Preparer
 * deletes the program's folder before each test, so every test starts with no history. Entree
 * fills the date, number, plate and owner of an entry. The cases cover filtering by day range and
 * by text, updating the entry of one planification, and refusing to write over a file that cannot
 * be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class HistoriqueServiceTests
    {
        private readonly HistoriqueService _service;

        public HistoriqueServiceTests()
        {
            Environnement.Preparer();
            _service = new HistoriqueService();
        }

        private static HistoriqueEntry Entree(DateTime date, string numero, string immatriculation, string nom)
        {
            HistoriqueEntry entree = new HistoriqueEntry();
            entree.DateEnvoi = date;
            entree.Numero = numero;
            entree.Immatriculation = immatriculation;
            entree.NomProprietaire = nom;
            return entree;
        }

        [Fact]
        public void Filtrer_ParJoursEtParTexte_LePlusRecentDabord()
        {
            _service.AjouterEntrees(new List<HistoriqueEntry>
            {
                Entree(new DateTime(2026, 3, 4, 23, 59, 0), "213550123456", "12345-116-16", "BENALI Karim"),
                Entree(new DateTime(2026, 3, 6, 8, 0, 0), "213661223344", "998-117-31", "Sarl Atlas"),
                Entree(new DateTime(2026, 3, 5, 0, 0, 0), "213770000111", "555-120-09", "Haddad Nadia"),
                Entree(new DateTime(2026, 3, 7, 0, 0, 0), "213550999888", "777-121-16", "Ziani Omar")
            });
            List<HistoriqueEntry> toutes = _service.Charger();

            // The range runs from 4 March 12:00 to 6 March 00:00. The entry at 08:00 on 6 March is
            // still expected, so the end day counts whole, while the entry on 7 March is left out.
            // The result comes newest first: 6, 5, then 4 March.
            List<HistoriqueEntry> parJours = _service.Filtrer(toutes, new DateTime(2026, 3, 4, 12, 0, 0), new DateTime(2026, 3, 6), null);
            Assert.Equal(new[] { "998-117-31", "555-120-09", "12345-116-16" }, parJours.Select(e => e.Immatriculation));

            // The spaces around the text are expected to be trimmed, and a part of the plate is
            // enough to match.
            Assert.Equal("998-117-31", Assert.Single(_service.Filtrer(toutes, null, null, " 117-3 ")).Immatriculation);
            // Matches "Haddad Nadia", so text matching ignores case.
            Assert.Equal("555-120-09", Assert.Single(_service.Filtrer(toutes, null, null, "NADIA")).Immatriculation);
            // A run of digits inside the number 213550123456 also matches.
            Assert.Equal("12345-116-16", Assert.Single(_service.Filtrer(toutes, null, null, "0123456")).Immatriculation);
            // An empty text filters nothing out, leaving all four entries.
            Assert.Equal(4, _service.Filtrer(toutes, null, null, string.Empty).Count);
        }

        [Fact]
        public void MettreAJourPlanification_ModifieLEntreeDeCettePlanification()
        {
            HistoriqueEntry autre = Entree(new DateTime(2026, 3, 4), "213550123456", "12345-116-16", "BENALI Karim");
            autre.PlanificationId = "a";
            autre.Statut = "Planifié";
            HistoriqueEntry cible = Entree(new DateTime(2026, 3, 5), "213661223344", "998-117-31", "Sarl Atlas");
            cible.PlanificationId = "b";
            cible.Statut = "Planifié";
            _service.AjouterEntrees(new List<HistoriqueEntry> { autre, cible });

            // The arguments are the planification id, the new status, the error message and the
            // gateway's message id.
            _service.MettreAJourPlanification("b", "Échec", "Échec signalé par Zenbeto.", "42");

            List<HistoriqueEntry> toutes = _service.Charger();
            // Entries are expected back in the order added, and only the one with id "b" changes.
            Assert.Equal("Planifié", toutes[0].Statut);
            Assert.Equal("Échec", toutes[1].Statut);
            Assert.Equal("Échec signalé par Zenbeto.", toutes[1].MessageErreur);
            Assert.Equal("42", toutes[1].ZenbetoMessageId);
        }

        [Fact]
        public void AjouterEntrees_NEcrasePasUnFichierIllisible()
        {
            string fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControleTechniqueSMS", "historique.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(fichier));
            // A truncated XML document that cannot be parsed.
            File.WriteAllText(fichier, "<Historique><HistoriqueEntry><Numero>2135501");

            // Both writing methods are expected to throw rather than replace the file.
            Assert.Throws<InvalidOperationException>(() => _service.AjouterEntrees(new List<HistoriqueEntry> { Entree(new DateTime(2026, 3, 4), "213550123456", "12345-116-16", "BENALI Karim") }));
            Assert.Throws<InvalidOperationException>(() => _service.MettreAJourPlanification("a", "Envoyé", string.Empty, "42"));
            // The unreadable content is left exactly as it was.
            Assert.Equal("<Historique><HistoriqueEntry><Numero>2135501", File.ReadAllText(fichier));
            // The history page still opens, empty.
            Assert.Empty(_service.Charger());
        }
    }
}
