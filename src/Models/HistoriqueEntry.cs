/*
 * Record of one sent message for the history, with the status kept as text rather than the
 * StatutEnvoi enum, plus a source label and a planning identifier as strings.
 */
using System;

namespace ControleTechniqueSMS.Models
{
    public class HistoriqueEntry
    {
        public DateTime DateEnvoi { get; set; }
        public string Numero { get; set; }
        public string Immatriculation { get; set; }
        public string NomProprietaire { get; set; }
        public string Message { get; set; }
        public string Statut { get; set; }
        public string MessageErreur { get; set; }
        public string ZenbetoMessageId { get; set; }
        public string Source { get; set; }
        public string PlanificationId { get; set; }
    }
}
