/*
 * Builds workbooks with NPOI, saves them in a temporary folder and checks the rows that
 * ExcelImportService.Importer returns for them. Each test instance gets its own folder from the
 * constructor, and Dispose deletes it with everything in it. Ecrire lays out a single sheet from
 * arrays of cell values. EcrireExport uses it to write an export with a title line and a header
 * row. The cases cover header-driven columns in .xlsx and .xls, an .xlsx workbook saved under an
 * .xls name, a sheet without a header read by default positions, and a missing file.
 */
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

        /// <summary>Writes one sheet, a row per array and a cell per column; dates are date-formatted.</summary>
        private string Ecrire(IWorkbook classeur, string nomFichier, params object[][] lignes)
        {
            // Every workbook written here has exactly this one sheet.
            ISheet feuille = classeur.CreateSheet("ALL_DOSSIER");
            ICellStyle styleDate = classeur.CreateCellStyle();
            styleDate.DataFormat = classeur.CreateDataFormat().GetFormat("dd/mm/yyyy");
            for (int r = 0; r < lignes.Length; r++)
            {
                IRow ligne = feuille.CreateRow(r);
                for (int c = 0; c < lignes[r].Length; c++)
                {
                    object valeur = lignes[r][c];
                    // A DateTime becomes a numeric cell with the dd/mm/yyyy style, so it is stored
                    // as a real date. A null creates no cell at all, leaving a gap in the row. Any
                    // other value is cast to string, so a number or other type would throw
                    // InvalidCastException.
                    if (valeur is DateTime)
                    {
                        ICell cellule = ligne.CreateCell(c);
                        cellule.SetCellValue((DateTime)valeur);
                        cellule.CellStyle = styleDate;
                    }
                    else if (valeur != null)
                    {
                        ligne.CreateCell(c).SetCellValue((string)valeur);
                    }
                }
            }
            string chemin = Path.Combine(_dossier, nomFichier);
            // FileMode.Create overwrites a file of the same name in the test's folder.
            using (FileStream flux = new FileStream(chemin, FileMode.Create, FileAccess.Write))
            {
                classeur.Write(flux);
            }
            return chemin;
        }

        /// <summary>The centre's export, its header row in other columns than the defaults.</summary>
        private string EcrireExport(IWorkbook classeur, string nomFichier)
        {
            // Row 0 is a title and row 1 the header: Fixe in column 0, Véhicule in 1, nothing in
            // 2, Mobile in 3, the due date in 4 and the contact in 5. Rows 2 and 3 are vehicles,
            // and the second has no fixed phone.
            return Ecrire(classeur, nomFichier,
                new object[] { "Liste des prochains controles" },
                new object[] { "Fixe", "Véhicule", null, "Mobile", "Prochain contr 01/01/2026", "Nom contact" },
                new object[] { "021 45 67 89", "12345-116-16", null, "0550 12 34 56", new DateTime(2026, 3, 14), "BENALI Karim" },
                new object[] { null, "998-117-31", null, "0661223344", new DateTime(2026, 4, 2), "Sarl Atlas" });
        }

        [Theory]
        [InlineData("export.xlsx")]
        [InlineData("export.xls")]
        public void Importer_LitLesVehiculesParLEnTete(string nomFichier)
        {
            // Picks XSSF for .xlsx and the binary HSSF format otherwise, so the same rows go
            // through both readers.
            IWorkbook classeur = nomFichier.EndsWith(".xlsx") ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            string chemin = EcrireExport(classeur, nomFichier);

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
            // The empty fixed-phone cell is expected as an empty string, not null.
            Assert.Equal(string.Empty, resultat.Lignes[1].TelephoneFixe);
            Assert.Equal("0661223344", resultat.Lignes[1].TelephoneMobile);
            // The title line and the header row.
            Assert.Equal(2, resultat.LignesIgnorees);
        }

        [Fact]
        public void Importer_XlsQuiContientUnClasseurXlsx()
        {
            // The content is an Open XML workbook even though the name ends in .xls. The import is
            // expected to succeed anyway.
            string chemin = EcrireExport(new XSSFWorkbook(), "renomme.xls");

            ImportResult resultat = new ExcelImportService().Importer(chemin);

            Assert.True(resultat.ReussiSansErreur, resultat.Erreur);
            Assert.Equal(new[] { "12345-116-16", "998-117-31" }, resultat.Lignes.ConvertAll(l => l.Immatriculation));
        }

        [Fact]
        public void Importer_SansEnTete_ColonnesParDefautEtDatesJourDAbord()
        {
            // Row 0 has a text date "03/04/2026", a plate ending in CRLF and spaces, and a name
            // ending in a period. The test expects 3 April 2026 (day first), the plate trimmed and
            // the period dropped. Row 1 has "Total" where the date goes, and row 2 has a date but
            // no plate; both are ignored, hence 2 ignored and a single line.
            string chemin = Ecrire(new XSSFWorkbook(), "sans-entete.xlsx",
                new object[] { "03/04/2026", null, "12345-116-16\r\n  ", null, null, null, "BENALI Karim.", "021456789", "0550123456" },
                new object[] { "Total", null, "998-117-31" },
                new object[] { new DateTime(2026, 5, 1), null, null, null, null, null, "Sans plaque" });

            ImportResult resultat = new ExcelImportService().Importer(chemin);

            Assert.True(resultat.ReussiSansErreur, resultat.Erreur);
            Assert.Equal(2, resultat.LignesIgnorees);
            Assert.Equal(new DateTime(2026, 4, 3), Assert.Single(resultat.Lignes).DateEcheance);
            Assert.Equal("12345-116-16", resultat.Lignes[0].Immatriculation);
            Assert.Equal("BENALI Karim", resultat.Lignes[0].NomProprietaire);
            Assert.Equal("021456789", resultat.Lignes[0].TelephoneFixe);
            Assert.Equal("0550123456", resultat.Lignes[0].TelephoneMobile);

            string absent = Path.Combine(_dossier, "absent.xlsx");
            // A missing file is reported through Erreur on the returned result, not as an
            // exception.
            Assert.Equal("Fichier introuvable : " + absent, new ExcelImportService().Importer(absent).Erreur);
        }
    }
}
