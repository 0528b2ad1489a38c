// Stand-in for SQL Server, which can't be had here. It speaks enough TDS 7.4 for Mono's
// System.Data.SqlClient (PRELOGIN without encryption, LOGIN7, SQL batch, RPC sp_executesql) and
// runs each statement as it stands on an in-memory SQLite database, with the T-SQL functions that
// the page's SQL calls. It first runs the .sql files it is given.
// Usage: dotnet run --project stubs/SqlServer -- [--port N] FILE.sql...
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Listens on loopback and serves each TDS connection on its own task, against one in-memory SQLite
// database that every connection shares. Statements run as SQLite reads them, with no T-SQL
// translation beyond the few functions registered here, and result columns go back only as bit,
// int, decimal or nvarchar.
int port = 1433;
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, case-insensitive
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
db.CreateFunction("VarChar", (long length) => "varchar");
// Only style 104 reformats a date string, and the type argument is ignored; any other input
// returns the value unchanged, whereas SQL Server converts to the named type and applies every
// style.
db.CreateFunction("CONVERT", (string type, string value, long style) =>
    style == 104 && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date.ToString("dd.MM.yyyy") : value);
db.CreateFunction("ISNUMERIC", (object value) =>
    value is long || value is double || value is string text && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1 : 0);
db.CreateFunction("like", (string pattern, string value) =>
    pattern == null || value == null ? (bool?)null : Regex.IsMatch(value, LikeRegex(pattern), RegexOptions.IgnoreCase | RegexOptions.Singleline));

for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") { port = int.Parse(args[++i]); continue; }
    using var command = db.CreateCommand();
    command.CommandText = File.ReadAllText(args[i]);
    command.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (ReadMessage(stream) is var (type, message) && message != null)
        {
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
            {
                // PRELOGIN: VERSION and ENCRYPTION (not supported), so the client goes on in clear.
                reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                // Any login succeeds, since the credentials in LOGIN7 are never checked, unlike
                // SQL Server, which refuses a wrong user or password.
                string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                Token(reply, 0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, ""); });
                Token(reply, 0xE3, w => { w.Write(new byte[] { 7, 5 }); w.Write(collation); w.Write((byte)0); });
                Token(reply, 0xE3, w => { w.Write((byte)4); BVarChar(w, "4096"); BVarChar(w, "4096"); });
                Token(reply, 0xAD, w => { w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 11, 0, 0, 0 }); });
                Done(reply, 0, 0);
            }
            else if (type == 0x01 || type == 0x03)
            {
                var reader = new BinaryReader(new MemoryStream(message));
                reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
                if (type == 0x01)
                {
                    Execute(reply, Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new List<(string, object)>());
                }
                else
                {
                    var values = new List<(string, object)>();
                    try
                    {
                        // Only sp_executesql, sent by its procedure id, is run; SQL Server also
                        // runs other procedures and calls made by name.
                        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                            throw new NotSupportedException("only sp_executesql is served");
                        reader.ReadUInt16(); // option flags
                        while (reader.BaseStream.Position < message.Length)
                        {
                            string name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                            reader.ReadByte(); // status flags
                            values.Add((name, ReadValue(reader)));
                        }
                    }
                    catch (Exception e)
                    {
                        Error(reply, e.Message);
                        values.Clear();
                    }
                    if (values.Count > 0)
                        Execute(reply, (string)values[0].Item2, values.Skip(2).ToList());
                }
            }
            else
            {
                // An attention message is only acknowledged, because the batch it would cancel has
                // already run to its end before the next message is read.
                Done(reply, type == 0x06 ? 0x20 : 0, 0);
            }
            Send(stream, reply.BaseStream);
        }
    }
    catch (IOException)
    {
    }
}

void Execute(BinaryWriter w, string sql, List<(string Name, object Value)> values)
{
    // All connections share this one SQLite connection and run one batch at a time, where SQL
    // Server runs sessions side by side.
    lock (db)
    {
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var value in values)
                command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            bool more;
            do
            {
                long count = reader.RecordsAffected;
                if (reader.FieldCount > 0)
                {
                    count = 0;
                    var kinds = new string[reader.FieldCount];
                    var scales = new int[reader.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                        // Any other declared type, dates included, is sent as nvarchar text, where
                        // SQL Server would send a date or time type.
                        kinds[i] = declared.StartsWith("BIT") ? "bit" : declared.StartsWith("INT") ? "int"
                            : declared.StartsWith("NUMERIC") || declared.StartsWith("DECIMAL") ? "decimal" : "nvarchar";
                        var scale = Regex.Match(declared, @",\s*(\d+)");
                        scales[i] = scale.Success ? int.Parse(scale.Groups[1].Value) : 0;
                        w.Write(0); // user type
                        w.Write((ushort)1); // nullable
                        if (kinds[i] == "bit") w.Write(new byte[] { 0x68, 1 });
                        if (kinds[i] == "int") w.Write(new byte[] { 0x26, 4 });
                        if (kinds[i] == "decimal") w.Write(new byte[] { 0x6A, 17, 38, (byte)scales[i] });
                        if (kinds[i] == "nvarchar") { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); }
                        BVarChar(w, reader.GetName(i));
                    }
                    while (reader.Read())
                    {
                        count++;
                        w.Write((byte)0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            bool isNull = reader.IsDBNull(i);
                            if (kinds[i] == "nvarchar")
                            {
                                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(reader.GetString(i));
                                w.Write((ushort)(text?.Length ?? 0xFFFF));
                                if (text != null) w.Write(text);
                            }
                            else if (isNull) w.Write((byte)0);
                            else if (kinds[i] == "bit") w.Write(new byte[] { 1, (byte)(reader.GetBoolean(i) ? 1 : 0) });
                            else if (kinds[i] == "int") { w.Write((byte)4); w.Write(reader.GetInt32(i)); }
                            else
                            {
                                decimal number = reader.GetDecimal(i);
                                var magnitude = new BigInteger(Math.Round(Math.Abs(number) * (decimal)Math.Pow(10, scales[i]))).ToByteArray();
                                w.Write(new byte[] { 17, (byte)(number < 0 ? 0 : 1) });
                                w.Write(magnitude.Concat(new byte[16]).Take(16).ToArray());
                            }
                        }
                    }
                }
                more = reader.NextResult();
                Done(w, (more ? 1 : 0) | 0x10, count);
            } while (more);
        }
        catch (Exception e)
        {
            Error(w, e.Message);
        }
    }
}

