// Stand-in for the shop's SQL Server instance that holds AutoCount's books, which can't be had
// here: a plain stand-in that lets the reader's and the observer's code run unchanged. It answers
// the SQL Server Browser's instance lookup on UDP 127.0.0.1:1434 and speaks TDS 7.4 on a loopback
// TCP port; the login is accepted as local Windows authentication is, with no password check (a
// sign-in stand-in). Each book is a SQLite database built at start from books/schema.sql and
// books/BOOK.sql, with its id, snapshot isolation and recovery GUIDs from books/books.json.
// Usage: dotnet SqlServer.dll BOOKS_FOLDER RUN_FOLDER INSTANCE PORT
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

// Rebuilds every book file from its SQL scripts before either listener opens, then answers
// instance lookups on UDP and serves each accepted TCP client on its own task. Each client gets
// its own Tds object and Session; only the books map is shared between clients. Tds joins a
// request's packets into one message, dispatches on the message type, and answers with a reply
// split into packets of the negotiated size. A thrown SqlError becomes an error reply, while other
// failures end the connection.
string source = args[0], run = args[1], instance = args[2];
int port = int.Parse(args[3]);
Directory.CreateDirectory(run);
var books = new Dictionary<string, BookInfo>(StringComparer.OrdinalIgnoreCase);
foreach (var entry in JsonDocument.Parse(File.ReadAllText(Path.Combine(source, "books.json"))).RootElement.EnumerateObject()) {
    var book = new BookInfo { Name = entry.Name, File = Path.Combine(run, entry.Name + ".db"), Id = entry.Value.GetProperty("id").GetInt32(), Snapshot = entry.Value.GetProperty("snapshot").GetInt32() == 1, DatabaseGuid = entry.Value.GetProperty("databaseGuid").GetString(), FamilyGuid = entry.Value.GetProperty("familyGuid").GetString(), RecoveryForkGuid = entry.Value.GetProperty("recoveryForkGuid").GetString() };
    File.Delete(book.File);
    using (var db = new SqliteConnection("Data Source=" + book.File + ";Pooling=False")) {
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;" + File.ReadAllText(Path.Combine(source, "schema.sql")) + File.ReadAllText(Path.Combine(source, entry.Name + ".sql"));
        command.ExecuteNonQuery();
    }
    books[book.Name] = book;
}
var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
_ = Task.Run(async () => {
    while (true) {
        var request = await browser.ReceiveAsync();
        string asked = request.Buffer.Length > 1 ? Encoding.ASCII.GetString(request.Buffer, 1, request.Buffer.Length - 1).TrimEnd('\0') : "";
        // Only the single-instance lookup for this instance name is answered; the broadcast and
        // list-all requests that the SQL Server Browser also answers are dropped here.
        if (request.Buffer[0] != 0x04 || !asked.Equals(instance, StringComparison.OrdinalIgnoreCase)) continue;
        var text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName.ToUpperInvariant() + ";InstanceName;" + instance + ";IsClustered;No;Version;16.0.1000.6;tcp;" + port + ";;");
        var reply = new byte[3 + text.Length];
        reply[0] = 0x05; reply[1] = (byte)text.Length; reply[2] = (byte)(text.Length >> 8); text.CopyTo(reply, 3);
        await browser.SendAsync(reply, reply.Length, request.RemoteEndPoint);
    }
});
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in: instance " + instance + " on 127.0.0.1:" + port + ", books " + string.Join(", ", books.Keys));
while (true) {
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => { using (client) try { new Tds(client, books, instance).Serve(); } catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) { } catch (Exception e) { Console.Error.WriteLine(e); } });
}

sealed class Tds {
    const byte Reply = 4;
    readonly NetworkStream stream;
    readonly Dictionary<string, BookInfo> books;
    readonly string instance, transport;
    int packetSize = 4096;
    long transaction;
    Session session;

