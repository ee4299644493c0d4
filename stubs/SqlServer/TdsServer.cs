// A stand-in for SQL Server, for the tests and the example only: it speaks just enough TDS for
// System.Data.SqlClient on a loopback port and hands every statement to MariaDB through MySql.Data.
// It runs no SQL of its own; only T-SQL's scope_identity() is handed on as MariaDB's last_insert_id(),
// which a trigger's inserts leave unchanged too. Usage: SqlServerStandIn PORT [MARIADB CONNECTION STRING] (else COMMONS_MYSQL).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1; each TDS connection gets a MariaDB connection of its own.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _mySqlConnectionString;

        public TdsServer(int port, string mySqlConnectionString)
        {
            // Output parameters stay in the statement as MariaDB user variables.
            _mySqlConnectionString = new MySqlConnectionStringBuilder(mySqlConnectionString) { AllowUserVariables = true }.ConnectionString;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            using TdsServer server = new TdsServer(int.Parse(args[0]), args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("COMMONS_MYSQL"));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            try
            {
                while (true) new Thread(new Session(_listener.AcceptTcpClient(), _mySqlConnectionString).Run) { IsBackground = true }.Start();
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// One TDS connection: its MariaDB connection and open transaction.
    /// </summary>
    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private const int MaxPacket = 4096;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _mySqlConnectionString;
        private MySqlConnection _db;
        private MySqlTransaction _trans;
        private long _transId;

        private record Param(string Name, bool Output, byte[] TypeInfo, object Value);

        public Session(TcpClient client, string mySqlConnectionString)
        {
            _client = client;
            _stream = client.GetStream();
            _mySqlConnectionString = mySqlConnectionString;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out byte type, out byte status);
                    // The pool's reset flag: the connection is reused, so an open transaction ends.
                    if ((status & 0x08) != 0 && _trans != null)
                    {
                        _trans.Rollback();
                        _trans = null;
                    }
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    try
                    {
                        switch (type)
                        {
                            case 0x12: // prelogin: version, and encryption not supported
                                w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                                break;
                            case 0x10:
                                Login(w);
                                break;
                            case 0x01: // SQL batch: UTF-16 text after ALL_HEADERS
                                int start = BitConverter.ToInt32(message, 0);
                                Execute(w, Encoding.Unicode.GetString(message, start, message.Length - start), new List<Param>());
                                break;
                            case 0x03:
                                Rpc(w, message);
                                break;
                            case 0x0E:
                                Transaction(w, message);
                                break;
                            default:
                                throw new NotSupportedException("TDS packet type " + type);
                        }
                    }
                    catch (Exception e) when (!(e is IOException))
                    {
                        reply.SetLength(0);
                        // A failed MariaDB statement reports MariaDB's own error number, not the
                        // number SQL Server would give, so code that checks SQL Server error
                        // numbers will not match.
                        Error(w, e is MySqlException me ? me.Number : 50000, e.Message);
                    }
                    w.Flush();
                    Send(reply.ToArray());
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                _db?.Dispose();
                _client.Dispose();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            _stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            while (true)
            {
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0) return message.ToArray();
                _stream.ReadExactly(header);
            }
        }

        private void Send(byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(MaxPacket - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                _stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        private void Login(BinaryWriter w)
        {
            _db = new MySqlConnection(_mySqlConnectionString);
            _db.Open();
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            w.Write(Collation);
            w.Write((byte)0);
            const string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length * 2));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, name);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            Done(w, 0, 0, 0);
        }

        private void Transaction(BinaryWriter w, byte[] message)
        {
            ushort request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            if (request == 5)
            {
                _trans = _db.BeginTransaction();
                w.Write(new byte[] { 0xE3, 0x0B, 0x00, 0x08, 0x08 });
                w.Write(++_transId);
                w.Write((byte)0);
            }
            else
            {
                // Only a request of 7 commits, and every request other than 5 or 7 rolls back. So
                // a savepoint or other transaction request ends the transaction here, which SQL
                // Server does not do.
                if (request == 7) _trans?.Commit(); else _trans?.Rollback();
                _trans = null;
                w.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request == 7 ? 9 : 10), 0x00, 0x08 });
                w.Write(_transId);
            }
            Done(w, 0, 0, 0);
        }

        /// <summary>
        /// sp_executesql by id: @stmt, @params (the declarations, not needed here), then the caller's parameters.
        /// </summary>
        private void Rpc(BinaryWriter w, byte[] m)
        {
            // The procedure id is skipped without being checked, so every RPC is run as
            // sp_executesql, whereas SQL Server runs the procedure the request names.
            int offset = BitConverter.ToInt32(m, 0) + 6; // ALL_HEADERS, FFFF, proc id, option flags
            List<Param> ps = new List<Param>();
            while (offset < m.Length) ps.Add(ReadParam(m, ref offset));
            Execute(w, (string)ps[0].Value, ps.GetRange(2, ps.Count - 2));
        }

        private static Param ReadParam(byte[] m, ref int offset)
        {
            string name = Encoding.Unicode.GetString(m, offset + 1, m[offset] * 2);
            offset += 1 + m[offset] * 2;
            bool output = (m[offset++] & 0x01) != 0;
            int typeStart = offset;
            byte type = m[offset++];
            object value = DBNull.Value;
            int length, typeEnd;
            switch (type)
            {
                case 0x26: case 0x6D: case 0x68: case 0x6F: // INTN, FLTN, BITN, DATETIMN: max length, then length + bytes
                case 0x6A: case 0x6C: // DECIMALN, NUMERICN: max length, precision, scale, then length + sign + magnitude
                    offset += type == 0x6A || type == 0x6C ? 3 : 1;
                    typeEnd = offset;
                    length = m[offset++];
                    if (length > 0) value = Fixed(m, typeStart, offset, length);
                    offset += length;
                    break;
                case 0xE7: // NVARCHAR: max bytes, collation; FFFF max bytes = PLP chunks
                    bool plp = BitConverter.ToUInt16(m, offset) == 0xFFFF;
                    offset += 7;
                    typeEnd = offset;
                    if (plp)
                    {
                        bool isNull = BitConverter.ToUInt64(m, offset) == ulong.MaxValue;
                        offset += 8;
                        StringBuilder sb = new StringBuilder();
                        while (!isNull && (length = BitConverter.ToInt32(m, offset)) > 0)
                        {
                            sb.Append(Encoding.Unicode.GetString(m, offset + 4, length));
                            offset += 4 + length;
                        }
                        offset += isNull ? 0 : 4;
                        if (!isNull) value = sb.ToString();
                        break;
                    }
                    length = BitConverter.ToUInt16(m, offset);
                    offset += 2;
                    if (length == 0xFFFF) break;
                    value = Encoding.Unicode.GetString(m, offset, length);
                    offset += length;
                    break;
                case 0x63: // NTEXT, for @stmt over 4000 characters: max length, collation, then length + data
                    offset += 9;
                    typeEnd = offset;
                    length = BitConverter.ToInt32(m, offset);
                    value = Encoding.Unicode.GetString(m, offset + 4, length);
                    offset += 4 + length;
                    break;
                default:
                    // Parameters of types SQL Server accepts but not listed above, such as binary
                    // or uniqueidentifier, fail the whole request here.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
            return new Param(name, output, m[typeStart..typeEnd], value);
        }

        /// <summary>
        /// A non-NULL value of a fixed-size type, read after its length byte.
        /// </summary>
        private static object Fixed(byte[] m, int typeStart, int offset, int length)
        {
            switch (m[typeStart])
            {
                case 0x26:
                    return length == 8 ? BitConverter.ToInt64(m, offset) : BitConverter.ToInt32(m, offset);
                case 0x6D:
                    return BitConverter.ToDouble(m, offset);
                case 0x68:
                    return m[offset] != 0;
                case 0x6F:
                    return Epoch.AddDays(BitConverter.ToInt32(m, offset)).AddTicks((long)Math.Round(BitConverter.ToUInt32(m, offset + 4) * TimeSpan.TicksPerSecond / 300.0));
                default:
                    byte[] magnitude = new byte[16];
                    Array.Copy(m, offset + 1, magnitude, 0, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), m[offset] == 0, m[typeStart + 3]);
            }
        }

        /// <summary>
        /// Runs the statement on MariaDB, in the open transaction, and writes its results; output
        /// parameters are set as user variables first and read back after.
        /// </summary>
        private void Execute(BinaryWriter w, string sql, List<Param> ps)
        {
            sql = sql.Replace("scope_identity()", "last_insert_id()", StringComparison.OrdinalIgnoreCase);
            foreach (Param p in ps.FindAll(p => p.Output))
            {
                using MySqlCommand set = new MySqlCommand("SET " + p.Name + " = @standin_value", _db, _trans);
                set.Parameters.AddWithValue("@standin_value", p.Value);
                set.ExecuteNonQuery();
            }
            using (MySqlCommand command = new MySqlCommand(sql, _db, _trans))
            {
                foreach (Param p in ps.FindAll(p => !p.Output)) command.Parameters.AddWithValue(p.Name, p.Value);
                using MySqlDataReader reader = command.ExecuteReader();
                WriteResults(w, reader);
            }
            for (int i = 0; i < ps.Count; i++)
            {
                if (!ps[i].Output) continue;
                using MySqlCommand get = new MySqlCommand("SELECT " + ps[i].Name, _db, _trans);
                w.Write((byte)0xAC);
                w.Write((ushort)(i + 2));
                BVarChar(w, ps[i].Name);
                w.Write(new byte[] { 0x01, 0, 0, 0, 0, 0x01, 0x00 });
                w.Write(ps[i].TypeInfo);
                WriteValue(w, ps[i].TypeInfo, get.ExecuteScalar());
            }
            Done(w, 0, 0, 0);
        }

        /// <summary>
        /// Per statement a result set, or a DONE with its rows affected (MariaDB counts them over the batch).
        /// </summary>
        private static void WriteResults(BinaryWriter w, MySqlDataReader r)
        {
            long counted = 0;
            bool anyResult = false;
            do
            {
                if (r.FieldCount == 0) continue;
                anyResult = true;
                if (r.RecordsAffected > counted)
                {
                    Done(w, 0x11, 0, r.RecordsAffected - counted);
                    counted = r.RecordsAffected;
                }
                System.Data.DataTable schema = r.GetSchemaTable();
                byte[][] types = new byte[r.FieldCount][];
                w.Write((byte)0x81);
                w.Write((ushort)r.FieldCount);
                for (int i = 0; i < r.FieldCount; i++)
                {
                    types[i] = TypeInfo(r.GetFieldType(i), schema.Rows[i]["NumericScale"]);
                    w.Write(0);
                    // SQL Server reports each column's real nullability; here every column is
                    // marked nullable.
                    w.Write((ushort)0x0001); // nullable
                    w.Write(types[i]);
                    BVarChar(w, r.GetName(i));
                }
                long rows = 0;
                for (; r.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < r.FieldCount; i++) WriteValue(w, types[i], r.GetValue(i));
                }
                Done(w, 0x11, 0xC1, rows);
            } while (r.NextResult());
            r.Close();
            if (!anyResult || r.RecordsAffected > counted) Done(w, 0x11, 0, Math.Max(r.RecordsAffected, 0) - counted);
        }

        private static byte[] TypeInfo(Type t, object scale)
        {
            if (t == typeof(long) || t == typeof(ulong) || t == typeof(uint)) return new byte[] { 0x26, 8 };
            if (t == typeof(int) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte)) return new byte[] { 0x26, 4 };
            if (t == typeof(double) || t == typeof(float)) return new byte[] { 0x6D, 8 };
            if (t == typeof(bool)) return new byte[] { 0x68, 1 };
            if (t == typeof(DateTime)) return new byte[] { 0x6F, 8 };
            // Decimal columns always go out with length 17 and precision 38, whatever the column
            // declares; only the scale comes from MariaDB's schema.
            if (t == typeof(decimal)) return new byte[] { 0x6A, 17, 38, Convert.ToByte(scale) };
            // Every other column type is sent as nvarchar text, where SQL Server would return the
            // column in its own type.
            return new byte[] { 0xE7, 0x40, 0x1F, Collation[0], Collation[1], Collation[2], Collation[3], Collation[4] };
        }

        /// <summary>
        /// Writes a value of the type that typeInfo describes; NULL for null and DBNull.
        /// </summary>
        private static void WriteValue(BinaryWriter w, byte[] typeInfo, object v)
        {
            bool isNull = v == null || v == DBNull.Value;
            if (typeInfo[0] == 0xE7)
            {
                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ushort)(isNull ? 0xFFFF : text.Length));
                if (!isNull) w.Write(text);
                return;
            }
            w.Write(isNull ? (byte)0 : typeInfo[1]);
            if (isNull) return;
            switch (typeInfo[0])
            {
                case 0x26:
                    if (typeInfo[1] == 8) w.Write(Convert.ToInt64(v)); else w.Write(Convert.ToInt32(v));
                    break;
                case 0x6D:
                    w.Write(Convert.ToDouble(v));
                    break;
                case 0x68:
                    w.Write(Convert.ToBoolean(v));
                    break;
                case 0x6F:
                    DateTime d = Convert.ToDateTime(v);
                    w.Write((d.Date - Epoch).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                default: // decimal: sign, then the magnitude at the type's scale, 16 bytes
                    decimal x = Convert.ToDecimal(v);
                    decimal magnitude = Math.Abs(x);
                    for (int i = 0; i < typeInfo[3]; i++) magnitude *= 10;
                    byte[] bytes = new byte[16];
                    new BigInteger(magnitude).ToByteArray().CopyTo(bytes, 0);
                    w.Write((byte)(x < 0 ? 0 : 1));
                    w.Write(bytes);
                    break;
            }
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            const string server = "stand-in";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write(new byte[] { 0x01, 0x10 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, server);
            BVarChar(w, string.Empty);
            w.Write(0);
            Done(w, 0x02, 0, 0);
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
