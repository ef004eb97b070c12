// SQL Server stand-in: a small TDS 7.4 listener on 127.0.0.1 that answers the part of the protocol
// that the plug-in's SqlClient uses and hands each statement to PostgreSQL through Npgsql.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

// Each client connection gets its own thread and its own PostgreSQL connection, and each client
// message gets one reply until the client drops and Read throws.
var port = int.Parse(Environment.GetEnvironmentVariable("MSSQL_PORT") ?? "1433");
var postgres = Environment.GetEnvironmentVariable("PG_CONNECTION") ?? "Host=127.0.0.1;Username=mercator;Password=mercator;Database=mercator";
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // Latin1_General_CI_AS
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => { try { Serve(client.GetStream()); } catch (Exception) { } client.Close(); }).Start();
}

void Serve(NetworkStream net)
{
    int packetSize = 4096;
    using var db = new NpgsqlConnection(postgres);
    while (true)
    {
        var (type, m) = Read(net);
        var reply = new MemoryStream();
        var w = new BinaryWriter(reply);
        try
        {
            if (type == 18)  // PRELOGIN: VERSION 14.0, ENCRYPTION not supported
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
            else if (type == 16)  // LOGIN7: any user and password
            {
                packetSize = BitConverter.ToInt32(m, 8);
                db.Open();
                Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(collation); b.Write((byte)0); });
                Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 14, 0, 0, 0 }); });
                Done(w, 0, 0);
            }
            else if (type == 1)  // SQL batch, after ALL_HEADERS
                Exec(w, db, Encoding.Unicode.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)), new());
            else if (type == 3)  // RPC: sp_executesql with the statement, its declarations, then NVARCHAR values
            {
                int p = BitConverter.ToInt32(m, 0);
                int name = BitConverter.ToUInt16(m, p);
                p += (name == 0xFFFF ? 4 : 2 + name * 2) + 2;
                var values = new List<(string, string?)>();
                while (p < m.Length)
                {
                    string parameter = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                    p += 1 + m[p] * 2 + 1 + 1 + 2 + 5;  // name, status, type, max length, collation
                    int length = BitConverter.ToUInt16(m, p);
                    values.Add((parameter, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 2, length)));
                    p += 2 + (length == 0xFFFF ? 0 : length);
                }
                Exec(w, db, values[0].Item2!, values.Skip(2).ToList());
            }
        }
        catch (Exception exc)
        {
            Token(w, 0xAA, b =>
            {
                // Every error goes out as number 50000, state 1, class 16 with the PostgreSQL
                // message text, unlike SQL Server, which sends each error's own number, state and
                // severity.
                b.Write(50000); b.Write((byte)1); b.Write((byte)16);
                b.Write((ushort)exc.Message.Length); b.Write(Encoding.Unicode.GetBytes(exc.Message));
                BVarChar(b, "stand-in"); BVarChar(b, ""); b.Write(0);
            });
            Done(w, 2, 0);
        }
        Send(net, reply.ToArray(), packetSize);
    }
}

// Runs one statement or batch; single-quoted aliases become PostgreSQL's double-quoted ones, and
// parameters go untyped so that PostgreSQL infers their type from the column.
void Exec(BinaryWriter w, NpgsqlConnection db, string sql, List<(string, string?)> parameters)
{
    using var cmd = new NpgsqlCommand(Regex.Replace(sql, @"(?i)\bAS\s+'([^']*)'", "AS \"$1\""), db);
    foreach (var (name, value) in parameters)
        cmd.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = (object?)value ?? DBNull.Value });
    using var r = cmd.ExecuteReader();
    do
    {
        if (r.FieldCount == 0) continue;
        var types = new byte[r.FieldCount];
        w.Write((byte)0x81); w.Write((ushort)r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++)
        {
            var t = r.GetFieldType(i);
            // All integer columns, bigint included, go out as a 4-byte int, and every decimal,
            // real or double as an 8-byte float, unlike SQL Server, which sends bigint in 8 bytes
            // and decimal with its precision and scale.
            types[i] = t == typeof(bool) ? (byte)0x68 : t == typeof(int) || t == typeof(short) || t == typeof(long) ? (byte)0x26
                : t == typeof(decimal) || t == typeof(double) || t == typeof(float) ? (byte)0x6D : t == typeof(DateTime) ? (byte)0x6F : (byte)0xE7;
            w.Write(0); w.Write((ushort)1); w.Write(types[i]);  // user type, nullable, type
            if (types[i] == 0xE7) { w.Write((ushort)8000); w.Write(collation); }
            else w.Write(types[i] == 0x68 ? (byte)1 : types[i] == 0x26 ? (byte)4 : (byte)8);
            BVarChar(w, r.GetName(i));
        }
        long rows = 0;
        for (; r.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < r.FieldCount; i++)
            {
                var v = r.GetValue(i);
                if (v is DBNull) { if (types[i] == 0xE7) w.Write((ushort)0xFFFF); else w.Write((byte)0); }
                else if (types[i] == 0x68) { w.Write((byte)1); w.Write((bool)v); }
                else if (types[i] == 0x26) { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
                else if (types[i] == 0x6D) { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                else if (types[i] == 0x6F)
                {
                    var d = (DateTime)v - new DateTime(1900, 1, 1);
                    w.Write((byte)8); w.Write(d.Days); w.Write((int)(d.Ticks % TimeSpan.TicksPerDay * 300 / TimeSpan.TicksPerSecond));
                }
                else { var s = Encoding.Unicode.GetBytes(v.ToString()!); w.Write((ushort)s.Length); w.Write(s); }
            }
        }
        Done(w, 0x11, rows);
    } while (r.NextResult());
    Done(w, r.RecordsAffected < 0 ? (ushort)0 : (ushort)0x10, Math.Max(0, r.RecordsAffected));
}

void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
{
    var data = new MemoryStream();
    body(new BinaryWriter(data));
    w.Write(token); w.Write((ushort)data.Length); w.Write(data.ToArray());
}

void BVarChar(BinaryWriter w, string s)
{
    w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
}

void Done(BinaryWriter w, ushort status, long rows)
{
    w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(rows);
}

// A message from the client, joined from its packets.
(byte, byte[]) Read(Stream s)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        s.ReadExactly(header);
        var payload = new byte[(header[2] << 8 | header[3]) - 8];
        s.ReadExactly(payload);
        message.Write(payload);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

// A reply as tabular-result packets of the size the client asked for, the last marked end of message.
void Send(Stream s, byte[] data, int size)
{
    int offset = 0;
    byte id = 1;
    do
    {
        int n = Math.Min(size - 8, data.Length - offset);
        s.Write(new byte[] { 4, (byte)(offset + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
        s.Write(data, offset, n);
        offset += n;
    } while (offset < data.Length);
}