    public Tds(TcpClient client, Dictionary<string, BookInfo> books, string instance) {
        stream = client.GetStream(); this.books = books; this.instance = instance;
        // Every loopback client is given the transport name Shared memory although it came over
        // TCP, whereas SQL Server names a TCP connection's transport TCP.
        transport = IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) ? "Shared memory" : "TCP";
    }

    byte[] Exactly(int count) {
        var buffer = new byte[count];
        for (int read = 0; read < count;) { int n = stream.Read(buffer, read, count - read); if (n == 0) throw new EndOfStreamException(); read += n; }
        return buffer;
    }

    public void Serve() {
        try {
            while (true) {
                var message = new MemoryStream(); byte type, status, first = 0; bool start = true;
                do {
                    var header = Exactly(8);
                    type = header[0]; status = header[1]; if (start) { first = status; start = false; }
                    message.Write(Exactly(((header[2] << 8) | header[3]) - 8));
                } while ((status & 1) == 0);
                if ((first & 0x08) != 0 && session != null) session.Reset();
                var data = message.ToArray();
                var w = new Writer();
                try {
                    switch (type) {
                    case 18: PreLogin(w); break;
                    case 16: if (!Login(data, w)) { Send(w); return; } break;
                    case 1: { int text = Headers(data); Results(w, session.Execute(Encoding.Unicode.GetString(data, text, data.Length - text), new Dictionary<string, object>()), false); break; }
                    case 3: Rpc(data, w); break;
                    case 14: Transaction(data, w); break;
                    case 6: w.Done(0xFD, 0x20, 0); break;
                    default: throw new SqlError(40000, "Unsupported TDS message type " + type + ".");
                    }
                } catch (SqlError e) {
                    w = new Writer(); w.Error(e.Number, e.Message, instance); w.Done(type == 3 ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                }
                Send(w);
            }
        } finally { session?.Dispose(); }
    }

    void Send(Writer w) {
        var payload = w.ToArray(); byte id = 1; int offset = 0;
        do {
            int length = Math.Min(packetSize - 8, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, id++, 0 });
            stream.Write(payload, offset, length); offset += length;
        } while (offset < payload.Length);
    }

    static int Headers(byte[] data) { return BitConverter.ToInt32(data, 0); }

    void PreLogin(Writer w) {
        byte[] version = { 16, 0, 0x03, 0xE8, 0, 0 };
        // The encryption option is answered as not supported, so no TLS handshake follows; SQL
        // Server answers off or on here and then encrypts at least the login packet.
        var options = new (byte token, byte[] value)[] { (0, version), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }) };
        int offset = options.Length * 5 + 1;
        foreach (var o in options) { w.Byte(o.token); w.Byte((byte)(offset >> 8)); w.Byte((byte)offset); w.Byte(0); w.Byte((byte)o.value.Length); offset += o.value.Length; }
        w.Byte(0xFF);
        foreach (var o in options) w.Bytes(o.value);
    }

    bool Login(byte[] data, Writer w) {
        packetSize = Math.Clamp(BitConverter.ToInt32(data, 8), 512, 32767);
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        if (!books.TryGetValue(database, out var book)) {
            w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", instance); w.Done(0xFD, 0x02, 0);
            return false;
        }
        session = new Session(book, books.Values, instance, transport);
        w.EnvChange(1, Writer.BVarChar(book.Name), Writer.BVarChar("master"));
        w.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        w.EnvChange(4, Writer.BVarChar(packetSize.ToString()), Writer.BVarChar(packetSize.ToString()));
        var ack = new Writer(); ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.Bytes(Writer.BVarChar("Microsoft SQL Server")); ack.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        var body = ack.ToArray(); w.Byte(0xAD); w.UShort(body.Length); w.Bytes(body);
        w.Done(0xFD, 0, 0);
        return true;
    }

    void Results(Writer w, List<Result> results, bool inProc) {
        for (int i = 0; i < results.Count; i++) {
            var r = results[i];
            ushort status = (ushort)((r.Columns != null ? 0x10 : 0) | (!inProc && i < results.Count - 1 ? 1 : 0));
            if (r.Columns != null) { w.Metadata(r.Columns); foreach (var row in r.Rows) w.Row(r.Columns, row); }
            w.Done(inProc ? (byte)0xFF : (byte)0xFD, status, r.Count);
        }
        if (results.Count == 0 && !inProc) w.Done(0xFD, 0, 0);
    }

    void Rpc(byte[] data, Writer w) {
        var r = new Reader(data, Headers(data));
        int nameLength = r.UShort();
        // Only an RPC sent by procedure id 10, sp_executesql, is run; a procedure given by name or
        // by another id fails with 2812, where SQL Server would run it.
        if (nameLength != 0xFFFF || r.UShort() != 10) throw new SqlError(2812, "Could not find stored procedure.");
        r.UShort();
        var values = new List<(string name, object value)>();
        while (r.More) values.Add(r.Parameter());
        if (values.Count < 1 || !(values[0].value is string statement)) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
        // The second parameter, the declaration list, is ignored here, so no value is converted to
        // its declared type as SQL Server would do.
        var parameters = values.Skip(2).ToDictionary(v => v.name, v => v.value);
        Results(w, session.Execute(statement, parameters), true);
        w.Byte(0x79); w.Int(0);
        w.Done(0xFE, 0, 0);
    }

    void Transaction(byte[] data, Writer w) {
        var r = new Reader(data, Headers(data));
        int request = r.UShort();
        var descriptor = BitConverter.GetBytes(transaction);
        if (request == 5) {
            int isolation = r.Byte();
            session.Begin(isolation);
            descriptor = BitConverter.GetBytes(++transaction);
            w.EnvChange(8, Prefixed(descriptor), new byte[] { 0 });
        } else if (request == 7 || request == 8) {
            session.End(request == 7);
            w.EnvChange(request == 7 ? (byte)9 : (byte)10, new byte[] { 0 }, Prefixed(descriptor));
        } else throw new SqlError(40000, "Unsupported transaction manager request " + request + ".");
        w.Done(0xFD, 0, 0);
    }

    static byte[] Prefixed(byte[] value) { var result = new byte[value.Length + 1]; result[0] = (byte)value.Length; value.CopyTo(result, 1); return result; }
}

