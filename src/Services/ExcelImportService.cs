/*
 * Reads the first worksheet of an Excel file into vehicle rows (due date, plate, owner name,
 * landline, mobile) and counts the rows it skips because they lack a parseable date or a plate.
 * Importer always runs ExcelDataReader first. For .xlsx that result is returned as is; for any
 * other file NPOI also reads it, and NPOI's result replaces the first one when it has no error and
 * read at least as many rows. Each reader first finds the columns by scanning the top rows for a
 * header line through the shared DetecterColonnesExport, and falls back to fixed positions when
 * none is found. It then converts cells with its own readers, which end in NettoyerTexte and
 * TenterParseDate. The service has no instance fields, and each read opens its own file stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using ControleTechniqueSMS.Models;
using ExcelDataReader;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ControleTechniqueSMS.Services
{
    /// <summary>Résultat d'un import Excel : lignes valides + décompte des lignes ignorées.</summary>
    public class ImportResult
    {
        /// <summary>
        /// Rows that had both a due date and a plate, kept in sheet order.
        /// </summary>
        public List<LigneVehicule> Lignes { get; set; }
        /// <summary>
        /// Rows read that lacked a date or a plate, header and title rows included, so Lignes.Count
        /// + LignesIgnorees is the number of rows a reader went through; Importer compares that sum
        /// between the two readers.
        /// </summary>
        public int LignesIgnorees { get; set; }
        /// <summary>
        /// Set for a missing file and when the ExcelDataReader path throws; otherwise left null.
        /// </summary>
        public string Erreur { get; set; }

        public ImportResult()
        {
            Lignes = new List<LigneVehicule>();
        }

        /// <summary>
        /// True when Erreur is null or empty; a result can still hold rows added before
        /// ExcelDataReader failed partway and yet be false here.
        /// </summary>
        public bool ReussiSansErreur
        {
            get { return string.IsNullOrEmpty(Erreur); }
        }
    }

    /// <summary>
    /// On repère les colonnes sur la ligne d'en-tête du fichier (texte normalisé,
    /// ex. "Prochain contr 01/01/2026" -> prochaincontr01012026) puis on lit ligne par ligne.
    /// Deux lecteurs sont tentés dans l'ordre :
    ///   1) ExcelDataReader (lecteur principal) ;
    ///   2) NPOI (repli pour les .xls), retenu s'il lit au moins autant de lignes.
    /// </summary>
    public class ExcelImportService
    {
        /// <summary>
        /// Default column layout of the export, used by ColonnesProchainControle when no header row
        /// is found.
        /// </summary>
        private const int ColDateEcheance = 0;
        private const int ColImmatriculation = 2;
        private const int ColNom = 6;
        private const int ColTelFixe = 7;
        private const int ColTelMobile = 8;

        /// <summary>
        /// Returns the header text of one column, so DetecterColonnesExport works the same over an
        /// NPOI row and a DataRow.
        /// </summary>
        private delegate string LireEnteteDelegate(int colonne);

        /// <summary>Colonnes par défaut si l'en-tête n'est pas trouvé.</summary>
        private static readonly ColonnesImport ColonnesProchainControle =
            new ColonnesImport(dateEcheance: ColDateEcheance, immatriculation: ColImmatriculation, nom: ColNom, telFixe: ColTelFixe, telMobile: ColTelMobile);

        /// <summary>
        /// Zero-based column indexes; -1 marks a column whose header was not found, and the cell
        /// readers then return null or an empty string for it.
        /// </summary>
        private sealed class ColonnesImport
        {
            public int DateEcheance;
            public int Immatriculation;
            public int Nom;
            public int TelFixe;
            public int TelMobile;

            public ColonnesImport(int dateEcheance, int immatriculation, int nom, int telFixe, int telMobile)
            {
                DateEcheance = dateEcheance;
                Immatriculation = immatriculation;
                Nom = nom;
                TelFixe = telFixe;
                TelMobile = telMobile;
            }
        }

        /// <summary>
        /// A null, empty or nonexistent path returns a result with Erreur set and no rows instead
        /// of throwing.
        /// </summary>
        public ImportResult Importer(string cheminFichier)
        {
            if (string.IsNullOrEmpty(cheminFichier) || !File.Exists(cheminFichier))
            {
                return new ImportResult { Erreur = "Fichier introuvable : " + cheminFichier };
            }

            // The format is chosen by extension only, so any other extension (".xls", ".xlsm" or
            // none) goes to the binary reader and then to NPOI.
            bool estXlsx = cheminFichier.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);

            // Lecteur principal ExcelDataReader, repli sur NPOI si le résultat est moins riche.
            ImportResult resultatPrincipal = ImporterAvecExcelDataReader(cheminFichier, estXlsx);
            // For .xlsx NPOI is never tried; every .xls is read by NPOI too, so one that the
            // primary reader fails on, such as a renamed .xlsx, still imports.
            if (estXlsx)
            {
                return resultatPrincipal;
            }

            try
            {
                ImportResult resultatNpoi = ImporterAvecNpoi(cheminFichier);
                // Example: ExcelDataReader keeps 100 rows and ignores 20 (120 read), NPOI keeps
                // 118 and ignores 2 (120 read), and the tie goes to NPOI; if the first reader
                // failed, its zero or partial count lets any error-free NPOI result win.
                int lignesLuesPrincipal = resultatPrincipal.Lignes.Count + resultatPrincipal.LignesIgnorees;
                int lignesLuesNpoi = resultatNpoi.Lignes.Count + resultatNpoi.LignesIgnorees;
                if (resultatNpoi.ReussiSansErreur && lignesLuesNpoi >= lignesLuesPrincipal)
                {
                    return resultatNpoi;
                }
            }
            catch (Exception)
            {
                // NPOI indisponible ou fichier illisible par NPOI : on garde le résultat principal.
            }

            return resultatPrincipal;
        }

        #region Lecture via NPOI

        /// <summary>
        /// Sets no Erreur: any exception goes up to the catch in Importer. Only the first sheet is
        /// read.
        /// </summary>
        private ImportResult ImporterAvecNpoi(string cheminFichier)
        {
            ImportResult resultat = new ImportResult();

            using (FileStream flux = new FileStream(cheminFichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // WorkbookFactory picks the format from the file content, so both binary and OOXML
                // workbooks open here whatever their extension.
                IWorkbook classeur = WorkbookFactory.Create(flux);
                ISheet feuille = classeur.GetSheetAt(0);

                ColonnesImport colonnes = DeterminerColonnesNpoi(feuille);

                // NPOI row indexes are zero-based, so i + 1 is the row number shown in Excel; rows
                // missing from the sheet come back null and are skipped without being counted.
                for (int i = feuille.FirstRowNum; i <= feuille.LastRowNum; i++)
                {
                    IRow row = feuille.GetRow(i);
                    if (row == null) continue;

                    DateTime? dateEcheance = LireDateNpoi(LireCelluleNpoi(row, colonnes.DateEcheance));
                    string immatriculation = LireTexteNpoi(LireCelluleNpoi(row, colonnes.Immatriculation));

                    // Header and title rows fail the date parse and end up in LignesIgnorees.
                    if (dateEcheance == null || string.IsNullOrEmpty(immatriculation))
                    {
                        resultat.LignesIgnorees++;
                        continue;
                    }

                    resultat.Lignes.Add(new LigneVehicule
                    {
                        DateEcheance = dateEcheance.Value,
                        Immatriculation = immatriculation,
                        NomProprietaire = LireTexteNpoi(LireCelluleNpoi(row, colonnes.Nom)),
                        TelephoneFixe = LireTexteNpoi(LireCelluleNpoi(row, colonnes.TelFixe)),
                        TelephoneMobile = LireTexteNpoi(LireCelluleNpoi(row, colonnes.TelMobile)),
                        NumeroLigneExcel = i + 1
                    });
                }
            }

            return resultat;
        }

        /// <summary>Cherche les colonnes utiles par correspondance sur les en-têtes normalisés.</summary>
        private ColonnesImport DeterminerColonnesNpoi(ISheet sheet)
        {
            // Inclusive bound: at most 21 rows from the first physical row are checked for a
            // header.
            int ligneMax = Math.Min(sheet.LastRowNum, sheet.FirstRowNum + 20);
            for (int i = sheet.FirstRowNum; i <= ligneMax; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row == null) continue;

                // LastCellNum is one past the last cell index, so it serves directly as the column
                // count; a row with no cells gives -1 and the loop does nothing.
                ColonnesImport colonnes = DetecterColonnesExport(row.LastCellNum, delegate(int colonne)
                {
                    return LireTexteNpoi(LireCelluleNpoi(row, colonne));
                });
                if (colonnes != null) return colonnes;
            }

            return ColonnesProchainControle;
        }

        /// <summary>Lit une cellule NPOI ; renvoie null si la ligne n'a pas cette colonne (cellules absentes).</summary>
        private static ICell LireCelluleNpoi(IRow row, int colonne)
        {
            // Guards the -1 of an undetected column; GetCell returns null for a cell the row
            // doesn't have.
            if (row == null || colonne < 0) return null;
            return row.GetCell(colonne);
        }

        private DateTime? LireDateNpoi(ICell cell)
        {
            if (cell == null) return null;
            try
            {
                switch (cell.CellType)
                {
                    case CellType.Numeric:
                        // A number without a date format gives null here, whereas LireDateEdr
                        // converts any double, so the two readers can keep different rows.
                        return DateUtil.IsCellDateFormatted(cell) ? (DateTime?)cell.DateCellValue : null;
                    case CellType.String:
                        return TenterParseDate(NettoyerTexte(cell.StringCellValue));
                    case CellType.Formula:
                        // Only the cached formula result is used; nothing is recalculated.
                        if (cell.CachedFormulaResultType == CellType.Numeric && DateUtil.IsCellDateFormatted(cell))
                            return cell.DateCellValue;
                        if (cell.CachedFormulaResultType == CellType.String)
                            return TenterParseDate(NettoyerTexte(cell.StringCellValue));
                        return null;
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                // Any NPOI exception on an odd cell becomes "no date", so the row is counted as
                // ignored and the import continues.
                return null;
            }
        }

        private string LireTexteNpoi(ICell cell)
        {
            if (cell == null) return string.Empty;
            switch (cell.CellType)
            {
                case CellType.String:
                    return NettoyerTexte(cell.StringCellValue);
                case CellType.Numeric:
                    // Non-date numbers are rounded to a whole number with no separators: 612345678
                    // gives "612345678" and 12.6 gives "13"; a phone stored as a number has no
                    // leading zero to show.
                    return DateUtil.IsCellDateFormatted(cell)
                        ? cell.DateCellValue.ToString("dd/MM/yyyy")
                        : cell.NumericCellValue.ToString("0", CultureInfo.InvariantCulture);
                case CellType.Formula:
                    // If the cached result can't be read as text, the cell reads as empty.
                    try { return NettoyerTexte(cell.StringCellValue); }
                    catch (Exception) { return string.Empty; }
                case CellType.Boolean:
                    // Gives "True" or "False".
                    return cell.BooleanCellValue.ToString();
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Lecture via ExcelDataReader

        private ImportResult ImporterAvecExcelDataReader(string cheminFichier, bool estXlsx)
        {
            ImportResult resultat = new ImportResult();
            try
            {
                // FileShare.ReadWrite lets the file open while another program still has it open
                // for writing.
                using (FileStream flux = new FileStream(cheminFichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (IExcelDataReader lecteur = estXlsx
                    ? ExcelReaderFactory.CreateOpenXmlReader(flux)
                    : ExcelReaderFactory.CreateBinaryReader(flux))
                {
                    // All sheets are loaded, but only Tables[0] is used.
                    DataSet ensemble = lecteur.AsDataSet();
                    // The only Erreur set here without an exception.
                    if (ensemble.Tables.Count == 0)
                    {
                        resultat.Erreur = "Le fichier Excel ne contient aucune feuille.";
                        return resultat;
                    }

                    DataTable feuille = ensemble.Tables[0];
                    int nbColonnes = feuille.Columns.Count;

                    // Columns are found before the loop, and the header rows still pass through
                    // the loop, where they are counted as ignored.
                    ColonnesImport colonnes = DeterminerColonnesEdr(feuille);

                    // Unlike the NPOI path, every table row, blank ones included, is either kept
                    // or counted.
                    for (int i = 0; i < feuille.Rows.Count; i++)
                    {
                        DataRow ligne = feuille.Rows[i];
                        DateTime? dateEcheance = LireDateEdr(ligne, nbColonnes, colonnes.DateEcheance);
                        string immatriculation = LireTexteEdr(ligne, nbColonnes, colonnes.Immatriculation);

                        if (dateEcheance == null || string.IsNullOrEmpty(immatriculation))
                        {
                            resultat.LignesIgnorees++;
                            continue;
                        }

                        resultat.Lignes.Add(new LigneVehicule
                        {
                            DateEcheance = dateEcheance.Value,
                            Immatriculation = immatriculation,
                            NomProprietaire = LireTexteEdr(ligne, nbColonnes, colonnes.Nom),
                            TelephoneFixe = LireTexteEdr(ligne, nbColonnes, colonnes.TelFixe),
                            TelephoneMobile = LireTexteEdr(ligne, nbColonnes, colonnes.TelMobile),
                            NumeroLigneExcel = i + 1
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in Lignes alongside the error.
                resultat.Erreur = "Impossible de lire le fichier Excel : " + ex.Message;
            }
            return resultat;
        }

        private ColonnesImport DeterminerColonnesEdr(DataTable feuille)
        {
            // At most the first 20 table rows (indexes 0 to 19) are checked for a header.
            int ligneMax = Math.Min(feuille.Rows.Count, 20);
            for (int i = 0; i < ligneMax; i++)
            {
                DataRow row = feuille.Rows[i];
                ColonnesImport c = DetecterColonnesExport(feuille.Columns.Count, delegate(int colonne)
                {
                    return LireTexteEdr(row, feuille.Columns.Count, colonne);
                });
                if (c != null) return c;
            }

            return ColonnesProchainControle;
        }

        /// <summary>Détection partagée NPOI / ExcelDataReader (en-têtes ALL_DOSSIER de l'export externe).</summary>
        private ColonnesImport DetecterColonnesExport(int nombreColonnes, LireEnteteDelegate lireEntete)
        {
            int dateEcheance = -1, immatriculation = -1, nom = -1, telFixe = -1, telMobile = -1;
            for (int i = 0; i < nombreColonnes; i++)
            {
                string entete = NormaliserEntete(lireEntete(i));
                // StartsWith because that header goes on after its first words; for any field, a
                // later matching column overwrites an earlier one, so with duplicate headers the
                // rightmost wins.
                if (entete.StartsWith("prochaincontr")) dateEcheance = i;
                else if (entete == "vehicule" || entete == "vhicule") immatriculation = i;
                else if (entete == "nomcontact") nom = i;
                else if (entete == "fixe") telFixe = i;
                else if (entete == "mobile") telMobile = i;
            }

            // Name and phones are optional and stay -1; null tells the caller to try the next row.
            if (dateEcheance < 0 || immatriculation < 0) return null;
            return new ColonnesImport(dateEcheance, immatriculation, nom, telFixe, telMobile);
        }

        /// <summary>
        /// En-tête en minuscules, sans espaces ni accents, pour comparer "Prochain contr 01/01/2026".
        /// Sans accent ni ligature : "véhicule"/"vehicule" -> "vehicule", "vhicule" -> "vhicule".
        /// </summary>
        private static string NormaliserEntete(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return string.Empty;
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // mark is dropped below; "Tél. mobile" becomes "telmobile", which is not equal to
            // "mobile", so such a header is not matched.
            string decompose = texte.Normalize(System.Text.NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(decompose.Length);
            for (int i = 0; i < decompose.Length; i++)
            {
                char c = decompose[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        private DateTime? LireDateEdr(DataRow ligne, int nbColonnes, int colonne)
        {
            // The index is checked against the table width because an undetected column is -1 and
            // the fixed default positions may exceed a narrow sheet.
            if (colonne < 0 || colonne >= nbColonnes) return null;
            object valeur = ligne[colonne];
            if (valeur == null || valeur == DBNull.Value) return null;

            // ExcelDataReader already returns DateTime for cells with a date format.
            if (valeur is DateTime) return (DateTime)valeur;
            if (valeur is double)
            {
                // Any other double is read as an OLE Automation serial day counted from
                // 30/12/1899, so 1.5 gives 31/12/1899 12:00; out-of-range values throw
                // ArgumentException and give null.
                try { return DateTime.FromOADate((double)valeur); }
                catch (ArgumentException) { return null; }
            }
            return TenterParseDate(NettoyerTexte(valeur.ToString()));
        }

        private string LireTexteEdr(DataRow ligne, int nbColonnes, int colonne)
        {
            if (colonne < 0 || colonne >= nbColonnes) return string.Empty;
            object valeur = ligne[colonne];
            if (valeur == null || valeur == DBNull.Value) return string.Empty;
            // Dates are formatted dd/MM/yyyy, as LireTexteNpoi formats them.
            if (valeur is DateTime) return ((DateTime)valeur).ToString("dd/MM/yyyy");
            return NettoyerTexte(valeur.ToString());
        }

        #endregion

        #region Nettoyage / dates

        /// <summary>
        /// Certaines cellules contiennent un retour chariot suivi d'espaces après le texte utile.
        /// On coupe au premier caractère de contrôle, puis on retire les caractères
        /// qui ne sont ni lettres ni chiffres en fin de texte, et les espaces extérieurs.
        /// </summary>
        private string NettoyerTexte(string valeur)
        {
            // Null becomes empty, so callers never receive null.
            if (string.IsNullOrEmpty(valeur)) return string.Empty;

            StringBuilder sb = new StringBuilder(valeur.Length);
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                // Everything from the first control character on is dropped: "AB-123-CD\r\n   x"
                // keeps "AB-123-CD", and a cell starting with a line break becomes empty.
                if (c < 32) break; // \r \n \t et tous les contrôles : on coupe net
                sb.Append(c);
            }

            string resultat = sb.ToString().TrimEnd();

            int longueur = resultat.Length;
            // Trailing characters that are neither letters nor digits are removed: "Dupont ."
            // gives "Dupont" and "--" gives an empty string; "06 12 34 56 78" is unchanged.
            while (longueur > 0 && !char.IsLetterOrDigit(resultat[longueur - 1]))
            {
                longueur--;
            }

            // The final Trim also removes leading whitespace.
            return resultat.Substring(0, longueur).Trim();
        }

        private DateTime? TenterParseDate(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return null;
            texte = texte.Trim();
            if (texte.Length == 0) return null;

            DateTime date;
            // Exact formats are tried first, day before month: "5/3/2026" fails "dd/MM/yyyy"
            // because dd needs two digits, then matches "d/M/yyyy" as 5 March.
            string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(texte, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            // The fallback uses the invariant culture, which reads month first: "03/05/2026 10:00"
            // fits no exact format and parses as 5 March at 10:00.
            if (DateTime.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }

        #endregion
    }
}