static object ReadValue(BinaryReader r)
{
    byte type = r.ReadByte();
    if (type == 0xE7)
    {
        ushort max = r.ReadUInt16();
        r.ReadBytes(5); // collation
        if (max != 0xFFFF)
        {
            ushort length = r.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }
        // nvarchar(max) comes as PLP: a total length, then chunks up to one of length 0.
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var text = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk));
        return Encoding.Unicode.GetString(text.ToArray());
    }
    if (type == 0x6A || type == 0x6C)
    {
        r.ReadBytes(2); // length, precision
        byte scale = r.ReadByte(), length = r.ReadByte();
        if (length == 0) return null;
        bool positive = r.ReadByte() == 1;
        var magnitude = new BigInteger(r.ReadBytes(length - 1), isUnsigned: true);
        return (decimal)magnitude / (decimal)Math.Pow(10, scale) * (positive ? 1 : -1);
    }
    if (type == 0x26 || type == 0x68)
    {
        r.ReadByte();
        byte[] value = r.ReadBytes(r.ReadByte());
        if (value.Length == 0) return null;
        if (type == 0x68) return value[0] != 0;
        return new BigInteger(value) is var number && value.Length == 8 ? (object)(long)number : (int)number;
    }
    throw new NotSupportedException($"parameter type 0x{type:X2} is not served");
}

static (int, byte[]) ReadMessage(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    int type;
    do
    {
        if (!ReadExactly(stream, header)) return (0, null);
        type = header[0];
        var payload = new byte[(header[2] << 8 | header[3]) - 8];
        if (!ReadExactly(stream, payload)) return (0, null);
        message.Write(payload);
    } while ((header[1] & 1) == 0);
    return (type, message.ToArray());
}

static bool ReadExactly(Stream stream, byte[] buffer)
{
    try
    {
        stream.ReadExactly(buffer);
        return true;
    }
    catch (EndOfStreamException)
    {
        return false;
    }
}

static void Send(Stream stream, Stream reply)
{
    var data = ((MemoryStream)reply).ToArray();
    const int size = 4096 - 8;
    byte id = 1;
    int offset = 0;
    do
    {
        int length = Math.Min(size, data.Length - offset);
        bool last = offset + length == data.Length;
        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
        stream.Write(data, offset, length);
        offset += length;
    } while (offset < data.Length);
}

static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
{
    var content = new MemoryStream();
    body(new BinaryWriter(content));
    w.Write(type);
    w.Write((ushort)content.Length);
    w.Write(content.ToArray());
}

static void Done(BinaryWriter w, int status, long count)
{
    w.Write((byte)0xFD);
    w.Write((ushort)status);
    w.Write((ushort)0);
    w.Write(count);
}

static void Error(BinaryWriter w, string message)
{
    Console.Error.WriteLine(message);
    Token(w, 0xAA, b =>
    {
        b.Write(50000);
        b.Write(new byte[] { 1, 16 }); // state, class
        b.Write((ushort)message.Length);
        b.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(b, "SQL Server stand-in");
        BVarChar(b, "");
        b.Write(1); // line
    });
    Done(w, 0x02, 0);
}

static void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

// T-SQL's LIKE pattern as a regular expression: %, _, [abc], [a-z] and [^...].
static string LikeRegex(string pattern)
{
    var regex = new StringBuilder("^");
    for (int i = 0; i < pattern.Length; i++)
    {
        int close = pattern[i] == '[' ? pattern.IndexOf(']', i + 2) : -1;
        if (pattern[i] == '%') regex.Append(".*");
        else if (pattern[i] == '_') regex.Append('.');
        else if (close > 0)
        {
            string set = pattern.Substring(i + 1, close - i - 1).Replace(@"\", @"\\");
            regex.Append(set.StartsWith("^") ? "[^" + set.Substring(1) : "[" + set).Append(']');
            i = close;
        }
        else regex.Append(Regex.Escape(pattern[i].ToString()));
    }
    return regex.Append('$').ToString();
}