// Reads the values of an RPC request's parameters: the types the client sends for them.
sealed class Reader {
    readonly byte[] data; int at;
    public Reader(byte[] data, int at) { this.data = data; this.at = at; }
    public bool More => at < data.Length && data[at] != 0x80 && data[at] != 0xFF;
    public int Byte() => data[at++];
    public int UShort() { int v = BitConverter.ToUInt16(data, at); at += 2; return v; }
    byte[] Take(int n) { var v = data.AsSpan(at, n).ToArray(); at += n; return v; }

    public (string, object) Parameter() {
        string name = Encoding.Unicode.GetString(Take(Byte() * 2));
        Byte();
        int type = Byte();
        switch (type) {
        case 0x26: case 0x68: case 0x6D: case 0x24: {
            Byte(); int length = Byte(); if (length == 0) return (name, null);
            var v = Take(length);
            if (type == 0x24) return (name, new Guid(v).ToString());
            if (type == 0x6D) return (name, length == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v));
            long n = length == 1 ? v[0] : length == 2 ? BitConverter.ToInt16(v) : length == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
            return (name, n);
        }
        case 0xE7: case 0xEF: case 0xA7: case 0xAF: {
            int max = UShort(); Take(5);
            var text = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
            if (max != 0xFFFF) { int length = UShort(); return (name, length == 0xFFFF ? null : text.GetString(Take(length))); }
            ulong total = BitConverter.ToUInt64(Take(8)); if (total == ulong.MaxValue) return (name, null);
            var all = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) != 0;) all.Write(Take(chunk));
            return (name, text.GetString(all.ToArray()));
        }
        case 0x6A: case 0x6C: {
            Byte(); Byte(); int scale = Byte(); int length = Byte(); if (length == 0) return (name, null);
            int sign = Byte(); var magnitude = new System.Numerics.BigInteger(Take(length - 1), isUnsigned: true);
            return (name, (double)((decimal)magnitude / (decimal)Math.Pow(10, scale)) * (sign == 1 ? 1 : -1));
        }
        default: throw new SqlError(8016, "The incoming RPC request has a parameter of unsupported type 0x" + type.ToString("X2") + ".");
        }
    }
}

