// Stand-in for SQL Server: speaks as much of the TDS wire protocol as System.Data.SqlClient needs for
// this project's commands, and hands storage and SQL on to SQLite. Any login is accepted.
// dotnet run --project stubs/SqlServer -- PORT DBFILE [SQLFILE ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
if (!File.Exists(args[1]))
{
    using var db = new SqliteConnection(connectionString);
    db.Open();
    foreach (var file in args.Skip(2))
    {
        using var command = db.CreateCommand();
        command.CommandText = Translate(File.ReadAllText(file));
        command.ExecuteNonQuery();
    }
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{args[0]}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var db = new SqliteConnection(connectionString);
    using var stream = client.GetStream();
    db.Open();
    try
    {
        while (true)
        {
            var (type, data) = Receive(stream);
            var reply = new MemoryStream();
            var o = new BinaryWriter(reply);
            var r = new BinaryReader(new MemoryStream(data));
            if (type == 0x12) // PRELOGIN: VERSION, then ENCRYPTION not supported
                o.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10) // LOGIN7: LOGINACK, the collation, DONE
            {
                o.Write(new byte[] { 0xAD, 42, 0, 1, 0x74, 0, 0, 4 });
                Name(o, "SqlServerStandIn");
                o.Write(new byte[] { 16, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                Done(o, 0xFD, 0, 0, 0);
            }
            else if (type == 0x01) // SQL batch
            {
                r.ReadBytes(r.ReadInt32() - 4);
                Execute(db, o, Encoding.Unicode.GetString(r.ReadBytes(data.Length)), [], false);
            }
            else if (type == 0x03) // RPC: sp_executesql, then its named parameters
            {
                r.ReadBytes(r.ReadInt32() - 4);
                r.ReadBytes(6); // 0xFFFF, the procedure id 10, the option flags
                var parameters = new List<(string, object)>();
                while (r.BaseStream.Position < data.Length)
                {
                    var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte();
                    parameters.Add((name, Value(r)));
                }
                // Every RPC is run as sp_executesql: the first parameter is taken as the SQL and
                // the second is skipped. SQL Server would instead run whichever procedure the
                // request names.
                Execute(db, o, (string)parameters[0].Item2, parameters.Skip(2), true);
                o.Write((byte)0x79);
                o.Write(0);
                Done(o, 0xFE, 0, 0, 0);
            }
            else // attention, or anything else: DONE with the attention bit
                Done(o, 0xFD, 0x20, 0, 0);
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException)
    {
    }
}

static (int, byte[]) Receive(Stream stream)
{
    var data = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        data.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], data.ToArray());
}

static void Send(Stream stream, byte[] data)
{
    for (int at = 0, n; ; at += n)
    {
        n = Math.Min(4088, data.Length - at);
        var last = at + n == data.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
        stream.Write(data, at, n);
        if (last)
            break;
    }
}

static object Value(BinaryReader r)
{
    switch (r.ReadByte())
    {
        case 0xE7: // NVARCHAR: 2-byte length, or PLP chunks for NVARCHAR(MAX)
            var max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                var length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        case 0x26: // INTN
            r.ReadByte();
            var b = r.ReadBytes(r.ReadByte());
            return b.Length switch { 0 => DBNull.Value, 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
        case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 seconds; a date alone compares as a date
            r.ReadByte();
            if (r.ReadByte() == 0)
                return DBNull.Value;
            var time = new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddSeconds(Math.Round(r.ReadUInt32() / 300.0));
            // A DATETIME parameter reaches SQLite as text, and as a date alone when it has no time
            // of day. SQL Server keeps such a parameter a datetime value.
            return time.ToString(time.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss");
        case var type:
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
    }
}

static void Execute(SqliteConnection db, BinaryWriter o, string sql, IEnumerable<(string, object)> parameters, bool rpc)
{
    var done = (byte)(rpc ? 0xFF : 0xFD);
    try
    {
        using var command = db.CreateCommand();
        command.CommandText = Translate(sql);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                rows.Add(new object[reader.FieldCount]);
                reader.GetValues(rows[^1]);
            }
            // A column whose values are all integers is a BIGINT, any other an NVARCHAR(MAX).
            var integer = Enumerable.Range(0, reader.FieldCount)
                .Select(i => rows.Any(row => row[i] is long) && rows.All(row => row[i] is long or DBNull)).ToArray();
            o.Write((byte)0x81);
            o.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                o.Write(0);
                o.Write((ushort)1);
                // SQL Server reports each column's declared type. Here only these two types exist,
                // and they are chosen from the values, so a result with no rows gives every column
                // NVARCHAR(MAX).
                o.Write(integer[i] ? [0x26, 8] : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                Name(o, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                o.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    if (integer[i])
                    {
                        o.Write((byte)(row[i] is long ? 8 : 0));
                        if (row[i] is long value)
                            o.Write(value);
                        continue;
                    }
                    if (row[i] is DBNull)
                    {
                        o.Write(ulong.MaxValue);
                        continue;
                    }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                    o.Write((long)text.Length);
                    if (text.Length > 0)
                    {
                        o.Write(text.Length);
                        o.Write(text);
                    }
                    o.Write(0);
                }
            }
            Done(o, done, 0x11, 0xC1, rows.Count);
        } while (reader.NextResult());
        var affected = reader.RecordsAffected;
        Done(o, done, (affected >= 0 ? 0x10 : 0) | (rpc ? 1 : 0), 0, Math.Max(affected, 0));
    }
    catch (SqliteException e)
    {
        o.Write((byte)0xAA);
        o.Write((ushort)(14 + e.Message.Length * 2));
        // Every SQLite error goes out as number 50000, state 1, severity 16. SQL Server sends each
        // error's own number instead.
        o.Write(50000);
        o.Write((byte)1);
        o.Write((byte)16);
        o.Write((ushort)e.Message.Length);
        o.Write(Encoding.Unicode.GetBytes(e.Message));
        o.Write((ushort)0);
        o.Write(0);
        Done(o, done, rpc ? 3 : 2, 0, 0);
    }
}

static void Name(BinaryWriter o, string name)
{
    o.Write((byte)name.Length);
    o.Write(Encoding.Unicode.GetBytes(name));
}

static void Done(BinaryWriter o, byte token, int status, int command, long count)
{
    o.Write(token);
    o.Write((ushort)status);
    o.Write((ushort)command);
    o.Write(count);
}

// The T-SQL that this project uses and SQLite lacks.
static string Translate(string sql)
{
    const RegexOptions i = RegexOptions.IgnoreCase;
    // SQL Server runs T-SQL itself. Here only these forms are rewritten, and any other T-SQL
    // reaches SQLite unchanged.
    sql = Regex.Replace(sql, @"\bdbo\.", "", i);
    sql = Regex.Replace(sql, @"char\s*\(\s*max\s*\)", "char", i);
    sql = Regex.Replace(sql, @"\bconvert\s*\(\s*date\s*,\s*([^()]+?)\s*\)", "date($1)", i);
    sql = Regex.Replace(sql, @"\bcast\s*\(\s*([^()]+?)\s+as\s+date\s*\)", "date($1)", i);
    var top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", i);
    return top.Success
        ? sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value
        : sql;
}
