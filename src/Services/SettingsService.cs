/*
 * Stores AppSettings as XML in a settings.xml file under a ControleTechniqueSMS folder in the
 * user's application-data directory. Charger returns default settings when the file is missing,
 * unreadable or empty. Enregistrer creates the folder if needed and overwrites the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    public class SettingsService
    {
        private readonly string _dossierApp;
        private readonly string _cheminFichier;

        public SettingsService()
        {
            _dossierApp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ControleTechniqueSMS");
            _cheminFichier = Path.Combine(_dossierApp, "settings.xml");
        }

        public AppSettings Charger()
        {
            // On first run there is no file yet, so defaults are returned without touching the
            // disk.
            if (!File.Exists(_cheminFichier))
            {
                return new AppSettings();
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                using (FileStream flux = new FileStream(_cheminFichier, FileMode.Open, FileAccess.Read))
                {
                    AppSettings charge = (AppSettings)serializer.Deserialize(flux);
                    // A null result from deserialization also falls back to defaults, so Charger
                    // never returns null.
                    return charge ?? new AppSettings();
                }
            }
            catch (Exception)
            {
                // Fichier corrompu ou ancien format : on repart avec des valeurs par défaut.
                return new AppSettings();
            }
        }

        /// <summary>
        /// No exception is caught here: I/O or serialization errors reach the caller.
        /// </summary>
        public void Enregistrer(AppSettings settings)
        {
            if (!Directory.Exists(_dossierApp))
            {
                Directory.CreateDirectory(_dossierApp);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
            // FileMode.Create truncates an existing file, so each save replaces the whole previous
            // content.
            using (FileStream flux = new FileStream(_cheminFichier, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(flux, settings);
            }
        }
    }
}
