// Stand-in for the ExcelDataReader.DataSet package, which is not served here: only the
// AsDataSet() extension that ExcelImportService calls, read through the served reader.
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// One DataTable per sheet and one row per Read(), the header row included; the table is
        /// as wide as its widest row and empty cells are DBNull.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader lecteur)
        {
            DataSet ensemble = new DataSet();
            do
            {
                DataTable feuille = new DataTable(lecteur.Name);
                while (lecteur.Read())
                {
                    while (feuille.Columns.Count < lecteur.FieldCount)
                    {
                        feuille.Columns.Add(null, typeof(object));
                    }

                    object[] valeurs = new object[feuille.Columns.Count];
                    for (int i = 0; i < valeurs.Length; i++)
                    {
                        object valeur = i < lecteur.FieldCount ? lecteur.GetValue(i) : null;
                        valeurs[i] = valeur ?? DBNull.Value;
                    }
                    feuille.Rows.Add(valeurs);
                }
                ensemble.Tables.Add(feuille);
            }
            while (lecteur.NextResult());

            return ensemble;
        }
    }
}
