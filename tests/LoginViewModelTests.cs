/*
 * Tests sign-in and password recovery in LoginViewModel, using real SettingsService and
 * AuthService over emptied settings. A PasserelleZenbeto started on a local port receives the
 * recovery SMS. The constructor sets the credentials Gerant / Secret-1 and starts the gateway, and
 * Dispose stops it. ConfigurerRecuperation saves the API key and recovery number before a test
 * asks for a code. Connecter signs in through a fresh view model, so nothing carries over from an
 * earlier attempt.
 */
using System;
using System.Text.RegularExpressions;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.Stubs;
using ControleTechniqueSMS.ViewModels;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class LoginViewModelTests : IDisposable
    {
        private const string Cle = "cle-test";
        private readonly SettingsService _settingsService;
        private readonly AuthService _authService;
        /// <summary>
        /// The gateway accepts only the key Cle and starts with 10 credits.
        /// </summary>
        private readonly PasserelleZenbeto _passerelle = new PasserelleZenbeto(Cle, 10, "2.5.1");

        public LoginViewModelTests()
        {
            Environnement.Preparer();
            _settingsService = new SettingsService();
            _authService = new AuthService(_settingsService);
            _authService.ChangerIdentifiants("Gerant", "Secret-1");
            _passerelle.Demarrer();
        }

        public void Dispose()
        {
            _passerelle.Dispose();
        }

        private void ConfigurerRecuperation(string cleApi, string numero)
        {
            AppSettings settings = _settingsService.Charger();
            settings.ZenbetoApiKey = cleApi;
            settings.NumeroRecuperation = numero;
            _settingsService.Enregistrer(settings);
        }

        private bool Connecter(string nomUtilisateur, string motDePasse)
        {
            LoginViewModel vm = new LoginViewModel(_authService, _settingsService);
            vm.NomUtilisateur = nomUtilisateur;
            return vm.TenterConnexion(motDePasse);
        }

        [Fact]
        public void TenterConnexion_AccepteLeBonMotDePasseSeulement()
        {
            LoginViewModel vm = new LoginViewModel(_authService, _settingsService);
            // A new view model is expected to come pre-filled with the saved user name.
            Assert.Equal("Gerant", vm.NomUtilisateur);

            vm.NomUtilisateur = "  gERANT ";
            // The password differs only by case and is refused.
            Assert.False(vm.TenterConnexion("secret-1"));
            Assert.Equal(LocalizationService.Instance["LoginErreurIdentifiants"], vm.MessageErreur);

            // Signs in with "  gERANT ", so the user name is trimmed and compared without case.
            Assert.True(vm.TenterConnexion("Secret-1"));
            Assert.Equal(string.Empty, vm.MessageErreur);

            // The password is stored salted, not as its bare SHA256; a SHA256 saved before still
            // signs in.
            Assert.NotEqual(AuthService.Hacher("Secret-1"), _settingsService.Charger().MotDePasseHash);
            // Stores the bare SHA256 of another password. That one must now sign in, and the
            // current password must not.
            AppSettings settings = _settingsService.Charger();
            settings.MotDePasseHash = AuthService.Hacher("Ancien-1");
            _settingsService.Enregistrer(settings);
            Assert.True(Connecter("Gerant", "Ancien-1"));
            Assert.False(Connecter("Gerant", "Secret-1"));
        }

        [Fact]
        public void Recuperation_LeCodeRecuParSmsChangeLeMotDePasse()
        {
            // The number contains spaces. The gateway is expected to receive 213550123456: digits
            // only, with 213 in place of the leading 0.
            ConfigurerRecuperation(Cle, "0550 12 34 56");
            LoginViewModel vm = new LoginViewModel(_authService, _settingsService);

            Assert.True(vm.EnvoyerCodeRecuperation(), vm.MessageErreur);

            SmsRecu sms = Assert.Single(_passerelle.Recus);
            Assert.Equal("213550123456", sms.Numero);
            // The code is taken as the first run of six digits in the message.
            string code = Regex.Match(sms.Message, "[0-9]{6}").Value;
            string erreur;
            Assert.True(vm.ReinitialiserMotDePasse(code, "Nouveau-2", "Nouveau-2", out erreur), erreur);
            Assert.True(Connecter("Gerant", "Nouveau-2"));
            Assert.False(Connecter("Gerant", "Secret-1"));
            // The code is used once.
            Assert.False(vm.ReinitialiserMotDePasse(code, "Autre-3", "Autre-3", out erreur));
        }

        [Fact]
        public void Recuperation_Erreurs()
        {
            LoginViewModel vm = new LoginViewModel(_authService, _settingsService);
            string erreur;

            // An empty recovery number fails before any SMS is sent.
            ConfigurerRecuperation(Cle, string.Empty);
            Assert.False(vm.EnvoyerCodeRecuperation());
            Assert.Equal("Configurez d'abord la clé API Zenbeto et le numéro de récupération dans Paramètres.", vm.MessageErreur);
            Assert.Empty(_passerelle.Recus);

            // The gateway answers 401 for this key, and its message is embedded in the error.
            ConfigurerRecuperation("cle-refusee", "0550123456");
            Assert.False(vm.EnvoyerCodeRecuperation());
            Assert.Equal("Impossible d'envoyer le code : Unauthenticated: invalid API key.", vm.MessageErreur);
            // No code was sent, so none is accepted.
            Assert.False(vm.ReinitialiserMotDePasse("000000", "Nouveau-2", "Nouveau-2", out erreur));

            ConfigurerRecuperation(Cle, "0550123456");
            Assert.True(vm.EnvoyerCodeRecuperation());
            string code = Regex.Match(_passerelle.Recus[0].Message, "[0-9]{6}").Value;
            // Picks a six-digit code that is sure to differ from the one sent.
            string autreCode = code == "000000" ? "000001" : "000000";
            Assert.False(vm.ReinitialiserMotDePasse(autreCode, "Nouveau-2", "Nouveau-2", out erreur));
            Assert.Equal("Code OTP invalide ou expiré.", erreur);
            Assert.False(vm.ReinitialiserMotDePasse(code, "Nouveau-2", "Nouveau-3", out erreur));
            Assert.Equal("Les mots de passe sont vides ou différents.", erreur);
            // The failed attempts changed nothing, so the old password still works.
            Assert.True(Connecter("Gerant", "Secret-1"));
        }
    }
}
