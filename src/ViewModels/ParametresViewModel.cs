/*
 * Backs the settings page. Recharger copies stored AppSettings into bindable properties.
 * EnregistrerAvecCleApi, EnregistrerRappelProgrammation and PersisterPreferenceAffichage each
 * reload the stored settings, overwrite their own subset and save, so fields they skip keep their
 * stored values. The template lives in two slots. TemplateMessage is the one being edited, while
 * _templateMessageSimple holds the plain template aside during unicode mode, and SmsTypeUnicode
 * swaps between them. A worst-case length estimate feeds the counter and limit flags.
 * _enChargement mutes side effects while Recharger runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using ControleTechniqueSMS.Models;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.ViewModels
{
    /// <summary>ViewModel de la page "Paramètres" — clé API Zenbeto, template de message, identifiants de connexion.</summary>
    public class ParametresViewModel : ViewModelBase
    {
        /// <summary>
        /// Plain default. It is also the replacement chosen by AppliquerNouveauModeleDefaut and the
        /// fallback saved when no plain template is set aside.
        /// </summary>
        private const string ModeleFrancaisDefaut =
            "Bonjour {nom}, votre controle technique du vehicule immatricule {imma} expire le {date}. Merci de prendre rendez-vous.";
        private const string ModeleArabeDefaut =
            "مرحبًا ,فحص مركبتك {imma}\u200E ينتهي في \u200E{date} ,حجز موعدك";
        /// <summary>
        /// This and the next constant serve only in equality checks. A template equal to either one
        /// counts as an unedited default and is swapped for ModeleArabeDefaut.
        /// </summary>
        private const string PrecedentModeleArabeDefaut =
            "يرجى حجز موعد {date} ينتهي في {imma} مرحبا فحص مركبتك";
        private const string AncienModeleArabeDefaut =
            "مرحبًا، فحص مركبتك {imma} ينتهي {date}. يرجى حجز موعد.";

        private readonly SettingsService _settingsService;
        private readonly AuthService _authService;

        private string _apiKey;
        private string _indicatifPays;
        private string _templateMessage;
        /// <summary>
        /// Plain template kept aside while unicode mode is on and restored when it is turned off.
        /// EnregistrerAvecCleApi saves it as TemplateMessageSimple.
        /// </summary>
        private string _templateMessageSimple;
        private string _messageLimiteTemplate;
        private bool _smsTypeUnicode;
        private bool _limiterAUnSms;
        private string _messageStatut;
        private bool _langueArabeSelectionnee;
        private bool _themeSombreSelectionne;
        /// <summary>
        /// True only inside Recharger. It stops the language and theme setters from applying and
        /// saving. It also stops SmsTypeUnicode from overwriting _templateMessageSimple with the
        /// template just loaded.
        /// </summary>
        private bool _enChargement;
        private string _nouveauNomUtilisateur;
        private string _messageIdentifiants;
        private bool _messageIdentifiantsEstErreur;
        private int _joursAvantEcheance;
        private string _heureEnvoiAutomatique;
        private string _numeroRecuperation;
        private int _joursRappelProgrammation;
        private bool _rappelProgrammationParSms;
        private string _messageRappelProgrammation;

        public string ApiKey
        {
            get { return _apiKey; }
            set { DefinirPropriete(ref _apiKey, value); }
        }

        public string IndicatifPays
        {
            get { return _indicatifPays; }
            set { DefinirPropriete(ref _indicatifPays, value); }
        }

        public string TemplateMessage
        {
            get { return _templateMessage; }
            set
            {
                // Null becomes empty, so the estimate and saving never see null. The counter and
                // limit flag are re-raised only on a real change.
                value = value ?? string.Empty;
                if (DefinirPropriete(ref _templateMessage, value))
                {
                    OnPropertyChanged("CompteurTemplate");
                    OnPropertyChanged("TemplateLimiteAtteinte");
                }
            }
        }

        /// <summary>"47 / 70 caractères — reste : 23" — compteur affiché sous la zone de texte, taille maximum selon le SmsType.</summary>
        public string CompteurTemplate
        {
            get
            {
                // The remainder goes negative once the estimate passes the limit. The text in
                // parentheses states the size assumed for each variable.
                int longueurEstimee = CalculerLongueurEstimee(TemplateMessage);
                int resteEstime = LongueurMaximumTemplate - longueurEstimee;
                return string.Format("{0} / {1} caractères — reste : {2} ({3})",
                    longueurEstimee, LongueurMaximumTemplate, resteEstime, "{nom}=30, {imma}=13, {date}=10");
            }
        }

        /// <summary>Message explicatif quand la saisie dépasse la limite du mode actuel.</summary>
        public string MessageLimiteTemplate
        {
            get { return _messageLimiteTemplate; }
            private set { DefinirPropriete(ref _messageLimiteTemplate, value); }
        }

        /// <summary>Limite maximale du message estimé selon le SmsType et la limitation à un seul SMS.</summary>
        public int LongueurMaximumTemplate
        {
            // Picks one of four MessageTemplateService limits from two flags: unicode or plain,
            // and one SMS or two.
            get { return SmsTypeUnicode ? (LimiterAUnSms ? MessageTemplateService.LongueurMaximumSmsUnicode : MessageTemplateService.LongueurMaximumDeuxSmsUnicode) : (LimiterAUnSms ? MessageTemplateService.LongueurMaximumSms : MessageTemplateService.LongueurMaximumDeuxSms); }
        }

        /// <summary>Limite à un seul SMS : 70 / 160 caractères ; désactivée, 134 / 306 caractères (2 SMS).</summary>
        public bool LimiterAUnSms
        {
            get { return _limiterAUnSms; }
            set
            {
                // Returns when the value is unchanged, so dependent notifications fire only on a
                // real change.
                if (!DefinirPropriete(ref _limiterAUnSms, value))
                {
                    return;
                }
                OnPropertyChanged("LongueurMaximumTemplate");
                OnPropertyChanged("CompteurTemplate");
                OnPropertyChanged("TemplateLimiteAtteinte");
            }
        }

        public bool TemplateLimiteAtteinte
        {
            // Uses >=, so a template exactly at the maximum already counts as reaching the limit.
            get { return CalculerLongueurEstimee(TemplateMessage) >= LongueurMaximumTemplate; }
        }

        private static int CalculerLongueurEstimee(string modele)
        {
            // Each variable becomes a sample of its assumed maximum length: date 10, plate 13,
            // name 30. For example, "Bonjour {nom}" (13 characters) estimates to 8 + 30 = 38.
            string apercu = (modele ?? string.Empty)
                .Replace("{date}", "01/01/2026")
                .Replace("{imma}", "1234567890123")
                .Replace("{nom}", "NNNNNNNNNNNNNNNNNNNNNNNNNNNNNN"); // Pire cas : nom de 30 caractères
            return apercu.Length;
        }

        public int CalculerDepassementTemplate(string texte)
        {
            // Characters beyond the current limit, floored at zero. A 70 limit with an
            // 85-character estimate gives 15. That figure is what DefinirDepassementTemplate
            // expects.
            int depassement = CalculerLongueurEstimee(texte) - LongueurMaximumTemplate;
            return depassement > 0 ? depassement : 0;
        }

        public void DefinirDepassementTemplate(int depassement)
        {
            // A positive overflow shows the hint, and zero clears it.
            MessageLimiteTemplate = depassement > 0
                ? string.Format("Pas assez d'espace : retirez au moins {0} caractère(s) avant d'ajouter ce texte.", depassement)
                : string.Empty;
        }

        private static string RetirerPrefixeRappel(string texte)
        {
            const string prefixe = "Rappel : ";
            // Case-insensitive. "rappel : Bonjour" gives "Bonjour", while null, empty or other
            // text is returned unchanged.
            return string.IsNullOrEmpty(texte) || !texte.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)
                ? texte
                : texte.Substring(prefixe.Length);
        }

        private static string AppliquerNouveauModeleDefaut(string texte)
        {
            // Empty text, or text starting with either fixed opening (any case), is replaced by
            // ModeleFrancaisDefaut. Any other text is kept as typed.
            return string.IsNullOrEmpty(texte)
                || texte.StartsWith("Rappel :", StringComparison.OrdinalIgnoreCase)
                || texte.StartsWith("Le controle technique du vehicule", StringComparison.OrdinalIgnoreCase)
                ? ModeleFrancaisDefaut
                : texte;
        }

        public bool SmsTypeUnicode
        {
            get { return _smsTypeUnicode; }
            set
            {
                if (!DefinirPropriete(ref _smsTypeUnicode, value))
                {
                    return;
                }
                // Entering unicode mode moves the plain template aside. Leaving it brings that
                // template back.
                if (value)
                {
                    // Skipped while loading, because Recharger has already set
                    // _templateMessageSimple from storage.
                    if (!_enChargement) { _templateMessageSimple = TemplateMessage; }
                    // Only an empty template or a known default is swapped for the unicode
                    // default. A template the user wrote stays.
                    if (string.IsNullOrEmpty(TemplateMessage)
                        || TemplateMessage == ModeleFrancaisDefaut
                        || TemplateMessage == ModeleArabeDefaut
                        || TemplateMessage == PrecedentModeleArabeDefaut
                        || TemplateMessage == AncienModeleArabeDefaut)
                    {
                        TemplateMessage = ModeleArabeDefaut;
                    }
                }
                else if (!string.IsNullOrEmpty(_templateMessageSimple))
                {
                    TemplateMessage = _templateMessageSimple;
                }

                // Raised after every real mode change, because the limit depends on the mode even
                // when the text did not move.
                OnPropertyChanged("LongueurMaximumTemplate");
                OnPropertyChanged("CompteurTemplate");
                OnPropertyChanged("TemplateLimiteAtteinte");
            }
        }

        public string MessageStatut
        {
            get { return _messageStatut; }
            set { DefinirPropriete(ref _messageStatut, value); }
        }

        public bool LangueArabeSelectionnee
        {
            get { return _langueArabeSelectionnee; }
            set
            {
                // Applies the language at once and saves only language and theme, leaving other
                // unsaved edits unsaved. Skipped during Recharger, so loading writes nothing back.
                if (DefinirPropriete(ref _langueArabeSelectionnee, value) && !_enChargement)
                {
                    LocalizationService.Instance.ChangerLangue(value ? "ar" : "fr");
                    PersisterPreferenceAffichage();
                }
            }
        }

        public bool ThemeSombreSelectionne
        {
            get { return _themeSombreSelectionne; }
            set
            {
                // Same pattern as the language setter: apply the theme, then store only the
                // display preferences.
                if (DefinirPropriete(ref _themeSombreSelectionne, value) && !_enChargement)
                {
                    ThemeService.AppliquerTheme(value ? "sombre" : "clair");
                    PersisterPreferenceAffichage();
                }
            }
        }

        public string NouveauNomUtilisateur
        {
            get { return _nouveauNomUtilisateur; }
            set { DefinirPropriete(ref _nouveauNomUtilisateur, value); }
        }

        public string MessageIdentifiants
        {
            get { return _messageIdentifiants; }
            set { DefinirPropriete(ref _messageIdentifiants, value); }
        }

        public bool MessageIdentifiantsEstErreur
        {
            get { return _messageIdentifiantsEstErreur; }
            set { DefinirPropriete(ref _messageIdentifiantsEstErreur, value); }
        }

        public int JoursAvantEcheance
        {
            get { return _joursAvantEcheance; }
            // A negative day count is stored as 0. JoursRappelProgrammation below clamps the same
            // way.
            set { DefinirPropriete(ref _joursAvantEcheance, value < 0 ? 0 : value); }
        }

        /// <summary>Heure du déclenchement automatique, format "HH:mm" (ex. "10:00").</summary>
        public string HeureEnvoiAutomatique
        {
            get { return _heureEnvoiAutomatique; }
            set { DefinirPropriete(ref _heureEnvoiAutomatique, value); }
        }

        public string NumeroRecuperation
        {
            get { return _numeroRecuperation; }
            set { DefinirPropriete(ref _numeroRecuperation, value); }
        }

        public int JoursRappelProgrammation
        {
            get { return _joursRappelProgrammation; }
            set { DefinirPropriete(ref _joursRappelProgrammation, value < 0 ? 0 : value); }
        }

        public bool RappelProgrammationParSms
        {
            get { return _rappelProgrammationParSms; }
            set { DefinirPropriete(ref _rappelProgrammationParSms, value); }
        }

        public string MessageRappelProgrammation
        {
            get { return _messageRappelProgrammation; }
            set { DefinirPropriete(ref _messageRappelProgrammation, value); }
        }

        public RelayCommand EnregistrerCommand { get; private set; }
        public RelayCommand OuvrirZenbetoLoginCommand { get; private set; }
        public RelayCommand OuvrirDocApiCommand { get; private set; }
        public RelayCommand EnregistrerRappelProgrammationCommand { get; private set; }

        public ParametresViewModel(SettingsService settingsService)
        {
            _settingsService = settingsService;
            // Built here on the same SettingsService, so both read and write the same stored
            // settings.
            _authService = new AuthService(settingsService);
            EnregistrerCommand = new RelayCommand(delegate(object param) { Enregistrer(); });
            OuvrirZenbetoLoginCommand = new RelayCommand(delegate(object param) { OuvrirZenbetoLogin(); });
            OuvrirDocApiCommand = new RelayCommand(delegate(object param) { OuvrirDocApi(); });
            EnregistrerRappelProgrammationCommand = new RelayCommand(delegate(object param) { EnregistrerRappelProgrammation(); });
            // Runs last, after the commands exist. It loads every bound field with _enChargement
            // guarding the setters.
            Recharger();
        }

        public void Recharger()
        {
            _enChargement = true;
            AppSettings settings = _settingsService.Charger();
            ApiKey = settings.ZenbetoApiKey;
            IndicatifPays = settings.IndicatifPays;
            // The stored SMS type decides which slot is edited. With "unicode" the stored
            // TemplateMessage is edited and the plain one is kept aside.
            bool arabeActif = string.Equals(settings.SmsType, "unicode", StringComparison.OrdinalIgnoreCase);
            _templateMessageSimple = AppliquerNouveauModeleDefaut(settings.TemplateMessageSimple);
            // With no stored plain template, unicode mode falls back to the plain default. Plain
            // mode instead takes the stored main template through the same normalization.
            if (string.IsNullOrEmpty(settings.TemplateMessageSimple))
            {
                _templateMessageSimple = arabeActif ? ModeleFrancaisDefaut : AppliquerNouveauModeleDefaut(settings.TemplateMessage);
            }
            // Set before SmsTypeUnicode, so the setter sees the loaded template. Because
            // _enChargement is true, the setter does not overwrite _templateMessageSimple.
            TemplateMessage = arabeActif ? settings.TemplateMessage : _templateMessageSimple;
            SmsTypeUnicode = arabeActif;
            LimiterAUnSms = settings.LimiterAUnSms;
            // Repeats the setter's default swap. When Recharger runs with unicode already on,
            // SmsTypeUnicode does not change and its setter returns early.
            if (arabeActif
                && (string.IsNullOrEmpty(TemplateMessage)
                    || TemplateMessage == ModeleFrancaisDefaut
                    || TemplateMessage == PrecedentModeleArabeDefaut
                    || TemplateMessage == AncienModeleArabeDefaut))
            {
                TemplateMessage = ModeleArabeDefaut;
            }
            // Because _enChargement is still true, these two assignments neither switch the
            // language or theme nor save them.
            LangueArabeSelectionnee = string.Equals(settings.Langue, "ar", StringComparison.OrdinalIgnoreCase);
            ThemeSombreSelectionne = string.Equals(settings.Theme, "sombre", StringComparison.OrdinalIgnoreCase);
            NouveauNomUtilisateur = settings.NomUtilisateur;
            JoursAvantEcheance = settings.JoursAvantEcheance;
            HeureEnvoiAutomatique = settings.HeureEnvoiAutomatique;
            NumeroRecuperation = settings.NumeroRecuperation;
            JoursRappelProgrammation = settings.JoursRappelProgrammation;
            RappelProgrammationParSms = settings.RappelProgrammationParSms;
            MessageStatut = string.Empty;
            MessageIdentifiants = string.Empty;
            MessageRappelProgrammation = string.Empty;
            _enChargement = false;
        }

        public void MettreAJourIdentifiants(string motDePasseActuel, string nouveauMotDePasse, string confirmerMotDePasse)
        {
            AppSettings settings = _settingsService.Charger();
            // Checks run in order and the first failure stops with a localized error. The current
            // password is verified against the stored user name, not the edited one.
            if (string.IsNullOrWhiteSpace(NouveauNomUtilisateur)
                || string.IsNullOrEmpty(motDePasseActuel)
                || string.IsNullOrEmpty(nouveauMotDePasse)
                || string.IsNullOrEmpty(confirmerMotDePasse))
            {
                DefinirMessageIdentifiants(LocalizationService.Instance["MessageChampsIdentifiantsManquants"], true);
                return;
            }
            if (!_authService.Verifier(settings.NomUtilisateur, motDePasseActuel))
            {
                DefinirMessageIdentifiants(LocalizationService.Instance["MessageMotDePasseActuelIncorrect"], true);
                return;
            }
            if (nouveauMotDePasse != confirmerMotDePasse)
            {
                DefinirMessageIdentifiants(LocalizationService.Instance["MessageMotsDePasseDifferents"], true);
                return;
            }

            // The new user name and password are saved together.
            _authService.ChangerIdentifiants(NouveauNomUtilisateur, nouveauMotDePasse);
            DefinirMessageIdentifiants(LocalizationService.Instance["MessageIdentifiantsMisAJour"], false);
        }

        private void DefinirMessageIdentifiants(string message, bool estErreur)
        {
            MessageIdentifiants = message;
            MessageIdentifiantsEstErreur = estErreur;
        }

        /// <summary>Enregistre les paramètres en reprenant la clé API depuis le paramètre (et pas de la propriété ApiKey).</summary>
        public void EnregistrerAvecCleApi(string cleApi)
        {
            // Starts from stored settings, so values not handled here are preserved. Nothing is
            // saved if the hour below is invalid.
            AppSettings settings = _settingsService.Charger();
            settings.ZenbetoApiKey = (cleApi ?? string.Empty).Trim();
            settings.IndicatifPays = (IndicatifPays ?? string.Empty).Trim();
            settings.TemplateMessage = TemplateMessage ?? string.Empty;
            // In unicode mode the plain template set aside is saved, or the plain default if none.
            // In plain mode the edited template fills both fields.
            settings.TemplateMessageSimple = SmsTypeUnicode ? _templateMessageSimple ?? ModeleFrancaisDefaut : TemplateMessage ?? string.Empty;
            settings.SmsType = SmsTypeUnicode ? "unicode" : "plain";
            settings.LimiterAUnSms = LimiterAUnSms;
            settings.Langue = LangueArabeSelectionnee ? "ar" : "fr";
            settings.Theme = ThemeSombreSelectionne ? "sombre" : "clair";
            settings.JoursAvantEcheance = JoursAvantEcheance;
            settings.JoursRappelProgrammation = JoursRappelProgrammation;
            settings.RappelProgrammationParSms = RappelProgrammationParSms;
            TimeSpan heure;
            int heureSeule;
            // A bare number is an hour of the day ("10" is 10:00); TimeSpan alone reads it as days.
            string saisieHeure = int.TryParse((HeureEnvoiAutomatique ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out heureSeule) ? heureSeule + ":00" : HeureEnvoiAutomatique;
            // NumberStyles.None accepts digits only. "7" becomes "7:00", while "7:30" fails the
            // int parse and reaches TimeSpan.TryParse as typed.
            if (!TimeSpan.TryParse(saisieHeure, out heure))
            {
                MessageStatut = "Veuillez saisir une heure valide (exemple : 10:00).";
                return;
            }
            // Normalizes to two-digit hours and minutes, so "7:5" is saved as "07:05". Any days or
            // seconds in the input are dropped.
            settings.HeureEnvoiAutomatique = string.Format("{0:00}:{1:00}", heure.Hours, heure.Minutes);
            settings.NumeroRecuperation = (NumeroRecuperation ?? string.Empty).Trim();
            _settingsService.Enregistrer(settings);
            MessageStatut = "Parametres enregistres.";
        }

        private void Enregistrer()
        {
            // Uses the bound ApiKey. EnregistrerAvecCleApi can also take a key passed by the
            // caller.
            EnregistrerAvecCleApi(ApiKey);
        }

        private void EnregistrerRappelProgrammation()
        {
            // Writes only the recovery number and reminder fields onto freshly loaded settings, so
            // other unsaved edits on the page stay unsaved.
            AppSettings settings = _settingsService.Charger();
            settings.NumeroRecuperation = (NumeroRecuperation ?? string.Empty).Trim();
            settings.JoursRappelProgrammation = JoursRappelProgrammation;
            settings.RappelProgrammationParSms = RappelProgrammationParSms;
            _settingsService.Enregistrer(settings);
            MessageRappelProgrammation = "Rappel et numéro de récupération enregistrés.";
        }

        private void PersisterPreferenceAffichage()
        {
            // Stores only language and theme, again on freshly loaded settings.
            AppSettings settings = _settingsService.Charger();
            settings.Langue = LangueArabeSelectionnee ? "ar" : "fr";
            settings.Theme = ThemeSombreSelectionne ? "sombre" : "clair";
            _settingsService.Enregistrer(settings);
        }

        private void OuvrirZenbetoLogin()
        {
            // Opens the page through the system's default handler. A failure to start it is
            // silently ignored, as in OuvrirDocApi.
            try { Process.Start("https://zenbeto.com/login"); } catch { }
        }

        private void OuvrirDocApi()
        {
            try { Process.Start("https://zenbeto.com/user/communication/api"); } catch { }
        }

        /// <summary>Remplace les variables par un véhicule et un nom d'exemple pour montrer le rendu final avant d'envoyer.</summary>
        public string ObtenirApercu(string exempleImmat, string exempleNom)
        {
            // Renders the current template with today's date and the caller's sample plate and
            // name, under the current mode and one-SMS setting.
            return MessageTemplateService.Appliquer(TemplateMessage, DateTime.Today, exempleImmat, exempleNom, SmsTypeUnicode, LimiterAUnSms);
        }
    }
}
