// Stand-in for SQL Server, which can't be had here: a TDS 7.4 server on 127.0.0.1 that Mono's
// System.Data.SqlClient talks to, storing in SQLite. It answers PRELOGIN (no encryption), takes
// any LOGIN7, runs SQL batches and sp_executesql calls in SQLite with the @name parameters bound
// by name, keeps each CREATE PROCEDURE and runs its body for EXEC with the arguments bound to the
// procedure's parameters in order, and answers result sets, row counts and errors. A few T-SQL
// spellings that SQLite lacks (N'..', (MAX), INT IDENTITY(1,1)) are rewritten before a statement
// runs. Only what the library's calls need is here.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed class TdsServer
{
    const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpListener listener;
    readonly SqliteConnection db;
    readonly Dictionary<string, (List<string> Parameters, string Body)> procedures =
        new Dictionary<string, (List<string>, string)>(StringComparer.OrdinalIgnoreCase);

    public string Address { get; }

    /// <summary>Opens the SQLite store (in memory unless a file is named) and runs the .sql files, split at GO lines.</summary>
    public TdsServer(int port, string dbFile, IEnumerable<string> sqlFiles)
    {
        db = new SqliteConnection("Data Source=" + (dbFile ?? ":memory:"));
        db.Open();
        foreach (string file in sqlFiles)
            foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                RunBatch(batch, new Dictionary<string, object>(), new BinaryWriter(Stream.Null), DoneToken);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Address = "127.0.0.1," + port;
    }

    public void Start()
    {
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    byte[] reply;
                    lock (db)
                        reply = type == 0x12 ? PreloginReply() : type == 0x10 ? LoginReply() : Request(type, message);
                    SendMessage(stream, reply);
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    #region packets
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        type = 0;
        while (true)
        {
            byte[] header = new byte[8];
            if (stream.ReadAtLeast(header, 8, false) < 8) return null;
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
            if ((header[1] & 0x01) != 0) return message.ToArray();
        }
    }

    static void SendMessage(Stream stream, byte[] payload)
    {
        const int room = 4096 - 8;
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(room, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packetId++, 0 });
            stream.Write(payload, offset, length);
            offset += length;
        } while (offset < payload.Length);
    }
    #endregion

    #region login
    static byte[] PreloginReply()
    {
        // Options VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then their data.
        byte[][] data = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var w = new BinaryWriter(new MemoryStream());
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.Write((byte)i);
            w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
            offset += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (byte[] option in data) w.Write(option);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static byte[] LoginReply()
    {
        var w = new BinaryWriter(new MemoryStream());
        // Any LOGIN7 gets this same reply, which always names master as the database whatever the
        // login asked for; SQL Server checks the credentials and opens the requested database.
        EnvChange(w, 1, BVarChar("master"), BVarChar("master"));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(w, 4, BVarChar("4096"), BVarChar("4096"));
        byte[] name = BVarChar("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
        w.Write(name);
        w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        Done(w, DoneToken, 0, 0, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }
    #endregion

    #region requests
    /// <summary>Answers an SQL batch (type 1) or an sp_executesql call (type 3).</summary>
    byte[] Request(byte type, byte[] message)
    {
        var w = new BinaryWriter(new MemoryStream());
        var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        byte doneToken = type == 0x03 ? DoneInProcToken : DoneToken;
        byte lastToken = type == 0x03 ? DoneProcToken : DoneToken;
        try
        {
            if (type == 0x01 || type == 0x03)
                r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS
            if (type == 0x01)
                RunBatch(new string(r.ReadChars(message.Length)), new Dictionary<string, object>(), w, doneToken);
            else if (type == 0x03)
            {
                ushort procId = r.ReadUInt16() == 0xFFFF ? r.ReadUInt16() : (ushort)0;
                if (procId != 10) throw new NotSupportedException("only sp_executesql is served");
                r.ReadUInt16(); // option flags
                var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var values = new List<object>();
                while (r.BaseStream.Position < message.Length)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte(); // status flags
                    object value = ReadValue(r);
                    values.Add(value);
                    if (values.Count > 2) args[name] = value;
                }
                RunBatch((string)values[0], args, w, doneToken);
            }
            else
                throw new NotSupportedException("packet type " + type + " is not served");
        }
        catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException || ex is NotSupportedException || ex is KeyNotFoundException)
        {
            byte[] text = Encoding.Unicode.GetBytes(ex.Message);
            byte[] server = BVarChar("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, lastToken, DoneError, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }
        if (type == 0x03)
        {
            w.Write((byte)0x79); // RETURNSTATUS
            w.Write(0);
        }
        Done(w, lastToken, 0, 0, 0);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>Reads an NVARCHAR parameter value, the only type that the library sends.</summary>
    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type != 0xE7) throw new NotSupportedException(string.Format("parameter type 0x{0:X2} is not served", type));
        ushort maxLength = r.ReadUInt16();
        r.ReadBytes(5); // collation
        var bytes = new MemoryStream();
        if (maxLength != 0xFFFF)
        {
            ushort length = r.ReadUInt16();
            if (length == 0xFFFF) return DBNull.Value;
            bytes.Write(r.ReadBytes(length));
        }
        else
        {
            if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                bytes.Write(r.ReadBytes((int)chunk));
        }
        return Encoding.Unicode.GetString(bytes.ToArray());
    }
    #endregion

    #region T-SQL on SQLite
    /// <summary>Keeps a CREATE PROCEDURE, else runs the batch's statements one by one.</summary>
    void RunBatch(string sql, Dictionary<string, object> args, BinaryWriter w, byte doneToken)
    {
        Match create = Regex.Match(sql, @"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (create.Success)
        {
            var parameters = Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value).ToList();
            // A procedure whose name is already kept is replaced silently, whereas SQL Server
            // refuses CREATE PROCEDURE for an existing name.
            procedures[create.Groups[1].Value] = (parameters, create.Groups[3].Value);
            Done(w, doneToken, DoneMore, 0, 0);
            return;
        }
        foreach (string statement in Statements(sql))
            RunStatement(statement, args, w, doneToken);
    }

    void RunStatement(string sql, Dictionary<string, object> args, BinaryWriter w, byte doneToken)
    {
        Match exec = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(?:dbo\.)?(\w+)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (exec.Success)
        {
            if (!procedures.TryGetValue(exec.Groups[1].Value, out var procedure))
                throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", exec.Groups[1].Value));
            // Arguments are split at every comma and bound only by position, so a comma inside a
            // quoted literal splits it, and a named argument such as @p = 'x' is looked up whole
            // and fails; SQL Server accepts named arguments.
            string[] given = exec.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < procedure.Parameters.Count; i++)
                bound[procedure.Parameters[i]] = i >= given.Length ? DBNull.Value
                    : given[i].StartsWith("@") ? args[given[i]]
                    : Regex.Replace(given[i], @"^N?'(.*)'$", "$1", RegexOptions.Singleline).Replace("''", "'");
            foreach (string statement in Statements(procedure.Body))
                RunStatement(statement, bound, w, DoneInProcToken);
            return;
        }
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = Regex.Replace(Regex.Replace(Regex.Replace(sql,
            @"\bN'", "'"),
            @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase),
            @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
        foreach (var arg in args)
            command.Parameters.AddWithValue(arg.Key, arg.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            Done(w, doneToken, DoneMore | DoneCount, 0, reader.RecordsAffected);
            return;
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        // A column whose values are all integers goes as BIGINT, any other as NVARCHAR(MAX).
        bool[] integer = Enumerable.Range(0, reader.FieldCount).Select(i => rows.Any(row => row[i] is long) && rows.All(row => row[i] is long || row[i] is DBNull)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0u);
            w.Write((ushort)0x0001); // nullable
            if (integer[i])
                w.Write(new byte[] { 0x26, 8 });
            else
            {
                w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                w.Write(Collation);
            }
            w.Write(BVarChar(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (integer[i])
                {
                    w.Write((byte)(row[i] is long ? 8 : 0));
                    if (row[i] is long number) w.Write(number);
                    continue;
                }
                if (row[i] is DBNull)
                {
                    w.Write(ulong.MaxValue);
                    continue;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
        }
        Done(w, doneToken, DoneMore | DoneCount, 0xC1, rows.Count);
    }

    /// <summary>Splits at the semicolons that stand outside quotes.</summary>
    static IEnumerable<string> Statements(string sql)
    {
        int start = 0;
        bool quoted = false;
        for (int i = 0; i <= sql.Length; i++)
        {
            if (i < sql.Length && sql[i] == '\'') quoted = !quoted;
            if (i == sql.Length || (sql[i] == ';' && !quoted))
            {
                if (sql.Substring(start, i - start).Trim().Length > 0) yield return sql.Substring(start, i - start);
                start = i + 1;
            }
        }
    }
    #endregion

    static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static byte[] BVarChar(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }
}
