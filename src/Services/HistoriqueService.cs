/*
 * Keeps a history of sent messages as one XML file in the user's application data folder, and
 * filters such a list for display. Each change reloads the whole file with Charger(true), edits
 * the list in memory and rewrites it all with Enregistrer. Nothing is cached between calls, so
 * each change starts from the file as last written. Filtrer only works on a list the caller passes
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    public class HistoriqueService
    {
        private readonly string _dossierApp;
        private readonly string _cheminFichier;
        // Built once: each serializer made with a custom root generates an assembly that is never
        // unloaded.
        private static readonly XmlSerializer SerialiseurHistorique = new XmlSerializer(typeof(List<HistoriqueEntry>), new XmlRootAttribute("Historique"));
        
        public HistoriqueService()
        {
            _dossierApp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ControleTechniqueSMS");
            
            _cheminFichier = Path.Combine(_dossierApp, "historique.xml");
        }
        
        /// <summary>
        /// A missing file is an empty history in both modes. Only a read or deserialization failure
        /// behaves differently, depending on pourModification.
        /// </summary>
        public List<HistoriqueEntry> Charger(bool pourModification = false)
        {
            if (!File.Exists(_cheminFichier))
                return new List<HistoriqueEntry>();
            
            try
            {
                using (var fs = new FileStream(_cheminFichier, FileMode.Open, FileAccess.Read))
                {
                    var resultat = (List<HistoriqueEntry>)SerialiseurHistorique.Deserialize(fs);
                    return resultat ?? new List<HistoriqueEntry>();
                }
            }
            catch
            {
                // A file that exists but can't be read is not an empty history: saving a change
                // would overwrite it, so the change fails instead.
                if (pourModification)
                    throw;
                // This is the display path: here an unreadable file is simply shown as an empty
                // history.
                return new List<HistoriqueEntry>();
            }
        }
        
        public void AjouterEntrees(IEnumerable<HistoriqueEntry> nouvellesEntrees)
        {
            // If the file is unreadable, Charger(true) throws here, so neither AddRange nor
            // Enregistrer runs and the existing file is left untouched.
            var toutes = Charger(true);
            toutes.AddRange(nouvellesEntrees);
            Enregistrer(toutes);
        }
        
        public void MettreAJourPlanification(string planificationId, string statut, string erreur, string messageId)
        {
            if (string.IsNullOrEmpty(planificationId))
                return;
            
            var toutes = Charger(true);
            // When several entries share the id, the one appended last is updated. With no match,
            // the method returns without rewriting the file.
            var entree = toutes.LastOrDefault(e => e.PlanificationId == planificationId);
            if (entree == null)
                return;
            
            // All three fields are overwritten as given, so a null erreur clears an earlier error
            // message.
            entree.Statut = statut;
            entree.MessageErreur = erreur;
            entree.ZenbetoMessageId = messageId;
            Enregistrer(toutes);
        }
        
        public void SupprimerPlanifications(IEnumerable<string> planificationIds)
        {
            // Blank ids are dropped so they can never match entries whose PlanificationId is null
            // or empty.
            var ids = planificationIds.Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (ids.Count == 0)
                return;
            
            var toutes = Charger(true);
            // Only entries still marked "Planifié" are removed. For example, with ids {"A"} and
            // entries A/Planifié and A/Envoyé, only the first goes and the sent one stays in the
            // history.
            toutes.RemoveAll(e => ids.Contains(e.PlanificationId) && e.Statut == "Planifié");
            Enregistrer(toutes);
        }
        
        /// <summary>
        /// Writes the full list given, replacing the file's previous contents.
        /// </summary>
        public void Enregistrer(List<HistoriqueEntry> toutesLesEntrees)
        {
            // The constructor only builds paths, so the folder is created here on the first save.
            if (!Directory.Exists(_dossierApp))
                Directory.CreateDirectory(_dossierApp);
            
            // FileMode.Create truncates the existing file, so a failure during serialization can
            // leave a partial file that Charger then reads as empty and a change refuses.
            using (var fs = new FileStream(_cheminFichier, FileMode.Create, FileAccess.Write))
            {
                SerialiseurHistorique.Serialize(fs, toutesLesEntrees);
            }
        }
        
        /// <summary>
        /// Date bounds are compared by calendar day and both are inclusive: dateFin on 10 March
        /// keeps an entry sent on 10 March at 23:59. The source list is never modified, and the
        /// result is ordered newest first.
        /// </summary>
        public List<HistoriqueEntry> Filtrer(
            List<HistoriqueEntry> source,
            DateTime? dateDebut,
            DateTime? dateFin,
            string recherche)
        {
            IEnumerable<HistoriqueEntry> filtre = source;
            
            if (dateDebut.HasValue)
            {
                var debut = dateDebut.Value.Date;
                filtre = filtre.Where(e => e.DateEnvoi.Date >= debut);
            }
            
            if (dateFin.HasValue)
            {
                var fin = dateFin.Value.Date;
                filtre = filtre.Where(e => e.DateEnvoi.Date <= fin);
            }
            
            if (!string.IsNullOrEmpty(recherche))
            {
                // Registration and owner name are lowered before comparing, but Numero is compared
                // as stored, which only matters for letters since digits have no case.
                var r = recherche.Trim().ToLowerInvariant();
                filtre = filtre.Where(e =>
                    (e.Immatriculation != null && e.Immatriculation.ToLowerInvariant().Contains(r))
                    || (e.NomProprietaire != null && e.NomProprietaire.ToLowerInvariant().Contains(r))
                    || (e.Numero != null && e.Numero.Contains(r)));
            }
            
            // The chained Where clauses are deferred and only run here, when the list is built.
            return filtre.OrderByDescending(e => e.DateEnvoi).ToList();
        }
    }
}
