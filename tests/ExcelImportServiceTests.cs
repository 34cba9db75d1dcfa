using System;
using System.IO;
using ControleTechniqueSMS.Services;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ControleTechniqueSMS.Tests
{
    public class ExcelImportServiceTests : IDisposable
    {
        private readonly string _dossier;

        public ExcelImportServiceTests()
        {
            _dossier = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dossier);
        }

        public void Dispose()
        {
            Directory.Delete(_dossier, true);
        }

        /// <summary>
        /// Writes the centre's export: a title line, the header row with its columns moved away
        /// from the defaults, then the given rows (due date, plate, name, landline, mobile).
        /// </summary>
        private string EcrireExport(IWorkbook classeur, string nomFichier, params object[][] lignes)
        {
            ISheet feuille = classeur.CreateSheet("ALL_DOSSIER");
            ICellStyle styleDate = classeur.CreateCellStyle();
            styleDate.DataFormat = classeur.CreateDataFormat().GetFormat("dd/mm/yyyy");
            // Columns: fixe 0, vehicule 1, mobile 3, prochain contr 4, nom 5.
            int[] colonnes = { 4, 1, 5, 0, 3 };
            feuille.CreateRow(0).CreateCell(0).SetCellValue("Liste des prochains controles");
            IRow entete = feuille.CreateRow(1);
            string[] titres = { "Prochain contr 01/01/2026", "Véhicule", "Nom contact", "Fixe", "Mobile" };
            for (int i = 0; i < titres.Length; i++)
            {
                entete.CreateCell(colonnes[i]).SetCellValue(titres[i]);
            }
            for (int r = 0; r < lignes.Length; r++)
            {
                IRow ligne = feuille.CreateRow(r + 2);
                for (int i = 0; i < lignes[r].Length; i++)
                {
                    object valeur = lignes[r][i];
                    if (valeur == null) continue;
                    ICell cellule = ligne.CreateCell(colonnes[i]);
                    if (valeur is DateTime)
                    {
                        cellule.SetCellValue((DateTime)valeur);
                        cellule.CellStyle = styleDate;
                    }
                    else
                    {
                        cellule.SetCellValue((string)valeur);
                    }
                }
            }
            string chemin = Path.Combine(_dossier, nomFichier);
            using (FileStream flux = new FileStream(chemin, FileMode.Create, FileAccess.Write))
            {
                classeur.Write(flux);
            }
            return chemin;
        }

        [Theory]
        [InlineData("export.xlsx")]
        [InlineData("export.xls")]
        public void Importer_LitLesVehiculesParLEnTete(string nomFichier)
        {
            IWorkbook classeur = nomFichier.EndsWith(".xlsx") ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            string chemin = EcrireExport(classeur, nomFichier,
                new object[] { new DateTime(2026, 3, 14), "12345-116-16", "BENALI Karim", "021 45 67 89", "0550 12 34 56" },
                new object[] { new DateTime(2026, 4, 2), "998-117-31", "Sarl Atlas", null, "0661223344" });

            ImportResult resultat = new ExcelImportService().Importer(chemin);

            Assert.True(resultat.ReussiSansErreur, resultat.Erreur);
            Assert.Equal(2, resultat.Lignes.Count);
            Assert.Equal(new DateTime(2026, 3, 14), resultat.Lignes[0].DateEcheance);
            Assert.Equal("12345-116-16", resultat.Lignes[0].Immatriculation);
            Assert.Equal("BENALI Karim", resultat.Lignes[0].NomProprietaire);
            Assert.Equal("021 45 67 89", resultat.Lignes[0].TelephoneFixe);
            Assert.Equal("0550 12 34 56", resultat.Lignes[0].TelephoneMobile);
            Assert.Equal(new DateTime(2026, 4, 2), resultat.Lignes[1].DateEcheance);
            Assert.Equal("998-117-31", resultat.Lignes[1].Immatriculation);
            Assert.Equal("Sarl Atlas", resultat.Lignes[1].NomProprietaire);
            Assert.Equal(string.Empty, resultat.Lignes[1].TelephoneFixe);
            Assert.Equal("0661223344", resultat.Lignes[1].TelephoneMobile);
            // The title line and the header row.
            Assert.Equal(2, resultat.LignesIgnorees);
        }
    }
}
