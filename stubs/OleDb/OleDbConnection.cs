// Stand-in for System.Data.OleDb.OleDbConnection with the Jet (.xls) and ACE (.xlsx) Excel
// providers, which Mono lacks outside Windows. The workbook named by Data Source is read and
// written with NPOI; each sheet is a table [Name$] whose first row holds the column names, and the
// SQL runs at SQLite over the sheets' rows. Compiled into lorvinix.Data only outside Windows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace System.Data.OleDb
{
    internal class OleDbConnection : IDisposable
    {
        // A date column: its values are kept as ISO text, and compared and ordered as dates.
        internal const string DateType = "DATETIME COLLATE ExcelDate";

        private string _file;
        private IWorkbook _workbook;
        private ICellStyle _dateStyle;

        public string ConnectionString { get; set; }

        internal SqliteConnection Db { get; private set; }

        /// <summary>
        /// Loads the workbook's sheets as tables; a file that does not exist yet starts empty.
        /// </summary>
        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            _file = (string)builder["Data Source"];
            Db = new SqliteConnection("Data Source=:memory:");
            Db.Open();
            if (!File.Exists(_file))
            {
                _workbook = _file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
                return;
            }
            using (var stream = File.OpenRead(_file))
            {
                _workbook = WorkbookFactory.Create(stream);
            }
            for (int i = 0; i < _workbook.NumberOfSheets; i++)
            {
                Load(_workbook.GetSheetAt(i));
            }
        }

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(ExcelDate));
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand { Connection = this };
        }

        /// <summary>
        /// Only the "Tables" collection: one row per sheet, TABLE_NAME as the provider gives it ("Name$"),
        /// quoted when the name holds other characters than letters, digits and '_' ("'My Sheet$'").
        /// </summary>
        public DataTable GetSchema(string collectionName)
        {
            var tables = new DataTable(collectionName);
            tables.Columns.Add("TABLE_NAME");
            tables.Columns.Add("TABLE_TYPE");
            foreach (string name in TableNames())
            {
                tables.Rows.Add(name.TrimEnd('$').All(c => char.IsLetterOrDigit(c) || c == '_') ? name : "'" + name + "'", "TABLE");
            }
            return tables;
        }

        public void Close()
        {
            if (Db != null)
            {
                Db.Dispose();
                Db = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        internal SqliteCommand Command(string sql)
        {
            return new SqliteCommand(sql, Db);
        }

        /// <summary>
        /// Writes the table named back to its sheet, and the workbook to its file; the other sheets
        /// stay as they were. Formato's date literals in a date column become dates first.
        /// </summary>
        internal void Save(string table)
        {
            var dateColumns = new List<string>();
            using (var reader = Command("PRAGMA table_info([" + table + "])").ExecuteReader())
            {
                while (reader.Read()) if (reader.GetString(2) == "DATETIME") dateColumns.Add("[" + reader.GetString(1) + "]");
            }
            foreach (string c in dateColumns)
            {
                using (var toIso = Command("UPDATE [" + table + "] SET " + c + " = substr(" + c + ", 7, 4) || '-' || substr(" + c + ", 4, 2) || '-' || substr(" + c + ", 1, 2) || substr(" + c + ", 11)"
                    + " WHERE " + c + " GLOB '[0-9][0-9]/[0-9][0-9]/[0-9][0-9][0-9][0-9] [0-9][0-9]:[0-9][0-9]:[0-9][0-9]'"))
                {
                    toIso.ExecuteNonQuery();
                }
            }

            if (_dateStyle == null)
            {
                _dateStyle = _workbook.CreateCellStyle();
                _dateStyle.DataFormat = _workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");
            }
            string sheetName = table.TrimEnd('$');
            ISheet sheet = _workbook.GetSheet(sheetName) ?? _workbook.CreateSheet(sheetName);
            for (int i = sheet.LastRowNum; i >= 0; i--)
            {
                IRow old = sheet.GetRow(i);
                if (old != null) sheet.RemoveRow(old);
            }
            using (var reader = Command("SELECT * FROM [" + table + "]").ExecuteReader())
            {
                IRow header = sheet.CreateRow(0);
                for (int c = 0; c < reader.FieldCount; c++)
                {
                    header.CreateCell(c).SetCellValue(reader.GetName(c));
                }
                for (int r = 1; reader.Read(); r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < reader.FieldCount; c++)
                    {
                        object value = reader.IsDBNull(c) ? null : reader.GetValue(c);
                        if (value == null) continue;
                        ICell cell = row.CreateCell(c);
                        if (value is string) cell.SetCellValue((string)value);
                        else if (value is bool) cell.SetCellValue((bool)value);
                        else if (value is DateTime) { cell.SetCellValue((DateTime)value); cell.CellStyle = _dateStyle; }
                        else cell.SetCellValue(Convert.ToDouble(value));
                    }
                }
            }
            using (var stream = File.Create(_file))
            {
                _workbook.Write(stream);
            }
        }

        private List<string> TableNames()
        {
            var names = new List<string>();
            using (var reader = Command("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid").ExecuteReader())
            {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            return names;
        }

        /// <summary>
        /// A sheet becomes a table; a column whose cells are all numbers, all dates or all booleans
        /// gets that type, as the provider guesses it, and any other column is text.
        /// </summary>
        private void Load(ISheet sheet)
        {
            IRow header = sheet.GetRow(sheet.FirstRowNum);
            if (header == null || header.LastCellNum <= 0) return;
            int width = header.LastCellNum;
            var names = Enumerable.Range(0, width).Select(c => header.GetCell(c) == null || header.GetCell(c).ToString() == string.Empty ? "F" + (c + 1) : header.GetCell(c).ToString()).ToList();
            var rows = new List<object[]>();
            for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                rows.Add(Enumerable.Range(0, width).Select(c => ValueOf(row.GetCell(c))).ToArray());
            }
            var types = Enumerable.Range(0, width).Select(c =>
            {
                var values = rows.Select(v => v[c]).Where(v => v != null).ToList();
                if (values.Count > 0 && values.All(v => v is double)) return "DOUBLE";
                if (values.Count > 0 && values.All(v => v is DateTime)) return DateType;
                if (values.Count > 0 && values.All(v => v is bool)) return "BOOLEAN";
                return "TEXT";
            }).ToList();

            string table = "[" + sheet.SheetName + "$]";
            using (var create = Command("CREATE TABLE " + table + " (" + string.Join(", ", names.Select((n, c) => "[" + n + "] " + types[c])) + ")"))
            {
                create.ExecuteNonQuery();
            }
            foreach (object[] values in rows)
            {
                using (var insert = Command("INSERT INTO " + table + " VALUES (" + string.Join(", ", names.Select((n, c) => "@p" + c)) + ")"))
                {
                    for (int c = 0; c < width; c++)
                    {
                        insert.Parameters.AddWithValue("@p" + c, values[c] ?? DBNull.Value);
                    }
                    insert.ExecuteNonQuery();
                }
            }
        }

        private static object ValueOf(ICell cell)
        {
            if (cell == null) return null;
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    return DateUtil.IsCellDateFormatted(cell) ? (object)cell.DateCellValue : cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue == string.Empty ? null : cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Compares two values of a date column as dates, whether ISO text or Formato's
    /// 'dd/MM/yyyy HH:mm:ss', and any other text as text.
    /// </summary>
    [SqliteFunction(Name = "ExcelDate", FuncType = FunctionType.Collation)]
    internal class ExcelDate : SqliteFunction
    {
        public override int Compare(string x, string y)
        {
            DateTime a, b;
            return ToDate(x, out a) && ToDate(y, out b) ? a.CompareTo(b) : string.CompareOrdinal(x, y);
        }

        private static bool ToDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
