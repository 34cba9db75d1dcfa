/*
 * One vehicle row read from a spreadsheet, with both phone numbers kept as text and its row number
 * in the sheet.
 */
using System;

namespace ControleTechniqueSMS.Models
{
    public class LigneVehicule
    {
        public DateTime DateEcheance { get; set; }
        public string Immatriculation { get; set; }
        public string NomProprietaire { get; set; }
        public string TelephoneFixe { get; set; }
        public string TelephoneMobile { get; set; }
        public int NumeroLigneExcel { get; set; }
    }
}
