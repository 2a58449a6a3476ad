// Part of the SQL Server stand-in: the TDS packets and tokens that Mono's System.Data.SqlClient
// sends and reads (TDS 7.2, as SQL Server 2005 speaks it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads a request's values and writes a reply's tokens in TDS. TdsReader turns RPC parameters
    /// into CLR values for Session. TdsWriter builds one reply in memory, from the login
    /// acknowledgement, environment changes, column metadata and rows to the DONE, error and
    /// return-status tokens, which Session then cuts into packets.
    /// </summary>
    internal enum ColumnType { TinyInt, SmallInt, Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar, VarBinary, Binary8 }

    internal class Column
    {
        public string Name;
        public ColumnType Type;
        public byte Scale;
    }

    /// <summary>
    /// Reads the values that a request carries, little-endian as TDS has them.
    /// </summary>
    internal class TdsReader : BinaryReader
    {
        public TdsReader(byte[] data) : base(new MemoryStream(data), Encoding.Unicode) { }

        public bool AtEnd { get { return BaseStream.Position >= BaseStream.Length; } }

        public string ReadUnicode(int chars)
        {
            return Encoding.Unicode.GetString(ReadBytes(chars * 2));
        }

        public string ReadBVarChar()
        {
            return ReadUnicode(ReadByte());
        }

        public void SkipAllHeaders()
        {
            long start = BaseStream.Position;
            BaseStream.Position = start + ReadUInt32();
        }

        /// <summary>
        /// Reads one RPC parameter's TYPE_INFO and value.
        /// </summary>
        public object ReadTypedValue()
        {
            byte type = ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    ReadByte();
                    switch (ReadByte())
                    {
                        case 0: return null;
                        case 1: return ReadByte();
                        case 2: return ReadInt16();
                        case 4: return ReadInt32();
                        default: return ReadInt64();
                    }
                case 0x68: // BITN
                    ReadByte();
                    return ReadByte() == 0 ? (object)null : ReadByte() != 0;
                case 0x6D: // FLTN
                    ReadByte();
                    switch (ReadByte())
                    {
                        case 0: return null;
                        case 4: return (double)ReadSingle();
                        default: return ReadDouble();
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        ReadByte();
                        ReadByte();
                        byte scale = ReadByte();
                        int length = ReadByte();
                        if (length == 0) return null;
                        bool positive = ReadByte() == 1;
                        var magnitude = new BigInteger(Concat(ReadBytes(length - 1), new byte[] { 0 }));
                        decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                        return positive ? value : -value;
                    }
                case 0x6F: // DATETIMN
                    ReadByte();
                    if (ReadByte() == 0) return null;
                    return new DateTime(1900, 1, 1).AddDays(ReadInt32()).AddMilliseconds(Math.Round(ReadUInt32() / 0.3));
                case 0xE7: // NVARCHAR
                    {
                        ushort max = ReadUInt16();
                        ReadBytes(5);
                        byte[] bytes = max == 0xFFFF ? ReadPlp() : ReadShortBytes();
                        return bytes == null ? null : Encoding.Unicode.GetString(bytes);
                    }
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    return ReadUInt16() == 0xFFFF ? ReadPlp() : ReadShortBytes();
                default:
                    // Only integer, bit, float, decimal, datetime, nvarchar and binary parameters
                    // are read. Any other type, which SQL Server accepts, throws outside the
                    // request's error handling and ends the whole session.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private byte[] ReadShortBytes()
        {
            ushort length = ReadUInt16();
            return length == 0xFFFF ? null : ReadBytes(length);
        }

        private byte[] ReadPlp()
        {
            if (ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            uint chunk;
            while ((chunk = ReadUInt32()) != 0)
            {
                data.Write(ReadBytes((int)chunk), 0, (int)chunk);
            }
            return data.ToArray();
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }
    }

    /// <summary>
    /// Writes the tokens of one reply.
    /// </summary>
    internal class TdsWriter : BinaryWriter
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // The command a DONE token closes: the rows of a SELECT are not rows affected.
        public const ushort Select = 0xC1;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public TdsWriter() : base(new MemoryStream(), Encoding.Unicode) { }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }

        public void WriteBVarChar(string value)
        {
            Write((byte)value.Length);
            Write(Encoding.Unicode.GetBytes(value));
        }

        public void WriteUsVarChar(string value)
        {
            Write((ushort)value.Length);
            Write(Encoding.Unicode.GetBytes(value));
        }

        public void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(3 + newValue.Length + oldValue.Length));
            Write(type);
            Write((byte)newValue.Length);
            Write(newValue);
            Write((byte)oldValue.Length);
            Write(oldValue);
        }

        public void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            Write(type);
            WriteBVarChar(newValue);
            WriteBVarChar(oldValue);
        }

        public void WriteLoginAck(string database, int packetSize)
        {
            WriteEnvChange(1, database, "master");
            WriteEnvChange(7, Collation, new byte[0]);
            WriteEnvChange(4, packetSize.ToString(), packetSize.ToString());
            const string program = "Microsoft SQL Server";
            Write((byte)0xAD);
            Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            Write((byte)1);
            Write(new byte[] { 0x72, 0x09, 0x00, 0x02 });
            WriteBVarChar(program);
            Write(new byte[] { 9, 0, 0x05, 0x77 });
        }

        public void WriteDone(byte token, ushort status, long rowCount, ushort command = 0)
        {
            Write(token);
            Write(status);
            Write(command);
            Write(rowCount);
        }

        public void WriteError(string message)
        {
            var body = new TdsWriter();
            body.Write(50000);
            body.Write((byte)1);
            body.Write((byte)16);
            body.WriteUsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
            // The server name is fixed, the procedure name empty and the line always 1, where SQL
            // Server reports the real server, the failing procedure and its line.
            body.WriteBVarChar("lorvinix");
            body.WriteBVarChar(string.Empty);
            body.Write(1);
            byte[] bytes = body.ToArray();
            Write((byte)0xAA);
            Write((ushort)bytes.Length);
            Write(bytes);
        }

        public void WriteReturnStatus(int status)
        {
            Write((byte)0x79);
            Write(status);
        }

        public void WriteColumns(IList<Column> columns)
        {
            Write((byte)0x81);
            Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                Write(0u);
                // Every column is flagged nullable, strings and binaries go out as max length and
                // decimals as precision 38, whatever the table declares. SQL Server sends the
                // declared nullability, lengths and precision.
                Write((ushort)0x0009);
                switch (column.Type)
                {
                    case ColumnType.TinyInt: Write(new byte[] { 0x26, 1 }); break;
                    case ColumnType.SmallInt: Write(new byte[] { 0x26, 2 }); break;
                    case ColumnType.Int: Write(new byte[] { 0x26, 4 }); break;
                    case ColumnType.BigInt: Write(new byte[] { 0x26, 8 }); break;
                    case ColumnType.Bit: Write(new byte[] { 0x68, 1 }); break;
                    case ColumnType.Float: Write(new byte[] { 0x6D, 8 }); break;
                    case ColumnType.Decimal: Write(new byte[] { 0x6A, 17, 38, column.Scale }); break;
                    case ColumnType.DateTime: Write(new byte[] { 0x6F, 8 }); break;
                    case ColumnType.NVarChar: Write((byte)0xE7); Write((ushort)0xFFFF); Write(Collation); break;
                    case ColumnType.VarBinary: Write((byte)0xA5); Write((ushort)0xFFFF); break;
                    case ColumnType.Binary8: Write((byte)0xAD); Write((ushort)8); break;
                }
                WriteBVarChar(column.Name ?? string.Empty);
            }
        }

        public void WriteRow(IList<Column> columns, object[] values)
        {
            Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                WriteValue(columns[i], values[i]);
            }
        }

        private void WriteValue(Column column, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (column.Type)
            {
                case ColumnType.TinyInt:
                case ColumnType.SmallInt:
                case ColumnType.Int:
                case ColumnType.BigInt:
                    int size = column.Type == ColumnType.TinyInt ? 1 : column.Type == ColumnType.SmallInt ? 2 : column.Type == ColumnType.Int ? 4 : 8;
                    Write((byte)(isNull ? 0 : size));
                    if (!isNull) Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, size);
                    break;
                case ColumnType.Bit:
                    Write((byte)(isNull ? 0 : 1));
                    if (!isNull) Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
                    break;
                case ColumnType.Float:
                    Write((byte)(isNull ? 0 : 8));
                    if (!isNull) Write(Convert.ToDouble(value));
                    break;
                case ColumnType.Decimal:
                    Write((byte)(isNull ? 0 : 17));
                    if (!isNull)
                    {
                        decimal number = Math.Round(Convert.ToDecimal(value), column.Scale);
                        var magnitude = BigInteger.Abs(new BigInteger(number * (decimal)Math.Pow(10, column.Scale)));
                        var bytes = new byte[16];
                        byte[] raw = magnitude.ToByteArray();
                        Array.Copy(raw, bytes, Math.Min(raw.Length, 16));
                        Write((byte)(number < 0 ? 0 : 1));
                        Write(bytes);
                    }
                    break;
                case ColumnType.DateTime:
                    Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        DateTime date = Convert.ToDateTime(value);
                        TimeSpan sinceBase = date - new DateTime(1900, 1, 1);
                        Write((int)Math.Floor(sinceBase.TotalDays));
                        Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    break;
                case ColumnType.NVarChar:
                    WritePlp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case ColumnType.VarBinary:
                    WritePlp(isNull ? null : (byte[])value);
                    break;
                case ColumnType.Binary8:
                    Write((ushort)(isNull ? 0xFFFF : 8));
                    if (!isNull) Write((byte[])value);
                    break;
            }
        }

        private void WritePlp(byte[] data)
        {
            if (data == null)
            {
                Write(ulong.MaxValue);
                return;
            }
            Write((ulong)data.Length);
            if (data.Length > 0)
            {
                Write((uint)data.Length);
                Write(data);
            }
            Write(0u);
        }
    }
}
