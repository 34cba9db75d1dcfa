using System;
using System.Security.Cryptography;
using System.Text;
using ControleTechniqueSMS.Models;

namespace ControleTechniqueSMS.Services
{
    /// <summary>
    /// Service d'authentification locale base sur les parametres de l'application
    /// (NomUtilisateur + MotDePasseHash PBKDF2 sale, ou SHA256 ancien). Utilise exclusivement
    /// <see cref="SettingsService"/> pour la lecture/ecriture.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// Stored values starting with this prefix are checked with PBKDF2. Any other value,
        /// including null, is compared as an unsalted SHA256 hex string.
        /// </summary>
        private const string PrefixePbkdf2 = "pbkdf2$";
        private const int IterationsPbkdf2 = 100000;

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

            // An empty or null user name, or a null password, is rejected before any hashing. An
            // empty password is still hashed and compared.
            if (string.IsNullOrEmpty(nomUtilisateur) || motDePasse == null)
            {
                return false;
            }

            // The name is trimmed and compared case-insensitively, so " Admin " matches "admin".
            // The password is never trimmed.
            bool nomValide = string.Equals(
                settings.NomUtilisateur,
                nomUtilisateur.Trim(),
                StringComparison.OrdinalIgnoreCase);

            // The password check runs even when the name is wrong. Both results are computed
            // before being combined.
            bool mdpValide = VerifierEmpreinte(settings.MotDePasseHash, motDePasse);

            return nomValide && mdpValide;
        }

        /// <summary>
        /// Met a jour les identifiants dans les parametres. Le nom
        /// d'utilisateur est memorise tel quel (trim), mais le mot de passe en clair
        /// n'est jamais stocke : seule son empreinte PBKDF2 salee l'est.
        /// </summary>
        public void ChangerIdentifiants(string nouveauNomUtilisateur, string nouveauMotDePasse)
        {
            AppSettings settings = _settingsService.Charger();

            // A null name throws here, before anything is saved.
            settings.NomUtilisateur = nouveauNomUtilisateur.Trim();
            settings.MotDePasseHash = HacherAvecSel(nouveauMotDePasse);

            _settingsService.Enregistrer(settings);
        }

        /// <summary>
        /// Retourne l'empreinte SHA256 de <paramref name="valeur"/> en hexadecimal
        /// minuscule. Aucun sel n'est utilise : seules les empreintes deja enregistrees
        /// (dont celle du compte par defaut) sont encore verifiees ainsi.
        /// </summary>
        public static string Hacher(string valeur)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null is hashed as the empty string, the same as in Deriver.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(valeur ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);

                for (int i = 0; i < hash.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, 64 characters in all.
                    // VerifierEmpreinte ignores case when comparing.
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Retourne "pbkdf2$iterations$sel$empreinte" (sel et empreinte en Base64) :
        /// PBKDF2 HMAC-SHA256 avec un sel aleatoire de 16 octets.
        /// </summary>
        private static string HacherAvecSel(string valeur)
        {
            byte[] sel = new byte[16];
            using (RandomNumberGenerator aleatoire = RandomNumberGenerator.Create())
            {
                aleatoire.GetBytes(sel);
            }

            // Example layout: "pbkdf2$100000$" then the 16-byte salt as 24 Base64 characters, "$",
            // and the 32-byte hash as 44 Base64 characters.
            return PrefixePbkdf2 + IterationsPbkdf2 + "$" + Convert.ToBase64String(sel) + "$"
                + Convert.ToBase64String(Deriver(valeur, sel, IterationsPbkdf2));
        }

        private static byte[] Deriver(string valeur, byte[] sel, int iterations)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(valeur ?? string.Empty), sel, iterations, HashAlgorithmName.SHA256))
            {
                // 32 bytes is the SHA256 output size.
                return pbkdf2.GetBytes(32);
            }
        }

        private static bool VerifierEmpreinte(string empreinte, string motDePasse)
        {
            if (empreinte == null || !empreinte.StartsWith(PrefixePbkdf2, StringComparison.Ordinal))
            {
                // Settings saved before salting, and the default account, hold a SHA256 hash.
                return string.Equals(empreinte, Hacher(motDePasse), StringComparison.OrdinalIgnoreCase);
            }

            // Base64 never contains '$', so a well-formed value splits into exactly four parts:
            // prefix, iterations, salt and hash.
            string[] parties = empreinte.Split('$');
            int iterations;
            // The iteration count comes from the stored value, not from IterationsPbkdf2. Existing
            // hashes keep verifying if the constant changes.
            if (parties.Length != 4 || !int.TryParse(parties[1], out iterations))
            {
                return false;
            }

            // Malformed Base64 throws FormatException, which is not caught in this method.
            byte[] attendu = Convert.FromBase64String(parties[3]);
            byte[] calcule = Deriver(motDePasse, Convert.FromBase64String(parties[2]), iterations);
            // Every byte is compared, so the time taken does not tell how much matched.
            int difference = attendu.Length ^ calcule.Length;
            for (int i = 0; i < attendu.Length && i < calcule.Length; i++)
            {
                difference |= attendu[i] ^ calcule[i];
            }

            return difference == 0;
        }
    }
}
