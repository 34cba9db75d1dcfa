/*
 * Settings object that App reads through SettingsService.Charger for theme and language. The login
 * and SMS code also read it for credentials, message templates and scheduling. The constructor
 * gives every property a default, so a freshly built instance has no null strings and no
 * scheduling dates.
 */
using System;

namespace ControleTechniqueSMS.Models
{
    public class AppSettings
    {
        public AppSettings()
        {
            ZenbetoApiKey = string.Empty;
            SmsType = "plain";
            // Country code kept as digits without a plus sign.
            IndicatifPays = "213";
            // The default template uses the placeholders {nom}, {imma} and {date}, and the simple
            // template starts as the same text.
            TemplateMessage = "Bonjour {nom}, votre controle technique du vehicule immatricule {imma} expire le {date}. Merci de prendre rendez-vous.";
            TemplateMessageSimple = TemplateMessage;
            LimiterAUnSms = true;
            Langue = "fr";
            Theme = "sombre";
            NomUtilisateur = "zenbeto";
            MotDePasseHash = "b5fd26c26316e6212590703619b0c6d6e4ebe069b673648e038fccfdfad7056a";
            JoursAvantEcheance = 3;
            // Time of day kept as text in hours and minutes, ten o'clock by default.
            HeureEnvoiAutomatique = "10:00";
            NumeroRecuperation = string.Empty;
            // Null means no automatic scheduling date has been recorded yet; the reminder date
            // below follows the same rule.
            DateDerniereProgrammationAutomatique = null;
            // Number of days, 90 by default, paired with the reminder flags that follow.
            JoursRappelProgrammation = 90;
            RappelProgrammationParSms = false;
            DateDernierRappelProgrammation = null;
            RappelProgrammationNonLu = false;
        }

        public string ZenbetoApiKey { get; set; }
        public string SmsType { get; set; }
        public string IndicatifPays { get; set; }
        public string TemplateMessage { get; set; }
        public string TemplateMessageSimple { get; set; }
        public bool LimiterAUnSms { get; set; }
        public string Langue { get; set; }
        public string Theme { get; set; }
        public string NomUtilisateur { get; set; }
        public string MotDePasseHash { get; set; }
        public int JoursAvantEcheance { get; set; }
        public string HeureEnvoiAutomatique { get; set; }
        public string NumeroRecuperation { get; set; }
        public DateTime? DateDerniereProgrammationAutomatique { get; set; }
        public int JoursRappelProgrammation { get; set; }
        public bool RappelProgrammationParSms { get; set; }
        public DateTime? DateDernierRappelProgrammation { get; set; }
        public bool RappelProgrammationNonLu { get; set; }
    }
}