// Writes the tokens of a reply.
sealed class Writer {
    readonly MemoryStream buffer = new MemoryStream();
    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte v) => buffer.WriteByte(v);
    public void Bytes(byte[] v) => buffer.Write(v);
    public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public static byte[] BVarChar(string s) { var text = Encoding.Unicode.GetBytes(s); var v = new byte[text.Length + 1]; v[0] = (byte)s.Length; text.CopyTo(v, 1); return v; }

    public void Done(byte token, ushort status, long count) { Byte(token); UShort(status); UShort(0xC1); Bytes(BitConverter.GetBytes(count)); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) { Byte(0xE3); UShort(1 + newValue.Length + oldValue.Length); Byte(type); Bytes(newValue); Bytes(oldValue); }

    public void Error(int number, string message, string instance) {
        var body = new Writer(); body.Int(number); body.Byte(1); body.Byte(16);
        body.UShort(message.Length); body.Bytes(Encoding.Unicode.GetBytes(message));
        body.Bytes(BVarChar(Environment.MachineName.ToUpperInvariant() + "\\" + instance)); body.Bytes(BVarChar("")); body.Int(1);
        var b = body.ToArray(); Byte(0xAA); UShort(b.Length); Bytes(b);
    }

    public void Metadata(List<Column> columns) {
        Byte(0x81); UShort(columns.Count);
        foreach (var c in columns) {
            Int(0); UShort(0x0001);
            switch (c.Type) {
            case "bigint": Byte(0x26); Byte(8); break;
            case "int": Byte(0x26); Byte(4); break;
            case "smallint": Byte(0x26); Byte(2); break;
            case "tinyint": Byte(0x26); Byte(1); break;
            case "bit": Byte(0x68); Byte(1); break;
            case "decimal": case "numeric": Byte(0x6A); Byte(17); Byte(38); Byte(c.Scale); break;
            case "float": Byte(0x6D); Byte(8); break;
            case "datetime": Byte(0x6F); Byte(8); break;
            case "datetimeoffset": Byte(0x2B); Byte(7); break;
            case "uniqueidentifier": Byte(0x24); Byte(16); break;
            // Any other type, varchar and date among them, goes out as nvarchar with an 8000-byte
            // limit, so clients see a different type than SQL Server would report.
            default: Byte(0xE7); UShort(8000); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            Bytes(BVarChar(c.Name));
        }
    }

    public void Row(List<Column> columns, object[] row) {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++) {
            object v = row[i] == DBNull.Value ? null : row[i];
            string type = columns[i].Type;
            bool text = !(type is "bigint" or "int" or "smallint" or "tinyint" or "bit" or "decimal" or "numeric" or "float" or "datetime" or "datetimeoffset" or "uniqueidentifier");
            if (v == null) { if (text) UShort(0xFFFF); else Byte(0); continue; }
            switch (type) {
            case "bigint": Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v, ci))); break;
            case "int": Byte(4); Int(Convert.ToInt32(v, ci)); break;
            case "smallint": Byte(2); Bytes(BitConverter.GetBytes(Convert.ToInt16(v, ci))); break;
            case "tinyint": Byte(1); Byte(Convert.ToByte(v, ci)); break;
            case "bit": Byte(1); Byte((byte)(Convert.ToInt64(v, ci) != 0 ? 1 : 0)); break;
            case "float": Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, ci))); break;
            case "decimal": case "numeric": {
                decimal value = v is string s ? decimal.Parse(s, ci) : v is double d ? (decimal)d : Convert.ToDecimal(v, ci);
                var magnitude = decimal.Truncate(Math.Abs(decimal.Round(value, columns[i].Scale)) * (decimal)Math.Pow(10, columns[i].Scale));
                var bits = decimal.GetBits(magnitude);
                Byte(17); Byte((byte)(value < 0 ? 0 : 1)); Int(bits[0]); Int(bits[1]); Int(bits[2]); Int(0);
                break;
            }
            case "datetime": {
                var at = DateTime.Parse(Convert.ToString(v, ci), ci);
                Byte(8); Int((at.Date - new DateTime(1900, 1, 1)).Days); Bytes(BitConverter.GetBytes((uint)Math.Round(at.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
            }
            case "datetimeoffset": {
                var at = DateTimeOffset.Parse(Convert.ToString(v, ci), ci); var utc = at.UtcDateTime;
                Byte(10); Bytes(BitConverter.GetBytes(utc.TimeOfDay.Ticks).AsSpan(0, 5).ToArray()); Bytes(BitConverter.GetBytes((utc.Date - DateTime.MinValue).Days).AsSpan(0, 3).ToArray()); Bytes(BitConverter.GetBytes((short)at.Offset.TotalMinutes));
                break;
            }
            case "uniqueidentifier": Byte(16); Bytes(Guid.Parse(Convert.ToString(v, ci)).ToByteArray()); break;
            default: { var bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, ci)); UShort(bytes.Length); Bytes(bytes); break; }
            }
        }
    }
}
