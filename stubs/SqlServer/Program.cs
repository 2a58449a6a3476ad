// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1 at the port given,
// speaks the TDS that Mono's System.Data.SqlClient sends, and hands the SQL to SQLite: one database
// file (<name>.db) per Initial Catalog, in the folder given.
// Usage: mono SqlServerStandIn.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Accepts clients on the loopback port and serves each on its own background thread as a
    /// Session, which reads TDS messages, answers prelogin, login, SQL batches, RPC calls and
    /// transaction requests, and sends each reply as one message cut into packets of the negotiated
    /// size. Login opens the SQLite file named after the requested catalog. SQL then passes through
    /// Translate and PrepareCatalog before SQLite runs it, and each result set is buffered and
    /// typed before it is written.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            Directory.CreateDirectory(args[1]);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
            }
        }
    }

    internal class Session
    {
        private const string Procedures = "__procedures";
        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _folder;
        private SqliteConnection _db;
        private string _database;
        private int _packetSize = 4096;
        private long _transactionId;
        private bool _inTransaction;

        public Session(TcpClient client, string folder)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte status;
                byte[] payload;
                while (ReadMessage(out type, out status, out payload))
                {
                    // Only an open transaction is rolled back on the reset-connection bit, while
                    // SQL Server also clears the rest of the session, such as temporary tables and
                    // SET options.
                    if ((status & 0x08) != 0)
                    {
                        EndTransaction("ROLLBACK");
                    }
                    var reply = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: Prelogin(reply); break;
                        case 0x10: Login(new TdsReader(payload), reply); break;
                        case 0x01: Batch(new TdsReader(payload), reply); break;
                        case 0x03: Rpc(new TdsReader(payload), reply); break;
                        case 0x0E: TransactionManager(new TdsReader(payload), reply); break;
                        case 0x06: reply.WriteDone(TdsWriter.Done, TdsWriter.DoneAttention, 0); break;
                        default: reply.WriteError("Unsupported request."); reply.WriteDone(TdsWriter.Done, TdsWriter.DoneError, 0); break;
                    }
                    Send(0x04, reply.ToArray());
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                if (_db != null) _db.Dispose();
                _client.Close();
            }
        }

        #region Packets

        private bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            var data = new MemoryStream();
            type = status = 0;
            payload = null;
            while (true)
            {
                byte[] header = ReadExact(8);
                if (header == null) return false;
                type = header[0];
                status |= header[1];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExact(length - 8);
                if (body == null) return false;
                data.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            payload = data.ToArray();
            return true;
        }

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte type, byte[] data)
        {
            int max = _packetSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(max, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        #endregion

        #region Requests

        private void Prelogin(TdsWriter reply)
        {
            // Options: version, encryption (not supported), instance, thread id, MARS; then their data.
            byte[] data = { 9, 0, 0x05, 0x77, 0, 0, 0x02, 0, 0, 0, 0, 0 };
            var options = new[] { new byte[] { 0, 6 }, new byte[] { 1, 1 }, new byte[] { 2, 1 }, new byte[] { 3, 4 } };
            int offset = options.Length * 5 + 1;
            foreach (byte[] option in options)
            {
                reply.Write(option[0]);
                reply.Write((byte)(offset >> 8));
                reply.Write((byte)offset);
                reply.Write((byte)0);
                reply.Write(option[1]);
                offset += option[1];
            }
            reply.Write((byte)0xFF);
            reply.Write(data, 0, 12);
        }

        private void Login(TdsReader request, TdsWriter reply)
        {
            request.BaseStream.Position = 8;
            int packetSize = request.ReadInt32();
            request.BaseStream.Position = 68;
            int databaseOffset = request.ReadUInt16();
            int databaseLength = request.ReadUInt16();
            request.BaseStream.Position = databaseOffset;
            // User name and password are never read, so any login succeeds. A catalog with no file
            // gets a new empty one, where SQL Server rejects the login.
            _database = databaseLength == 0 ? "master" : request.ReadUnicode(databaseLength);
            _db = new SqliteConnection("Data Source=" + Path.Combine(_folder, _database + ".db") + ";Journal Mode=Wal");
            _db.Open();
            Exec("PRAGMA busy_timeout=10000");
            Exec("PRAGMA journal_mode=WAL");
            reply.WriteLoginAck(_database, packetSize);
            reply.WriteDone(TdsWriter.Done, 0, 0);
            _packetSize = packetSize;
        }

        private void Batch(TdsReader request, TdsWriter reply)
        {
            request.SkipAllHeaders();
            string sql = request.ReadUnicode((int)(request.BaseStream.Length - request.BaseStream.Position) / 2);
            Run(reply, TdsWriter.Done, () => Execute(sql, new Dictionary<string, object>(), reply, TdsWriter.Done));
        }

        private void Rpc(TdsReader request, TdsWriter reply)
        {
            request.SkipAllHeaders();
            ushort nameLength = request.ReadUInt16();
            // An RPC called by any procedure id but 10 gets the name "?" and fails as not found,
            // while SQL Server also runs its other numbered procedures.
            string name = nameLength == 0xFFFF ? (request.ReadUInt16() == 10 ? "sp_executesql" : "?") : request.ReadUnicode(nameLength);
            request.ReadUInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (!request.AtEnd)
            {
                string parameterName = request.ReadBVarChar();
                request.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(parameterName, request.ReadTypedValue()));
            }

            Run(reply, TdsWriter.DoneProc, () =>
            {
                string sql;
                IEnumerable<KeyValuePair<string, object>> values = parameters;
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    sql = (string)parameters[0].Value;
                    // The declaration list is skipped unread, so parameters bind by the client's
                    // names without SQL Server's check against the declared types.
                    values = parameters.Skip(2);
                }
                else
                {
                    string procedure = ProcedureName(name);
                    sql = TableExists(Procedures)
                        ? (string)Scalar("SELECT body FROM " + Procedures + " WHERE name = @name", procedure)
                        : null;
                    if (sql == null) throw new Exception("Could not find stored procedure '" + procedure + "'.");
                }
                long count = Execute(sql, values.ToDictionary(p => p.Key, p => p.Value), reply, TdsWriter.DoneInProc);
                // The return status is always 0 and no output parameter is sent back, where SQL
                // Server returns the procedure's RETURN value and OUTPUT values.
                reply.WriteReturnStatus(0);
                return count;
            });
        }

        private void TransactionManager(TdsReader request, TdsWriter reply)
        {
            request.SkipAllHeaders();
            ushort kind = request.ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes(_transactionId);
            switch (kind)
            {
                case 5: // begin
                    Exec("BEGIN");
                    _inTransaction = true;
                    descriptor = BitConverter.GetBytes(++_transactionId);
                    reply.WriteEnvChange(8, descriptor, new byte[0]);
                    break;
                case 7: // commit
                    EndTransaction("COMMIT");
                    reply.WriteEnvChange(9, new byte[0], descriptor);
                    break;
                case 8: // rollback
                    EndTransaction("ROLLBACK");
                    reply.WriteEnvChange(10, new byte[0], descriptor);
                    break;
            }
            reply.WriteDone(TdsWriter.Done, 0, 0);
        }

        /// <summary>
        /// Runs one request, and reports a failure as SQL Server does: an ERROR token and a DONE
        /// with its error bit.
        /// </summary>
        private void Run(TdsWriter reply, byte doneToken, Func<long> work)
        {
            try
            {
                long count = work();
                // One DONE carries the count of the whole batch or procedure, where SQL Server
                // counts each statement in a token of its own.
                reply.WriteDone(doneToken, count >= 0 ? TdsWriter.DoneCount : (ushort)0, Math.Max(count, 0));
            }
            catch (Exception ex)
            {
                // Every failure goes out as error 50000, severity 16, with SQLite's message in
                // place of SQL Server's own number and text.
                reply.WriteError(ex.Message);
                reply.WriteDone(doneToken, TdsWriter.DoneError, 0);
            }
        }

        #endregion

        #region SQL

        /// <summary>
        /// Runs T-SQL at SQLite and writes its result sets; gives the rows changed, or -1.
        /// </summary>
        private long Execute(string sql, Dictionary<string, object> parameters, TdsWriter reply, byte doneToken)
        {
            // A procedure is only stored as text. Its parameter list is dropped, its body is not
            // checked until it is called, and an existing one is replaced, where SQL Server checks
            // the syntax at creation and refuses a name already taken.
            Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)(.*?)\bAS\b(.*)$", Options);
            if (procedure.Success)
            {
                Exec("CREATE TABLE IF NOT EXISTS " + Procedures + " (name TEXT PRIMARY KEY, body TEXT)");
                Scalar("INSERT OR REPLACE INTO " + Procedures + " (name, body) VALUES (@name, @body)", ProcedureName(procedure.Groups[1].Value), procedure.Groups[3].Value);
                return -1;
            }
            // @@DBTS is answered only when it is the whole batch, and it counts statements that
            // change rows, kept in user_version, rather than rowversion values.
            if (Regex.IsMatch(sql, @"^\s*SELECT\s+@@DBTS\s*;?\s*$", Options))
            {
                byte[] value = BitConverter.GetBytes(Convert.ToInt64(Scalar("PRAGMA user_version")));
                Array.Reverse(value);
                var column = new[] { new Column { Type = ColumnType.Binary8 } };
                reply.WriteColumns(column);
                reply.WriteRow(column, new object[] { value });
                reply.WriteDone(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, 1, TdsWriter.Select);
                return -1;
            }

            sql = Translate(sql);
            PrepareCatalog(sql);
            using (var command = new SqliteCommand(sql, _db))
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                // SQLite's own count repeats the last change after a statement that changes none,
                // so the rows changed are told by its running total; only INSERT, UPDATE and DELETE
                // report them, as SQL Server does.
                long before = Convert.ToInt64(Scalar("SELECT total_changes()"));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResultSet(reader, reply, doneToken);
                        }
                    }
                    while (reader.NextResult());
                }
                long changed = Convert.ToInt64(Scalar("SELECT total_changes()")) - before;
                if (changed > 0)
                {
                    // @@DBTS grows with each change: it is kept in the database's user_version.
                    Exec("PRAGMA user_version = " + (Convert.ToInt64(Scalar("PRAGMA user_version")) + 1));
                }
                return Regex.IsMatch(sql, @"(?:^|;)\s*(?:INSERT|UPDATE|DELETE)\b", Options) ? changed : -1;
            }
        }

        private static void WriteResultSet(SqliteDataReader reader, TdsWriter reply, byte doneToken)
        {
            var columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(new Column { Name = reader.GetName(i) });
                DeclaredType(columns[i], reader.GetDataTypeName(i));
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(values);
            }
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Name == null) ValueType(columns[i], rows.Select(r => r[i]).Where(v => v != null).ToList());
            }
            reply.WriteColumns(columns);
            foreach (object[] row in rows)
            {
                reply.WriteRow(columns, row);
            }
            reply.WriteDone(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, rows.Count, TdsWriter.Select);
        }

        /// <summary>
        /// The SQL Server type of a column declared in SQLite; an expression keeps its name null
        /// here so that its values decide.
        /// </summary>
        private static void DeclaredType(Column column, string declared)
        {
            string name = column.Name;
            column.Name = null;
            string type = (declared ?? string.Empty).ToUpperInvariant();
            Match scale = Regex.Match(type, @"\(\s*\d+\s*,\s*(\d+)\s*\)");
            if (type.Contains("BIGINT")) column.Type = ColumnType.BigInt;
            else if (type.Contains("SMALLINT")) column.Type = ColumnType.SmallInt;
            else if (type.Contains("TINYINT")) column.Type = ColumnType.TinyInt;
            else if (type.Contains("INT")) column.Type = ColumnType.Int;
            else if (type.Contains("BIT") || type.Contains("BOOL")) column.Type = ColumnType.Bit;
            else if (type.Contains("DEC") || type.Contains("NUMERIC") || type.Contains("MONEY")) { column.Type = ColumnType.Decimal; column.Scale = (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : type.Contains("MONEY") ? 4 : 0); }
            else if (type.Contains("FLOAT") || type.Contains("REAL") || type.Contains("DOUBLE")) column.Type = ColumnType.Float;
            else if (type.Contains("DATE") || type.Contains("TIME")) column.Type = ColumnType.DateTime;
            else if (type.Contains("CHAR") || type.Contains("TEXT") || type.Contains("CLOB")) column.Type = ColumnType.NVarChar;
            else if (type.Contains("BIN") || type.Contains("BLOB") || type.Contains("IMAGE")) column.Type = ColumnType.VarBinary;
            else return;
            column.Name = name;
        }

        private static void ValueType(Column column, List<object> values)
        {
            column.Name = column.Name ?? string.Empty;
            if (values.Count == 0 || values.Any(v => v is string)) column.Type = ColumnType.NVarChar;
            else if (values.Any(v => v is byte[])) column.Type = ColumnType.VarBinary;
            else if (values.Any(v => v is decimal)) { column.Type = ColumnType.Decimal; column.Scale = (byte)values.Max(v => (decimal.GetBits(Convert.ToDecimal(v))[3] >> 16) & 0xFF); }
            else if (values.Any(v => v is double || v is float)) column.Type = ColumnType.Float;
            else if (values.Any(v => v is DateTime)) column.Type = ColumnType.DateTime;
            else if (values.All(v => v is bool)) column.Type = ColumnType.Bit;
            else column.Type = values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? ColumnType.Int : ColumnType.BigInt;
        }

        /// <summary>
        /// T-SQL that SQLite lacks, written in SQLite's words.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", Options);
            // IDENTITY's seed and increment are dropped, so keys start at 1 and step by 1. Like
            // the other rewrites, this one also changes matching text inside string literals.
            sql = Regex.Replace(sql, @"\b(?:BIG)?INT(?:EGER)?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(?:\s+NOT\s+NULL|\s+PRIMARY\s+KEY)*", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            sql = Regex.Replace(sql, @"(?:\[dbo\]|\bdbo)\.", string.Empty, Options);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"\bmaster\.\.sysdatabases\b", "temp.sysdatabases", Options);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS)\b", "temp.INFORMATION_SCHEMA_$1", Options);

            // TOP n becomes a LIMIT at the end of its own SELECT (before the parenthesis that closes it).
            Regex top = new Regex(@"\bSELECT\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", Options);
            Match match;
            while ((match = top.Match(sql)).Success)
            {
                string count = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                int end = match.Index + match.Length;
                int depth = 0;
                bool quoted = false;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'') quoted = !quoted;
                    if (quoted) continue;
                    if (c == '(') depth++;
                    if (c == ')' && --depth < 0) break;
                    if (c == ';' && depth == 0) break;
                }
                sql = sql.Substring(0, match.Index) + "SELECT" + sql.Substring(match.Index + match.Length, end - match.Index - match.Length)
                    + " LIMIT " + count + " " + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// Fills the catalog views that SqlConnection.GetSchema reads, from the database files and
        /// SQLite's own catalog.
        /// </summary>
        private void PrepareCatalog(string sql)
        {
            if (sql.Contains("temp.sysdatabases"))
            {
                Exec("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name NVARCHAR(128), dbid INT, crdate DATETIME)");
                Exec("DELETE FROM temp.sysdatabases");
                int id = 0;
                // Only the .db files in the folder are listed, numbered from 1 in name order with
                // their file creation times, while SQL Server also lists its system databases
                // under fixed ids.
                foreach (string file in Directory.GetFiles(_folder, "*.db").OrderBy(f => f))
                {
                    Scalar("INSERT INTO temp.sysdatabases VALUES (@name, @id, @date)", Path.GetFileNameWithoutExtension(file), ++id, File.GetCreationTime(file));
                }
            }
            if (sql.Contains("temp.INFORMATION_SCHEMA_TABLES") || sql.Contains("temp.INFORMATION_SCHEMA_COLUMNS"))
            {
                Exec("CREATE TEMP TABLE IF NOT EXISTS INFORMATION_SCHEMA_TABLES (TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), TABLE_TYPE NVARCHAR(16))");
                Exec("CREATE TEMP TABLE IF NOT EXISTS INFORMATION_SCHEMA_COLUMNS (TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), COLUMN_NAME NVARCHAR(128), ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR(4000), IS_NULLABLE NVARCHAR(3), DATA_TYPE NVARCHAR(128), CHARACTER_MAXIMUM_LENGTH INT, CHARACTER_OCTET_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_PRECISION_RADIX SMALLINT, NUMERIC_SCALE INT, DATETIME_PRECISION SMALLINT, CHARACTER_SET_CATALOG NVARCHAR(128), CHARACTER_SET_SCHEMA NVARCHAR(128), CHARACTER_SET_NAME NVARCHAR(128), COLLATION_CATALOG NVARCHAR(128))");
                Exec("DELETE FROM temp.INFORMATION_SCHEMA_TABLES");
                Exec("DELETE FROM temp.INFORMATION_SCHEMA_COLUMNS");
                var tables = new List<string[]>();
                using (var command = new SqliteCommand("SELECT name, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' ORDER BY name", _db))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) tables.Add(new[] { reader.GetString(0), reader.GetString(1) });
                }
                foreach (string[] table in tables)
                {
                    // Every table is put in schema dbo, and only the columns named in the insert
                    // below are filled, so the other INFORMATION_SCHEMA.COLUMNS fields stay null.
                    Scalar("INSERT INTO temp.INFORMATION_SCHEMA_TABLES VALUES (@catalog, 'dbo', @name, @type)", _database, table[0], table[1] == "view" ? "VIEW" : "BASE TABLE");
                    using (var command = new SqliteCommand("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@table)", _db))
                    {
                        command.Parameters.AddWithValue("@table", table[0]);
                        var columns = new List<object[]>();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read()) columns.Add(new object[] { reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.IsDBNull(4) ? null : reader.GetValue(4), reader.GetInt64(5) });
                        }
                        foreach (object[] c in columns)
                        {
                            string declared = ((string)c[2]).ToLowerInvariant();
                            Match length = Regex.Match(declared, @"\(\s*(\d+|max)\s*\)");
                            Scalar("INSERT INTO temp.INFORMATION_SCHEMA_COLUMNS (TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH) VALUES (@catalog, 'dbo', @table, @column, @position, @default, @nullable, @type, @length)",
                                _database, table[0], c[1], Convert.ToInt32(c[0]) + 1, c[4],
                                Convert.ToInt64(c[3]) != 0 || Convert.ToInt64(c[5]) != 0 ? "NO" : "YES",
                                declared == "integer" ? "int" : Regex.Replace(declared, @"\s*\(.*$", string.Empty),
                                length.Success ? (length.Groups[1].Value == "max" ? -1 : int.Parse(length.Groups[1].Value)) : (object)null);
                        }
                    }
                }
            }
        }

        private static string ProcedureName(string name)
        {
            string last = name.Split('.').Last();
            return last.Trim('[', ']');
        }

        private bool TableExists(string name)
        {
            return Convert.ToInt64(Scalar("SELECT COUNT(1) FROM main.sqlite_master WHERE name = @name", name)) > 0;
        }

        private void EndTransaction(string sql)
        {
            if (_inTransaction) Exec(sql);
            _inTransaction = false;
        }

        private void Exec(string sql)
        {
            using (var command = new SqliteCommand(sql, _db))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs SQL of this stand-in's own; its @names take the values in the order they appear.
        /// </summary>
        private object Scalar(string sql, params object[] values)
        {
            using (var command = new SqliteCommand(sql, _db))
            {
                int i = 0;
                foreach (Match name in Regex.Matches(sql, @"@\w+"))
                {
                    if (!command.Parameters.Contains(name.Value)) command.Parameters.AddWithValue(name.Value, values[i++] ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        #endregion
    }
}
