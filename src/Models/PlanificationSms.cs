using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ControleTechniqueSMS.Models
{
    /// <summary>
    /// Un SMS planifié : contact, message, statut et progression de l'envoi.
    /// Implémente INotifyPropertyChanged pour que le tableau se mette à jour en direct.
    /// </summary>
    public class PlanificationSms : INotifyPropertyChanged
    {
        private bool _estSelectionne;
        private bool _estDoublon;
        private int _nombreDoublons;
        private int _numeroVisuel;

        public string Id { get; set; }
        public string NumeroInternational { get; set; }
        public string Message { get; set; }
        public string Immatriculation { get; set; }
        public string NomProprietaire { get; set; }
        public DateTime DateEcheance { get; set; }

        /// <summary>Date d'envoi planifiée ; DateTime.MinValue tant qu'aucune date n'est fixée.</summary>
        public DateTime DatePlanifiee { get; set; }

        public StatutEnvoi Statut { get; set; }

        /// <summary>Message d'erreur renvoyé par Zenbeto en cas d'échec.</summary>
        public string MessageErreur { get; set; }

        /// <summary>Identifiant renvoyé par Zenbeto après envoi, utile pour récupérer le statut.</summary>
        public string ZenbetoMessageId { get; set; }

        /// <summary>
        /// Display row number only; XmlIgnore keeps it out of the saved XML, so it must be
        /// reassigned after loading.
        /// </summary>
        [XmlIgnore]
        public int NumeroVisuel
        {
            get { return _numeroVisuel; }
            set
            {
                if (_numeroVisuel != value)
                {
                    _numeroVisuel = value;
                    Notifier("NumeroVisuel");
                }
            }
        }

        [XmlIgnore]
        public bool EstSelectionne
        {
            get { return _estSelectionne; }
            // Raising only on a real change avoids redundant grid refreshes when a selection is
            // reapplied.
            set { if (_estSelectionne != value) { _estSelectionne = value; Notifier("EstSelectionne"); } }
        }

        [XmlIgnore]
        public bool EstDoublon
        {
            get { return _estDoublon; }
            // TexteDoublon is computed from this flag, so its change must be raised too or the
            // "Doublon" cell stays stale.
            set { if (_estDoublon != value) { _estDoublon = value; Notifier("EstDoublon"); Notifier("TexteDoublon"); } }
        }

        [XmlIgnore]
        public int NombreDoublons
        {
            get { return _nombreDoublons; }
            // TexteDoublon embeds this count, e.g. 3 gives "(3) contact(s) en double", so it is
            // notified along with it.
            set { if (_nombreDoublons != value) { _nombreDoublons = value; Notifier("NombreDoublons"); Notifier("TexteDoublon"); } }
        }

        /// <summary>Texte affiché dans l'encart "Doublon" du tableau.</summary>
        [XmlIgnore]
        public string TexteDoublon
        {
            get { return EstDoublon ? "(" + NombreDoublons + ") contact(s) en double" : string.Empty; }
        }

        /// <summary>Texte affiché dans la colonne Statut du tableau.</summary>
        [XmlIgnore]
        public string TexteStatut
        {
            get
            {
                // An unset date wins over Statut: even a Programme status reads "En attente" while
                // DatePlanifiee is MinValue.
                if (DatePlanifiee == DateTime.MinValue) return "En attente";
                switch (Statut)
                {
                    case StatutEnvoi.Programme: return "Programmé";
                    case StatutEnvoi.Envoye: return "Envoyé";
                    case StatutEnvoi.Annule: return "Annulé";
                    // Every status not listed, EnAttente included, shows as "Échec" once a date is
                    // set.
                    default: return "Échec";
                }
            }
        }

        [XmlIgnore]
        public string TexteDatePlanifiee
        {
            get { return DatePlanifiee == DateTime.MinValue ? "—" : DatePlanifiee.ToString("dd/MM/yyyy HH:mm"); }
        }

        public PlanificationSms()
        {
            // A new Guid per instance in "N" form (32 hex digits, no dashes); deserialization then
            // overwrites it with the stored Id.
            Id = System.Guid.NewGuid().ToString("N");
            Statut = StatutEnvoi.EnAttente;
            MessageErreur = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Force la mise à jour des colonnes liées au statut dans le tableau.</summary>
        public void NotifierMiseAJour()
        {
            Notifier("Statut");
            Notifier("TexteStatut");
            Notifier("DatePlanifiee");
            Notifier("TexteDatePlanifiee");
            Notifier("MessageErreur");
            Notifier("ZenbetoMessageId");
        }

        private void Notifier(string propriete)
        {
            // Copying the delegate first keeps an unsubscribe between the null check and the call
            // from causing a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propriete));
        }
    }
}
