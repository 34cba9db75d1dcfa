/*
 * One SMS recipient row. Data set once, such as numbers, message, plate, owner and due date, are
 * plain auto-properties. Display and send state raise PropertyChanged so bound views refresh. A
 * new instance starts in StatutEnvoi.EnAttente. The duplicate flag and count feed TexteDoublon, a
 * computed label built from a localized string.
 */
using System;
using System.ComponentModel;
using ControleTechniqueSMS.Services;

namespace ControleTechniqueSMS.Models
{
    public class DestinataireSms : INotifyPropertyChanged
    {
        private StatutEnvoi _statut;
        private string _messageErreur;
        private string _zenbetoMessageId;
        private bool _estSelectionne;
        private bool _estDoublon;
        private int _nombreDoublons;
        private int _numeroVisuel;

        /// <summary>
        /// These auto-properties raise no notification, so changes made after the row is bound are
        /// not pushed to the view.
        /// </summary>
        public string NumeroBrut { get; set; }
        public string NumeroInternational { get; set; }
        public string Message { get; set; }
        public string Immatriculation { get; set; }
        public string NomProprietaire { get; set; }
        /// <summary>
        /// Notified, unlike the data above, so the number can change after the row is displayed.
        /// </summary>
        public int NumeroVisuel
        {
            get { return _numeroVisuel; }
            set { _numeroVisuel = value; OnPropertyChanged("NumeroVisuel"); }
        }
        public DateTime? DateEcheance { get; set; }

        public StatutEnvoi Statut
        {
            get { return _statut; }
            set { _statut = value; OnPropertyChanged("Statut"); }
        }

        public string MessageErreur
        {
            get { return _messageErreur; }
            set { _messageErreur = value; OnPropertyChanged("MessageErreur"); }
        }

        public string ZenbetoMessageId
        {
            get { return _zenbetoMessageId; }
            set { _zenbetoMessageId = value; OnPropertyChanged("ZenbetoMessageId"); }
        }

        public bool EstSelectionne
        {
            get { return _estSelectionne; }
            set { _estSelectionne = value; OnPropertyChanged("EstSelectionne"); }
        }

        public bool EstDoublon
        {
            get { return _estDoublon; }
            // TexteDoublon is built from this flag, so it is notified as well.
            set { _estDoublon = value; OnPropertyChanged("EstDoublon"); OnPropertyChanged("TexteDoublon"); }
        }

        public int NombreDoublons
        {
            get { return _nombreDoublons; }
            set { _nombreDoublons = value; OnPropertyChanged("NombreDoublons"); OnPropertyChanged("TexteDoublon"); }
        }

        /// <summary>
        /// Example: EstDoublon true and NombreDoublons 3 give "(3) " followed by the localized
        /// text; when the flag is false the count is ignored and the label is empty. The localized
        /// text is read on each get, so a language change shows only once one of the two properties
        /// notifies again.
        /// </summary>
        public string TexteDoublon
        {
            get
            {
                if (!EstDoublon)
                {
                    return string.Empty;
                }
                return "(" + NombreDoublons + ") " + LocalizationService.Instance["TexteDoublon"];
            }
        }

        public DestinataireSms()
        {
            // Goes through the setter, but no handler can be attached yet, so nothing is raised.
            Statut = StatutEnvoi.EnAttente;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string nomPropriete)
        {
            // Copying the delegate to a local keeps the call valid if the last handler
            // unsubscribes between the null check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
