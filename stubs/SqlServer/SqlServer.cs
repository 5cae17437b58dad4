// Stand-in for SQL Server (a whole database engine, not rebuilt here): a TDS listener on 127.0.0.1
// that serves the SqlClient mono ships just enough to log in and run SQL batches, and runs each
// batch on SQLite, one in-memory database per name for as long as the server runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Stand-in for SQL Server: TDS on the outside, SQLite inside.
    /// </summary>
    public class TdsServer
    {
        private const byte DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;

        private readonly TcpListener _listener;
        private readonly Dictionary<string, SqliteConnection> _databases = new Dictionary<string, SqliteConnection>();
        private Thread _thread;

        /// <param name="port">0 takes a free port</param>
        public TdsServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("SqlServer stand-in (SQLite) listening on 127.0.0.1:" + server.Port);
            server._thread.Join();
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Accept);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Thread thread = new Thread(() => Serve(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                SqliteConnection db = null;
                byte type;
                byte[] message;
                try
                {
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TokenWriter w = new TokenWriter();
                        // Only prelogin, login, SQL batch and attention messages are answered; any
                        // other type, such as an RPC request for a parameterized command, ends the
                        // connection without an error token. SQL Server accepts RPC requests.
                        if (type == 0x12)
                            PreLogin(w);
                        else if (type == 0x10)
                            db = Login(message, w);
                        else if (type == 0x01)
                        {
                            // ALL_HEADERS comes first; its first DWORD is its whole length.
                            int headers = BitConverter.ToInt32(message, 0);
                            Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), w);
                        }
                        else if (type == 0x06)
                            w.Done(DONE_ATTN, 0, 0);
                        else
                            throw new IOException("Unsupported TDS message " + type);
                        WriteMessage(stream, w.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// A message: packets of an 8-byte header (type, status, big-endian length, spid, id, window)
        /// until the one whose status has bit 0x01. Null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length))
                    return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Sends a tabular result (type 0x04) in packets of at most 4096 bytes.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                int length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, id++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        /// <summary>
        /// PRELOGIN answer: VERSION, ENCRYPTION = not supported (so LOGIN7 comes in clear), no instance, no MARS.
        /// </summary>
        private static void PreLogin(TokenWriter w)
        {
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Bytes(tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Bytes(0xFF);
            foreach (byte[] option in options)
                w.Bytes(option);
        }

        /// <summary>
        /// LOGIN7: the database name (Initial Catalog) is at the offset and length stored at byte 68.
        /// </summary>
        private SqliteConnection Login(byte[] message, TokenWriter w)
        {
            // User name and password in the login are never read, so any credentials succeed in
            // this stub, unlike SQL Server, which checks them.
            int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
            string name = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);
            SqliteConnection db;
            lock (_databases)
            {
                // A catalog name not seen before gets a new empty database here, whereas SQL
                // Server rejects a login to a database that does not exist.
                if (!_databases.TryGetValue(name, out db))
                {
                    db = new SqliteConnection("Data Source=:memory:");
                    db.Open();
                    _databases.Add(name, db);
                }
            }
            w.EnvChange(1, name, "master");
            w.LoginAck("SqlServer");
            w.Done(0, 0, 0);
            return db;
        }

        /// <summary>
        /// Runs a batch on SQLite: each result set as COLMETADATA and ROWs (all NVARCHAR), then DONE
        /// with the rows changed; a failure as ERROR and DONE with its error bit.
        /// </summary>
        private static void Execute(SqliteConnection db, string sql, TokenWriter w)
        {
            lock (db)
            {
                try
                {
                    // SQL Server takes an empty batch; SQLite does not.
                    string text = Translate(db, sql);
                    if (text.Trim().Length == 0)
                    {
                        w.Done(0, 0, 0);
                        return;
                    }
                    using (SqliteCommand command = new SqliteCommand(text, db))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                w.ColMetadata(reader);
                                long rows = 0;
                                for (; reader.Read(); rows++)
                                    w.Row(reader);
                                w.Done(DONE_MORE | DONE_COUNT, 0xC1, rows);
                            }
                        }
                        while (reader.NextResult());
                        reader.Close();
                        w.Done(DONE_COUNT, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
                catch (Exception ex)
                {
                    SqliteException sqlite = ex as SqliteException;
                    w.Error(sqlite != null ? (int)sqlite.ErrorCode : 50000, ex.Message);
                    w.Done(DONE_ERROR, 0, 0);
                }
            }
        }

        /// <summary>
        /// The only T-SQL translated is what the library sends to reindex a database.
        /// </summary>
        private static string Translate(SqliteConnection db, string sql)
        {
            Match each = Regex.Match(sql, @"^(\s*--[^\n]*)*\s*(EXEC(UTE)?\s+)?sp_MSforeachtable\s+'(.*)'\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (each.Success)
            {
                StringBuilder all = new StringBuilder();
                using (SqliteCommand tables = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", db))
                using (SqliteDataReader reader = tables.ExecuteReader())
                    while (reader.Read())
                        all.Append(Translate(db, each.Groups[4].Value.Replace("?", reader.GetString(0)))).Append(";\n");
                return all.ToString();
            }
            if (Regex.IsMatch(sql, @"DBCC\s+SHRINKDATABASE", RegexOptions.IgnoreCase))
                return "VACUUM";
            sql = Regex.Replace(sql, @"dbcc\s+dbreindex\s*\(\s*(.*?)\s*\)", "REINDEX $1", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"(EXEC(UTE)?\s+)?sp_updatestats", "ANALYZE", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// TDS tokens, little-endian.
        /// </summary>
        private class TokenWriter
        {
            private readonly MemoryStream _stream = new MemoryStream();
            private readonly BinaryWriter _writer;

            public TokenWriter()
            {
                _writer = new BinaryWriter(_stream, Encoding.Unicode);
            }

            public byte[] ToArray()
            {
                _writer.Flush();
                return _stream.ToArray();
            }

            public void Bytes(params byte[] bytes)
            {
                _writer.Write(bytes);
            }

            private void BVarChar(string text)
            {
                _writer.Write((byte)text.Length);
                _writer.Write(Encoding.Unicode.GetBytes(text));
            }

            public void EnvChange(byte type, string value, string old)
            {
                _writer.Write((byte)0xE3);
                _writer.Write((ushort)(3 + 2 * (value.Length + old.Length)));
                _writer.Write(type);
                BVarChar(value);
                BVarChar(old);
            }

            /// <summary>
            /// LOGINACK for TDS 7.4 (SQL Server 2012).
            /// </summary>
            public void LoginAck(string program)
            {
                _writer.Write((byte)0xAD);
                _writer.Write((ushort)(10 + 2 * program.Length));
                Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
                BVarChar(program);
                Bytes(11, 0, 0, 0);
            }

            public void Done(byte status, ushort command, long rows)
            {
                _writer.Write((byte)0xFD);
                _writer.Write((ushort)status);
                _writer.Write(command);
                _writer.Write(rows);
            }

            public void Error(int number, string message)
            {
                const string server = "SqlServer";
                _writer.Write((byte)0xAA);
                _writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
                _writer.Write(number);
                Bytes(1, 16);
                _writer.Write((ushort)message.Length);
                _writer.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(server);
                BVarChar("");
                _writer.Write(1);
            }

            /// <summary>
            /// Every column as a nullable NVARCHAR(4000).
            /// </summary>
            public void ColMetadata(SqliteDataReader reader)
            {
                _writer.Write((byte)0x81);
                _writer.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    _writer.Write(0);
                    _writer.Write((ushort)0x0001);
                    _writer.Write((byte)0xE7);
                    _writer.Write((ushort)8000);
                    Bytes(0x09, 0x04, 0xD0, 0x00, 0x34);
                    BVarChar(reader.GetName(i));
                }
            }

            public void Row(SqliteDataReader reader)
            {
                _writer.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                        _writer.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                        _writer.Write((ushort)text.Length);
                        _writer.Write(text);
                    }
                }
            }
        }
    }
}
