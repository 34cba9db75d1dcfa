/*
 * Tests ParametresViewModel over settings emptied by Environnement.Preparer, with the credentials
 * Gerant / Secret-1 set in the constructor. The cases check what saving writes and what a new view
 * model reads back, the reminder block saved through its own command, and the swap between the
 * default French and Arabic templates. They also check the over-length count of a template, the
 * credential change and the language switch. The language test restores French in a finally block,
 * because LocalizationService.Instance is shared by every test.
 */
using System;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;
using ControleTechniqueSMS.ViewModels;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class ParametresViewModelTests
    {
        private readonly SettingsService _settingsService;

        public ParametresViewModelTests()
        {
            Environnement.Preparer();
            _settingsService = new SettingsService();
            new AuthService(_settingsService).ChangerIdentifiants("Gerant", "Secret-1");
        }

        [Fact]
        public void EnregistrerAvecCleApi_EnregistreCeQueRelitLaPage()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            // The padded values are expected back trimmed; "9:5" is expected as "09:05".
            vm.IndicatifPays = " 33 ";
            vm.TemplateMessage = "Rdv {imma} le {date}";
            vm.SmsTypeUnicode = true;
            vm.LimiterAUnSms = false;
            vm.JoursAvantEcheance = 5;
            vm.HeureEnvoiAutomatique = "9:5";
            vm.NumeroRecuperation = " 0550123456 ";

            // The key passed here is what gets saved, trimmed to "cle-api".
            vm.EnregistrerAvecCleApi("  cle-api  ");

            Assert.Equal("Parametres enregistres.", vm.MessageStatut);
            AppSettings settings = _settingsService.Charger();
            Assert.Equal("cle-api", settings.ZenbetoApiKey);
            Assert.Equal("unicode", settings.SmsType);
            Assert.Equal("09:05", settings.HeureEnvoiAutomatique);
            ParametresViewModel relu = new ParametresViewModel(_settingsService);
            Assert.Equal("cle-api", relu.ApiKey);
            Assert.Equal("33", relu.IndicatifPays);
            Assert.Equal("Rdv {imma} le {date}", relu.TemplateMessage);
            Assert.True(relu.SmsTypeUnicode);
            Assert.False(relu.LimiterAUnSms);
            Assert.Equal(5, relu.JoursAvantEcheance);
            Assert.Equal("09:05", relu.HeureEnvoiAutomatique);
            Assert.Equal("0550123456", relu.NumeroRecuperation);

            // An invalid hour saves nothing.
            relu.HeureEnvoiAutomatique = "25h";
            relu.IndicatifPays = "44";
            relu.EnregistrerAvecCleApi("autre-cle");
            Assert.Equal("Veuillez saisir une heure valide (exemple : 10:00).", relu.MessageStatut);
            Assert.Equal("cle-api", _settingsService.Charger().ZenbetoApiKey);
            Assert.Equal("33", _settingsService.Charger().IndicatifPays);

            // An hour alone is that hour of the day.
            relu.HeureEnvoiAutomatique = "7";
            relu.EnregistrerAvecCleApi("cle-api");
            Assert.Equal("07:00", _settingsService.Charger().HeureEnvoiAutomatique);
        }

        [Fact]
        public void EnregistrerRappelProgrammation_EnregistreLeBlocRappel()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            vm.NumeroRecuperation = " 0661223344 ";
            vm.JoursRappelProgrammation = 15;
            vm.RappelProgrammationParSms = true;

            // The command takes no parameter, and it saves the reminder fields and the recovery
            // number.
            vm.EnregistrerRappelProgrammationCommand.Execute(null);

            AppSettings settings = _settingsService.Charger();
            Assert.Equal("0661223344", settings.NumeroRecuperation);
            Assert.Equal(15, settings.JoursRappelProgrammation);
            Assert.True(settings.RappelProgrammationParSms);
            Assert.Equal("Rappel et numéro de récupération enregistrés.", vm.MessageRappelProgrammation);
        }

        [Fact]
        public void SmsTypeUnicode_RemplaceLeModeleParDefautSeulement()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            string modeleFrancais = vm.TemplateMessage;

            vm.SmsTypeUnicode = true;
            // At least one character in the Arabic block U+0600 to U+06FF, with the {imma}
            // placeholder kept.
            Assert.Matches("[\u0600-\u06FF]", vm.TemplateMessage);
            Assert.Contains("{imma}", vm.TemplateMessage);
            // In unicode the one-SMS limit drops to 70 characters.
            Assert.Equal(70, vm.LongueurMaximumTemplate);
            vm.SmsTypeUnicode = false;
            // Switching back restores the French default that was there at first.
            Assert.Equal(modeleFrancais, vm.TemplateMessage);

            // A template of the user's own stays as written.
            vm.TemplateMessage = "Mon modele {imma}";
            vm.SmsTypeUnicode = true;
            Assert.Equal("Mon modele {imma}", vm.TemplateMessage);
            vm.SmsTypeUnicode = false;
            Assert.Equal("Mon modele {imma}", vm.TemplateMessage);
        }

        [Fact]
        public void CalculerDepassementTemplate_SelonLeTypeEtLeNombreDeSms()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            // Limited to one SMS, the limit is 160 characters, so 161 is one over.
            Assert.Equal(0, vm.CalculerDepassementTemplate(new string('a', 160)));
            Assert.Equal(1, vm.CalculerDepassementTemplate(new string('a', 161)));
            vm.LimiterAUnSms = false;
            // With several SMS allowed, 306 characters fit and 310 are 4 over. In unicode, 135 is
            // one over, so the limit there is 134.
            Assert.Equal(0, vm.CalculerDepassementTemplate(new string('a', 306)));
            Assert.Equal(4, vm.CalculerDepassementTemplate(new string('a', 310)));
            vm.SmsTypeUnicode = true;
            Assert.Equal(1, vm.CalculerDepassementTemplate(new string('a', 135)));
            vm.LimiterAUnSms = true;
            // {nom} counts as a 30-character name.
            Assert.Equal(0, vm.CalculerDepassementTemplate("{nom}" + new string('a', 40)));
            Assert.Equal(1, vm.CalculerDepassementTemplate("{nom}" + new string('a', 41)));

            vm.TemplateMessage = "{nom} {imma} {date}";
            // The preview fills {nom} and {imma} and puts today's date as dd/MM/yyyy in place of
            // {date}.
            Assert.Equal("Karim 12345-116-16 " + DateTime.Today.ToString("dd/MM/yyyy"), vm.ObtenirApercu("12345-116-16", "Karim"));
        }

        [Fact]
        public void MettreAJourIdentifiants_VerifieAvantDeChanger()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            LocalizationService textes = LocalizationService.Instance;
            vm.NouveauNomUtilisateur = "Directeur";

            // Each wrong input gives its own message and marks it as an error, in this order:
            // missing field, wrong current password, new passwords that differ.
            vm.MettreAJourIdentifiants("", "Neuf-1", "Neuf-1");
            Assert.Equal(textes["MessageChampsIdentifiantsManquants"], vm.MessageIdentifiants);
            Assert.True(vm.MessageIdentifiantsEstErreur);
            vm.MettreAJourIdentifiants("Faux-1", "Neuf-1", "Neuf-1");
            Assert.Equal(textes["MessageMotDePasseActuelIncorrect"], vm.MessageIdentifiants);
            vm.MettreAJourIdentifiants("Secret-1", "Neuf-1", "Neuf-2");
            Assert.Equal(textes["MessageMotsDePasseDifferents"], vm.MessageIdentifiants);
            // After the refused attempts the old password still signs in.
            Assert.True(new LoginViewModel(new AuthService(_settingsService), _settingsService).TenterConnexion("Secret-1"));

            vm.MettreAJourIdentifiants("Secret-1", "Neuf-1", "Neuf-1");
            Assert.Equal(textes["MessageIdentifiantsMisAJour"], vm.MessageIdentifiants);
            Assert.False(vm.MessageIdentifiantsEstErreur);
            LoginViewModel connexion = new LoginViewModel(new AuthService(_settingsService), _settingsService);
            // The new user name is saved along with the password.
            Assert.Equal("Directeur", connexion.NomUtilisateur);
            Assert.False(connexion.TenterConnexion("Secret-1"));
            Assert.True(connexion.TenterConnexion("Neuf-1"));
        }

        [Fact]
        public void LangueArabeSelectionnee_TraduitEtEnregistre()
        {
            ParametresViewModel vm = new ParametresViewModel(_settingsService);
            string francais = LocalizationService.Instance["LoginErreurIdentifiants"];
            try
            {
                vm.LangueArabeSelectionnee = true;

                Assert.Equal("ar", LocalizationService.Instance.Langue);
                Assert.Matches("[\u0600-\u06FF]", LocalizationService.Instance["LoginErreurIdentifiants"]);
                Assert.Equal("ar", _settingsService.Charger().Langue);
            }
            finally
            {
                // Always set back so that later tests read French texts and a saved "fr".
                vm.LangueArabeSelectionnee = false;
            }
            Assert.Equal(francais, LocalizationService.Instance["LoginErreurIdentifiants"]);
            Assert.Equal("fr", _settingsService.Charger().Langue);
        }
    }
}
