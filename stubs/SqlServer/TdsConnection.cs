// Stand-in for SQL Server's network side: one TDS 7.4 connection (prelogin without encryption, login7,
// SQL batches, RPC calls of sp_executesql and of procedures by name, attention, and SqlBulkCopy's
// exchange ending in a bulk load packet). Statements go to the engine's Session.
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed class TdsConnection(Engine engine, TcpClient client)
{
    static readonly bool Trace = Environment.GetEnvironmentVariable("TDS_TRACE") == "1";
    readonly Stream net = client.GetStream();
    readonly MemoryStream output = new();
    BinaryWriter w;
    Session session;
    string bulkTable;
    int packetSize = 4096, lastDone = -1;
    byte packetId;

    public void Run()
    {
        w = new BinaryWriter(output);
        client.NoDelay = true;
        try
        {
            for (var (type, data) = Read(); data != null; (type, data) = Read())
            {
                byte doneToken = type == 3 ? (byte)0xFE : (byte)0xFD;
                try
                {
                    Handle(type, data);
                }
                catch (Exception e)
                {
                    if (Trace) Console.Error.WriteLine("ERROR " + e);
                    output.SetLength(0);
                    w.Write((byte)0xAA);
                    var err = new MemoryStream(); var ew = new BinaryWriter(err);
                    ew.Write(e is SqlError se ? se.Number : 50000); ew.Write((byte)1); ew.Write((byte)(type == 16 ? 14 : 16));
                    var msg = e is SqlError ? e.Message : e.GetBaseException().Message;
                    TdsTypes.UsVarChar(ew, msg.Length > 4000 ? msg[..4000] : msg);
                    TdsTypes.BVarChar(ew, "SqlServer"); TdsTypes.BVarChar(ew, ""); ew.Write(1);
                    w.Write((ushort)err.Length); w.Write(err.ToArray());
                    Done(doneToken, 0x02, 0, 0);
                }
                if (output.Length > 0) Send();
            }
        }
        catch (Exception e) { if (Trace) Console.Error.WriteLine("CLOSED " + e.Message); }
        finally { client.Dispose(); }
    }

    (int, byte[]) Read()
    {
        var ms = new MemoryStream();
        var h = new byte[8];
        do
        {
            if (!ReadExact(h)) return (0, null);
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!ReadExact(body)) return (0, null);
            ms.Write(body);
        } while ((h[1] & 1) == 0);
        return (h[0], ms.ToArray());
    }

    bool ReadExact(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send()
    {
        var buf = output.ToArray();
        output.SetLength(0); lastDone = -1;
        int off = 0;
        do
        {
            int n = Math.Min(packetSize - 8, buf.Length - off);
            var packet = new byte[n + 8];
            packet[0] = 4; packet[1] = (byte)(off + n == buf.Length ? 1 : 0); packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            packet[5] = 0x33; packet[6] = ++packetId;
            Array.Copy(buf, off, packet, 8, n);
            net.Write(packet);
            off += n;
        } while (off < buf.Length);
        net.Flush();
    }

    void Handle(int type, byte[] data)
    {
        switch (type)
        {
            case 18: Prelogin(); break;
            case 16: Login(data); break;
            case 1: Batch(Encoding.Unicode.GetString(data, SkipHeaders(data), data.Length - SkipHeaders(data))); break;
            case 3: Rpc(new TdsReader(data, SkipHeaders(data))); break;
            case 7: BulkLoad(new TdsReader(data)); break;
            case 6: if (Trace) Console.Error.WriteLine("ATTENTION"); Done(0xFD, 0x20, 0, 0); break; // attention: the request has been answered already
            default: throw new SqlError($"TDS packet type {type} is not supported");
        }
    }

    static int SkipHeaders(byte[] d) => d.Length >= 4 && BitConverter.ToInt32(d) is int n and >= 4 && n <= d.Length ? n : 0;

    void Prelogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off)
        w.Write([0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                 13, 0, 0x0F, 0xA1, 0, 0, 2, 0, 0]);
    }

    void Login(byte[] d)
    {
        var r = new TdsReader(d, 68);
        int at = r.U16(), len = r.U16();
        int requested = BitConverter.ToInt32(d, 8);
        // Only the database name is read from the login7 packet, so user name and password are
        // never checked, whereas SQL Server authenticates them and refuses a failed login.
        session = engine.Open(len > 0 ? Encoding.Unicode.GetString(d, at, len * 2) : "master");
        EnvChange(1, session.Database, "master");
        EnvChange(2, "us_english", "");
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(TdsTypes.Collation); w.Write((byte)0);
        int size = requested >= 512 && requested <= 32767 ? requested : 4096;
        EnvChange(4, size.ToString(), "4096");
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + 18 * 2 + 4)); w.Write((byte)1); w.Write([0x74, 0, 0, 4]);
        TdsTypes.BVarChar(w, "SqlServer stand-in"); w.Write([13, 0, 0x0F, 0xA1]);
        Done(0xFD, 0, 0, 0);
        Send();
        packetSize = size;
    }

    void EnvChange(byte type, string now, string old)
    {
        w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (now.Length + old.Length))); w.Write(type);
        TdsTypes.BVarChar(w, now); TdsTypes.BVarChar(w, old);
    }

    void Done(byte token, int status, int cmd, long count)
    {
        lastDone = (int)output.Position + 1;
        w.Write(token); w.Write((ushort)status); w.Write((ushort)cmd); w.Write(count);
    }

    // Result sets and counts, each ended by DONE (batch) or DONEINPROC (procedure) with DONE_MORE set
    void Results(List<Result> results, byte doneToken)
    {
        foreach (var r in results)
        {
            if (r.Columns != null)
            {
                var rows = r.Rows ?? [];
                var scales = new byte[r.Columns.Count];
                TdsTypes.ColMetadata(w, r.Columns, rows, scales);
                foreach (var row in rows) TdsTypes.Row(w, r.Columns, row, scales);
                Done(doneToken, 0x11, 0xC1, rows.Count);
            }
            else if (r.RecordsAffected >= 0) Done(doneToken, 0x11, 0xC3, r.RecordsAffected);
        }
    }

    void Batch(string sql)
    {
        if (Trace) Console.Error.WriteLine("BATCH " + sql);
        var m = Regex.Match(sql, @"^\s*select @@trancount;\s*SET FMTONLY ON select \* from (.+?)\s+SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        Match ib;
        List<Result> results;
        if (m.Success)
        {
            // SqlBulkCopy's look at the target: @@trancount, the table's columns, their collations
            var cols = session.DescribeTable(m.Groups[1].Value);
            // The first result always reports a transaction count of 0, and the third gives NULL
            // for every column's collation, whereas SQL Server reports the session's real
            // @@trancount and each character column's actual collation.
            results =
            [
                new Result { Columns = [new Column { Name = "", SqlType = "int" }], Rows = [[0]] },
                new Result { Columns = cols, Rows = [] },
                new Result
                {
                    Columns = [new Column { Name = "colid", SqlType = "int" }, new Column { Name = "name" }, new Column { Name = "tds_collation", SqlType = "varbinary" }, new Column { Name = "collation_name" }],
                    Rows = cols.Select((c, i) => new object[] { i + 1, c.Name, DBNull.Value, DBNull.Value }).ToList()
                },
            ];
        }
        else if ((ib = Regex.Match(sql, @"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            bulkTable = ib.Groups[1].Value;
            results = [];
        }
        else results = session.Execute(sql, []);
        Results(results, 0xFD);
        if (lastDone < 0) Done(0xFD, 0, 0, 0);
        else output.GetBuffer()[lastDone] &= 0xFE; // the last DONE ends the response
    }

    void Rpc(TdsReader r)
    {
        while (r.More)
        {
            int nameLen = r.U16();
            string name = nameLen == 0xFFFF ? null : r.Chars(nameLen);
            int procId = nameLen == 0xFFFF ? r.U16() : 0;
            r.U16(); // option flags
            var ps = new List<Param>();
            while (r.More && r.Peek != 0xFF && r.Peek != 0xFE && r.Peek != 0x80)
            {
                string pn = r.BVarChar();
                r.U8(); // status flags (output parameters get no value back)
                ps.Add(new Param { Name = pn.Length == 0 ? null : pn, Value = r.Value(r.TypeInfo()) });
            }
            if (Trace) Console.Error.WriteLine($"RPC {name ?? procId.ToString()} " + string.Join(", ", ps.Select(p => $"{p.Name}={p.Value}")));
            List<Result> results;
            // Of the procedure ids that a client may send in place of a name, only 10
            // (sp_executesql) is handled; any other id raises an error, whereas SQL Server also
            // runs the other system procedures reachable by id.
            if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                results = session.Execute((string)ps[0].Value, ps.Skip(2).ToList());
            else if (name == null)
                throw new SqlError($"RPC procedure id {procId} is not supported");
            else
                results = session.ExecuteProcedure(name, ps);
            Results(results, 0xFF);
            w.Write((byte)0x79); w.Write(results.LastOrDefault(x => x.ReturnStatus != null)?.ReturnStatus ?? 0);
            if (r.More) r.U8(); // batch separator before the next RPC
            Done(0xFE, r.More ? 1 : 0, 0xE0, 0);
        }
    }

    void BulkLoad(TdsReader r)
    {
        if (r.U8() != 0x81) throw new SqlError("bulk load data must start with COLMETADATA");
        var names = new List<string>();
        var types = new List<(byte, int, byte)>();
        for (int n = r.U16(), i = 0; i < n && n != 0xFFFF; i++)
        {
            r.I32(); r.U16(); // user type, flags
            types.Add(r.TypeInfo());
            names.Add(r.BVarChar());
        }
        var rows = new List<object[]>();
        while (r.More && r.U8() == 0xD1)
            rows.Add(types.Select(t => r.Value(t)).ToArray());
        if (Trace) Console.Error.WriteLine($"BULK {bulkTable} ({string.Join(", ", names)}) {rows.Count} rows");
        session.BulkInsert(bulkTable, names, rows);
        Done(0xFD, 0x10, 0xC3, rows.Count);
    }
}
