// SQL Server stand-in, not SQL Server: a TDS 7.4 server on 127.0.0.1 that speaks just enough of
// the protocol for Mono's SqlClient and hands each statement to one in-memory SQLite database
// (Mono.Data.Sqlite) shared by all sessions. Only SET STATISTICS IO|TIME|XML and @@SPID are
// T-SQL; everything else is SQLite's dialect. The statistics and the plan describe SQLite's work.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// One client session; the static part listens and owns the shared database.
    /// </summary>
    public class TdsServer
    {
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection _database;
        private static int _lastSession = 50;

        private Stream _stream;
        private int _session;
        private HashSet<string> _statistics = new HashSet<string>();
        private MemoryStream _buffer = new MemoryStream();
        private BinaryWriter _out;

        public static void Main(string[] args)
        {
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 takes a free port) and returns the port.
        /// </summary>
        public static int Start(int port)
        {
            lock (typeof(TdsServer))
            {
                if (_database == null)
                {
                    _database = new SqliteConnection("Data Source=:memory:");
                    _database.Open();
                    // dbo is a second in-memory SQLite database shared by all sessions, so
                    // "dbo.Customers" resolves. In SQL Server, dbo is a schema inside the same
                    // database.
                    new SqliteCommand("ATTACH ':memory:' AS dbo", _database).ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(new TdsServer(client.GetStream()).Serve) { IsBackground = true }.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private TdsServer(Stream stream)
        {
            _stream = stream;
            _out = new BinaryWriter(_buffer, Encoding.Unicode);
            _session = Interlocked.Increment(ref _lastSession);
        }

        private void Serve()
        {
            BinaryReader input = new BinaryReader(_stream);
            MemoryStream message = new MemoryStream();
            try
            {
                for (byte[] header = input.ReadBytes(8); header.Length == 8; header = input.ReadBytes(8))
                {
                    // On a reset-connection packet, only the statistics switches are cleared; SQL
                    // Server resets more of the session's state.
                    if ((header[1] & 0x08) != 0)
                        _statistics.Clear();
                    byte[] body = input.ReadBytes((header[2] << 8 | header[3]) - 8);
                    message.Write(body, 0, body.Length);
                    if ((header[1] & 0x01) != 0)
                    {
                        Answer(header[0], message.ToArray());
                        Flush();
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
            }
            _stream.Close();
        }

        private void Flush()
        {
            byte[] data = _buffer.ToArray();
            _buffer.SetLength(0);
            int offset = 0;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == data.Length ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = 1;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }

        private void Answer(byte type, byte[] message)
        {
            if (type == 0x12)
            {
                // PRELOGIN: version 10.50.1600, encryption not supported.
                _out.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 50, 6, 64, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                EnvChange(1, Encoding.Unicode.GetBytes("master"), 6);
                EnvChange(7, _collation, 5);
                byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
                _out.Write((byte)0xAD);
                _out.Write((short)(10 + name.Length));
                _out.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                _out.Write(name);
                _out.Write(new byte[] { 10, 50, 6, 64 });
                Done(0, 0, 0);
            }
            else if (type == 0x01)
            {
                int headers = BitConverter.ToInt32(message, 0);
                Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>());
            }
            else if (type == 0x03)
                ExecuteRpc(message);
            else
                Done(0, 0, 0);
        }

        private void EnvChange(byte type, byte[] value, int length)
        {
            _out.Write((byte)0xE3);
            _out.Write((short)(3 + value.Length));
            _out.Write(type);
            _out.Write((byte)length);
            _out.Write(value);
            _out.Write((byte)0);
        }

        /// <summary>
        /// sp_executesql: the first parameter is the statement, the second declares the others.
        /// </summary>
        private void ExecuteRpc(byte[] message)
        {
            // The procedure name is skipped, so every RPC runs as if it were sp_executesql.
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            position += 4 + (nameLength == 0xFFFF ? 2 : nameLength * 2);
            string statement = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int index = 0; position < message.Length; index++)
            {
                string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 2 + message[position] * 2;
                byte type = message[position++];
                object value = null;
                // Only INTN and NVARCHAR parameters are read; any other type throws, unlike SQL
                // Server, which accepts all its types.
                if (type == 0x26)
                {
                    int length = message[position + 1];
                    position += 2;
                    if (length > 0)
                        value = length == 8 ? BitConverter.ToInt64(message, position) : (object)BitConverter.ToInt32(message, position);
                    position += length;
                }
                else if (type == 0xE7 && BitConverter.ToUInt16(message, position) != 0xFFFF)
                {
                    int length = BitConverter.ToUInt16(message, position + 7);
                    position += 9;
                    if (length != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(message, position, length);
                        position += length;
                    }
                }
                else
                    throw new NotSupportedException("parameter type " + type + " is not supported");

                if (index == 0)
                    statement = (string)value;
                else if (index > 1)
                    parameters[name] = value;
            }
            Execute(statement, parameters);
        }

        private void Execute(string batch, Dictionary<string, object> parameters)
        {
            List<string> statements = Regex.Split(batch, ";(?=(?:[^']*'[^']*')*[^']*$)").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            for (int i = 0; i < statements.Count; i++)
            {
                int more = i < statements.Count - 1 ? 1 : 0;
                Match set = Regex.Match(statements[i], @"^SET\s+STATISTICS\s+(IO|TIME|XML)\s+(ON|OFF)$", RegexOptions.IgnoreCase);
                if (set.Success)
                {
                    if (set.Groups[2].Value.ToUpperInvariant() == "ON")
                        _statistics.Add(set.Groups[1].Value.ToUpperInvariant());
                    else
                        _statistics.Remove(set.Groups[1].Value.ToUpperInvariant());
                    Done(more, 0, 0);
                    continue;
                }
                try
                {
                    // @@SPID is replaced in the text before SQLite sees it, rather than evaluated
                    // as SQL Server does.
                    lock (_database)
                        Run(statements[i].Replace("@@SPID", _session.ToString()), parameters, more);
                }
                catch (SqliteException exception)
                {
                    // A SQLite error ends the whole batch with an error DONE token, and the later
                    // statements never run. SQL Server goes on to the next statement after many
                    // errors at this level.
                    Message(0xAA, 16, exception.Message);
                    Done(0x02, 0, 0);
                    return;
                }
            }
            if (statements.Count == 0)
                Done(0, 0, 0);
        }

        private void Run(string sql, Dictionary<string, object> parameters, int more)
        {
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match from in Regex.Matches(sql, @"\b(?:FROM|JOIN|UPDATE|INTO)\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?(?:\s+(?:AS\s+)?\[?(\w+)\]?)?", RegexOptions.IgnoreCase))
            {
                if (from.Groups[2].Success)
                    aliases[from.Groups[2].Value] = from.Groups[1].Value;
            }
            List<string> plan = new List<string>();
            List<string> tables = new List<string>();
            using (SqliteDataReader reader = Command("EXPLAIN QUERY PLAN " + sql, parameters).ExecuteReader())
            {
                while (reader.Read())
                {
                    plan.Add(reader.GetString(3));
                    Match scan = Regex.Match(reader.GetString(3), @"^(?:SCAN|SEARCH) (?:TABLE )?(\w+)");
                    string table;
                    if (scan.Success && !tables.Contains(table = aliases.ContainsKey(scan.Groups[1].Value) ? aliases[scan.Groups[1].Value] : scan.Groups[1].Value))
                        tables.Add(table);
                }
            }

            Stopwatch watch = Stopwatch.StartNew();
            long rows = 0;
            int command = 0;
            using (SqliteDataReader reader = Command(sql, parameters).ExecuteReader())
            {
                if (_statistics.Contains("TIME"))
                    Message(0xAB, 0, "SQL Server parse and compile time: \n   CPU time = 0 ms, elapsed time = " + watch.ElapsedMilliseconds + " ms.");
                watch.Restart();
                if (reader.FieldCount > 0)
                {
                    command = 0xC1;
                    string[] names = new string[reader.FieldCount];
                    int[] sizes = new int[reader.FieldCount];
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = reader.GetName(i);
                        // Only int and long columns are sent as integers. Every other SQLite type,
                        // reals included, goes out as NVARCHAR(MAX) text.
                        sizes[i] = reader.GetFieldType(i) == typeof(int) ? 4 : reader.GetFieldType(i) == typeof(long) ? 8 : 0;
                    }
                    Columns(names, sizes);
                    while (reader.Read())
                    {
                        object[] values = new object[names.Length];
                        reader.GetValues(values);
                        Row(values, sizes);
                        rows++;
                    }
                }
                else
                    rows = Math.Max(reader.RecordsAffected, 0);
                if (_statistics.Contains("TIME"))
                    Message(0xAB, 0, "SQL Server Execution Times:\n   CPU time = 0 ms,  elapsed time = " + watch.ElapsedMilliseconds + " ms.");
                if (_statistics.Contains("IO"))
                {
                    foreach (string table in tables)
                        Message(0xAB, 0, "Table '" + table + "'. Scan count 1, logical reads " + rows + ", physical reads 0, read-ahead reads 0, lob logical reads 0, lob physical reads 0, lob read-ahead reads 0.");
                }
            }

            bool xml = _statistics.Contains("XML");
            Done(0x10 | (xml ? 1 : more), command, rows);
            if (xml)
            {
                XNamespace ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";
                // The plan holds SQLite's EXPLAIN QUERY PLAN lines as Operation elements with a
                // Detail attribute, not the RelOp tree of SQL Server's showplan.
                XElement queryPlan = new XElement(ns + "QueryPlan", plan.Select(line => new XElement(ns + "Operation", new XAttribute("Detail", line))));
                XElement showPlan = new XElement(ns + "ShowPlanXML", new XElement(ns + "BatchSequence", new XElement(ns + "Batch", new XElement(ns + "Statements",
                    new XElement(ns + "StmtSimple", new XAttribute("StatementText", sql), queryPlan)))));
                Columns(new string[] { "Microsoft SQL Server 2005 XML Showplan" }, new int[] { 0 });
                Row(new object[] { showPlan.ToString(SaveOptions.DisableFormatting) }, new int[] { 0 });
                Done(0x10 | more, 0xC1, 1);
            }
        }

        private static SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            SqliteCommand command = new SqliteCommand(sql, _database);
            foreach (KeyValuePair<string, object> parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command;
        }

        /// <summary>
        /// COLMETADATA: INTN of the given size, or NVARCHAR(MAX) for size 0; all nullable.
        /// </summary>
        private void Columns(string[] names, int[] sizes)
        {
            _out.Write((byte)0x81);
            _out.Write((short)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                _out.Write(0);
                _out.Write((short)1);
                if (sizes[i] > 0)
                    _out.Write(new byte[] { 0x26, (byte)sizes[i] });
                else
                {
                    _out.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    _out.Write(_collation);
                }
                _out.Write((byte)names[i].Length);
                _out.Write(Encoding.Unicode.GetBytes(names[i]));
            }
        }

        private void Row(object[] values, int[] sizes)
        {
            _out.Write((byte)0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                bool isNull = values[i] == null || values[i] is DBNull;
                if (sizes[i] > 0)
                {
                    _out.Write((byte)(isNull ? 0 : sizes[i]));
                    if (!isNull)
                        _out.Write(BitConverter.GetBytes(Convert.ToInt64(values[i])), 0, sizes[i]);
                }
                else if (isNull)
                    _out.Write(-1L);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(values[i]));
                    _out.Write((long)text.Length);
                    if (text.Length > 0)
                    {
                        _out.Write(text.Length);
                        _out.Write(text);
                    }
                    _out.Write(0);
                }
            }
        }

        /// <summary>
        /// INFO (0xAB) or ERROR (0xAA); SqlClient raises messages of class 0 as InfoMessage.
        /// </summary>
        private void Message(byte token, byte severity, string text)
        {
            _out.Write(token);
            _out.Write((short)(14 + text.Length * 2));
            _out.Write(0);
            _out.Write((byte)1);
            _out.Write(severity);
            _out.Write((short)text.Length);
            _out.Write(Encoding.Unicode.GetBytes(text));
            _out.Write((short)0);
            _out.Write(0);
        }

        private void Done(int status, int command, long rows)
        {
            _out.Write((byte)0xFD);
            _out.Write((short)status);
            _out.Write((short)command);
            _out.Write(rows);
        }
    }
}
