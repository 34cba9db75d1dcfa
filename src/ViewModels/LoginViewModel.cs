/*
 * Drives sign-in and password recovery. TenterConnexion checks the name and password through
 * AuthService. Recovery takes two calls on the same instance. EnvoyerCodeRecuperation draws a
 * random six-digit code, texts it to the stored recovery number and keeps it with a ten-minute
 * expiry in instance fields. ReinitialiserMotDePasse then accepts that code once to set a new
 * password for the current user name.
 */
using System;
using System.Security.Cryptography;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    /// <summary>ViewModel de la page de connexion.</summary>
    public class LoginViewModel : ViewModelBase
    {
        private readonly AuthService _authService;
        private readonly SettingsService _settingsService;
        private string _nomUtilisateur;
        private string _messageErreur;
        /// <summary>
        /// Pending recovery code. While null, every reset is refused. It is cleared after a failed
        /// send and after a successful reset.
        /// </summary>
        private string _codeOtp;
        /// <summary>
        /// Read only together with a non-null _codeOtp. It is set only after the SMS was accepted.
        /// </summary>
        private DateTime _expirationOtp;

        public string NomUtilisateur
        {
            get { return _nomUtilisateur; }
            set { DefinirPropriete(ref _nomUtilisateur, value); }
        }

        public string MessageErreur
        {
            get { return _messageErreur; }
            set { DefinirPropriete(ref _messageErreur, value); }
        }

        public bool ConnexionReussie { get; private set; }

        public LoginViewModel(AuthService authService, SettingsService settingsService)
        {
            _authService = authService;
            _settingsService = settingsService;
            // Prefills the user name from stored settings.
            AppSettings settings = _settingsService.Charger();
            NomUtilisateur = settings.NomUtilisateur;
            MessageErreur = string.Empty;
        }

        /// <summary>Retourne true si la connexion aboutit. Le mot de passe est passé en paramètre, jamais stocké en propriété de ViewModel.</summary>
        public bool TenterConnexion(string motDePasse)
        {
            if (_authService.Verifier(NomUtilisateur, motDePasse))
            {
                ConnexionReussie = true;
                MessageErreur = string.Empty;
                return true;
            }
            // A failed check shows the localized error and leaves ConnexionReussie unchanged.
            MessageErreur = LocalizationService.Instance["LoginErreurIdentifiants"];
            return false;
        }

        public bool EnvoyerCodeRecuperation()
        {
            // Settings are read again at send time, so a key or number saved just before is used.
            AppSettings settings = _settingsService.Charger();
            string destinataire = PhoneNumberHelper.Normaliser(settings.NumeroRecuperation, settings.IndicatifPays);
            // Stops before a code is generated when the API key or the normalized number is empty.
            if (string.IsNullOrEmpty(settings.ZenbetoApiKey) || string.IsNullOrEmpty(destinataire))
            {
                MessageErreur = "Configurez d'abord la clé API Zenbeto et le numéro de récupération dans Paramètres.";
                return false;
            }
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator crypto = RandomNumberGenerator.Create()) { crypto.GetBytes(buffer); }
            // The int.MaxValue mask clears the sign bit, so the value is non-negative. The %
            // 1000000 step keeps 0..999999. D6 then pads with zeros, so 4207 becomes "004207".
            int valeurSecrete = (BitConverter.ToInt32(buffer, 0) & int.MaxValue) % 1000000;
            _codeOtp = valeurSecrete.ToString("D6");
            ResultatEnvoiSms envoi = new ZenbetoSmsService().Envoyer(
                settings.ZenbetoApiKey,
                destinataire,
                "Code de récupération Zenbeto Contrôle : " + _codeOtp + ". Valable 10 minutes.",
                settings.SmsType);
            // On a failed send the code is dropped, so ReinitialiserMotDePasse refuses any code.
            if (!envoi.Succes)
            {
                _codeOtp = null;
                MessageErreur = "Impossible d'envoyer le code : " + envoi.MessageErreur;
                return false;
            }
            // The ten minutes start only once the send succeeded and use local clock time.
            _expirationOtp = DateTime.Now.AddMinutes(10);
            MessageErreur = string.Empty;
            return true;
        }

        public bool ReinitialiserMotDePasse(string code, string nouveauMotDePasse, string confirmation, out string erreur)
        {
            erreur = string.Empty;
            // Rejected when no code is pending, after expiry, or on a mismatch. A mismatch keeps
            // the code, so a corrected entry can still succeed before expiry.
            if (string.IsNullOrEmpty(_codeOtp) || DateTime.Now > _expirationOtp || code != _codeOtp)
            {
                erreur = "Code OTP invalide ou expiré.";
                return false;
            }
            if (string.IsNullOrEmpty(nouveauMotDePasse) || nouveauMotDePasse != confirmation)
            {
                erreur = "Les mots de passe sont vides ou différents.";
                return false;
            }
            // Keeps the current NomUtilisateur and replaces the password. The code is consumed
            // afterwards, so it works only once.
            _authService.ChangerIdentifiants(NomUtilisateur, nouveauMotDePasse);
            _codeOtp = null;
            return true;
        }
    }
}
