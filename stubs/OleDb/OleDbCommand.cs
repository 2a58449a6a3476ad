// Stand-in for System.Data.OleDb.OleDbCommand with the Excel providers (see OleDbConnection.cs):
// the SQL runs at SQLite over the workbook's sheets, and a change is written back to the file.
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal class OleDbCommand : IDisposable
    {
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+(?:\[([^\]]+)\]|(\w+))\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Target = new Regex(@"^\s*(?:INSERT\s+INTO|UPDATE|CREATE\s+TABLE)\s+\[([^\]]+)\]", RegexOptions.IgnoreCase);
        private static readonly Regex Date = new Regex(@"^(?:DATE|DATETIME|TIME)\b", RegexOptions.IgnoreCase);
        private static readonly Regex Numeric = new Regex(@"INT|LONG|DOUBLE|SINGLE|FLOAT|REAL|CURRENCY|MONEY|DEC|NUMERIC|BYTE|SHORT|COUNTER|BIT|BOOL|YESNO", RegexOptions.IgnoreCase);

        public OleDbConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }

        public int ExecuteNonQuery()
        {
            int count;
            string sql = Translate(CommandText);
            using (var command = Connection.Command(sql))
            {
                count = command.ExecuteNonQuery();
            }
            Connection.Save(Target.Match(sql).Groups[1].Value);
            return count;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Connection.Command(CommandText).ExecuteReader());
        }

        /// <summary>
        /// Cancel does nothing in this stub, while System.Data.OleDb's Cancel tries to stop the
        /// running command.
        /// </summary>
        public void Cancel()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// CREATE TABLE Name makes the sheet Name, that is the table [Name$]; a cell holds a date, a
        /// number or text, so each column is one of them.
        /// </summary>
        private static string Translate(string sql)
        {
            Match create = CreateTable.Match(sql);
            if (!create.Success) return sql;

            var columns = new StringBuilder();
            int depth = 0, start = 0;
            string list = create.Groups[3].Value + ",";
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '(') depth++;
                if (list[i] == ')') depth--;
                if (list[i] != ',' || depth > 0) continue;
                string[] parts = list.Substring(start, i - start).Trim().Split(new[] { ' ' }, 2);
                columns.Append(columns.Length > 0 ? ", " : string.Empty).Append(parts[0])
                       .Append(parts.Length < 2 ? " TEXT" : Date.IsMatch(parts[1]) ? " " + OleDbConnection.DateType : Numeric.IsMatch(parts[1]) ? " DOUBLE" : " TEXT");
                start = i + 1;
            }
            string name = create.Groups[1].Success ? create.Groups[1].Value : create.Groups[2].Value;
            return "CREATE TABLE [" + name + "$] (" + columns + ")";
        }
    }

    internal class OleDbDataReader
    {
        private readonly IDataReader _reader;

        internal OleDbDataReader(IDataReader reader)
        {
            _reader = reader;
        }

        public object this[string name]
        {
            get { return _reader[name]; }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public void Close()
        {
            _reader.Close();
        }
    }

    internal class OleDbDataAdapter
    {
        private readonly OleDbCommand _command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            _command = command;
        }

        /// <summary>
        /// This stub returns the table's total row count, while the library's Fill returns only the
        /// rows it added or refreshed.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            using (var reader = _command.Connection.Command(_command.CommandText).ExecuteReader())
            {
                dataTable.Load(reader);
            }
            return dataTable.Rows.Count;
        }
    }
}
