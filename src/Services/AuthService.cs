using System;
using System.Security.Cryptography;
using System.Text;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Service d'authentification locale base sur les parametres de l'application
    /// (NomUtilisateur + MotDePasseHash SHA256). Utilise exclusivement
    /// <see cref="SettingsService"/> pour la lecture/ecriture.
    /// </summary>
    public class AuthService
    {
        private readonly SettingsService _settingsService;

        public AuthService(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Verifie le nom d'utilisateur et le mot de passe fournis.
        /// Retourne true si l'utilisateur est autorise a acceder a l'application.
        /// </summary>
        public bool Verifier(string nomUtilisateur, string motDePasse)
        {
            AppSettings settings = _settingsService.Charger();

            if (string.IsNullOrEmpty(nomUtilisateur) || motDePasse == null)
            {
                return false;
            }

            bool nomValide = string.Equals(
                settings.NomUtilisateur,
                nomUtilisateur.Trim(),
                StringComparison.OrdinalIgnoreCase);

            bool mdpValide = string.Equals(
                settings.MotDePasseHash,
                Hacher(motDePasse),
                StringComparison.OrdinalIgnoreCase);

            return nomValide && mdpValide;
        }

        /// <summary>
        /// Met a jour les identifiants dans les parametres. Le nom
        /// d'utilisateur est memorise tel quel (trim), mais le mot de passe en clair
        /// n'est jamais stocke : seule son empreinte SHA256 l'est.
        /// </summary>
        public void ChangerIdentifiants(string nouveauNomUtilisateur, string nouveauMotDePasse)
        {
            AppSettings settings = _settingsService.Charger();

            settings.NomUtilisateur = nouveauNomUtilisateur.Trim();
            settings.MotDePasseHash = Hacher(nouveauMotDePasse);

            _settingsService.Enregistrer(settings);
        }

        /// <summary>
        /// Retourne l'empreinte SHA256 de <paramref name="valeur"/> en hexadecimal
        /// minuscule. Aucun sel n'est utilise.
        /// </summary>
        public static string Hacher(string valeur)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(valeur ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);

                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
