// Stand-in for SQL Server's network side: TDS 7.4 data types read from RPC parameters and bulk load rows,
// and written into result sets (COLMETADATA / ROW) from the engine's column types.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public bool More => Pos < data.Length;
    public byte Peek => data[Pos];
    public byte U8() => data[Pos++];
    public int U16() { Pos += 2; return data[Pos - 2] | data[Pos - 1] << 8; }
    public int I32() { Pos += 4; return BitConverter.ToInt32(data, Pos - 4); }
    public long I64() { Pos += 8; return BitConverter.ToInt64(data, Pos - 8); }
    public byte[] Bytes(int n) { var b = data.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Chars(int n) { Pos += n * 2; return Encoding.Unicode.GetString(data, Pos - n * 2, n * 2); }
    public string BVarChar() => Chars(U8());

    // TYPE_INFO: the type byte and its length / precision / scale
    public (byte T, int Len, byte Scale) TypeInfo()
    {
        byte t = U8();
        switch (t)
        {
            case 0x30: case 0x32: return (t, 1, 0);
            case 0x34: return (t, 2, 0);
            case 0x38: case 0x3A: case 0x3B: case 0x7A: return (t, 4, 0);
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: return (t, 8, 0);
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: return (t, U8(), 0);
            case 0x6A: case 0x6C: case 0x37: case 0x3F: { int len = U8(); U8(); return (t, len, U8()); }
            case 0x28: return (t, 0, 0);
            case 0x29: case 0x2A: case 0x2B: return (t, 0, U8());
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: { int len = U16(); Pos += 5; return (t, len, 0); }
            case 0xA5: case 0xAD: return (t, U16(), 0);
            case 0x23: case 0x63: case 0x22: { int len = I32(); if (t != 0x22) Pos += 5; return (t, len, 0); }
            // Types without a case here, such as xml or sql_variant, throw in this stub, while SQL
            // Server accepts them as parameter and bulk load types.
            default: throw new SqlError($"TDS type 0x{t:X2} is not supported");
        }
    }

    // One value of the given type; DBNull.Value for NULL
    public object Value((byte T, int Len, byte Scale) ti)
    {
        byte t = ti.T;
        byte[] b;
        switch (t)
        {
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B: case 0x7A: case 0x3C: case 0x3D: case 0x3E: case 0x7F:
                b = Bytes(ti.Len); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                if (ti.Len == 0xFFFF) { b = Plp(); break; }
                int n = U16(); if (n == 0xFFFF) return DBNull.Value; b = Bytes(n); break;
            case 0x23: case 0x63: case 0x22:
                int p = U8(); if (p == 0) return DBNull.Value; Pos += p + 8; b = Bytes(I32()); break;
            default:
                int m = U8(); if (m == 0) return DBNull.Value; b = Bytes(m); break;
        }
        if (b == null) return DBNull.Value;
        switch (t)
        {
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return b.Length switch { 1 => (int)b[0], 2 => (int)BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x32: case 0x68: return b[0] != 0;
            case 0x3B: case 0x3E: case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x3C: case 0x7A: case 0x6E:
                return (b.Length == 4 ? BitConverter.ToInt32(b) : (long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
            case 0x3A: case 0x3D: case 0x6F:
                return b.Length == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToInt32(b, 4) * (10000000 / 300.0)));
            case 0x37: case 0x3F: case 0x6A: case 0x6C:
                var v = (decimal)new BigInteger(b.AsSpan(1), isUnsigned: true) / (decimal)BigInteger.Pow(10, ti.Scale);
                return b[0] == 0 ? -v : v;
            case 0x24: return new Guid(b).ToString().ToUpperInvariant();
            case 0x28: case 0x29: case 0x2A: case 0x2B:
                int timeLen = t == 0x28 ? 0 : t == 0x29 ? b.Length : b.Length - (t == 0x2A ? 3 : 5);
                long units = 0; for (int i = timeLen - 1; i >= 0; i--) units = units << 8 | b[i];
                var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - ti.Scale));
                if (t == 0x29) return time.ToString();
                return new DateTime(1, 1, 1).AddDays(b[timeLen] | b[timeLen + 1] << 8 | b[timeLen + 2] << 16) + time;
            case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(b);
            // Non-Unicode text is always decoded as Latin-1 here, whatever collation TypeInfo
            // skipped over; SQL Server decodes it with the code page of the value's collation.
            case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(b);
            default: return b;
        }
    }

    byte[] Plp()
    {
        if (I64() == -1) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

static class TdsTypes
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, case-insensitive

    static int Scale(decimal d) => (decimal.GetBits(d)[3] >> 16) & 0xFF;

    // COLMETADATA for the engine's columns; decimal columns get the largest scale among their values
    public static void ColMetadata(BinaryWriter w, List<Column> cols, List<object[]> rows, byte[] scales)
    {
        w.Write((byte)0x81); w.Write((ushort)cols.Count);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            w.Write(0); w.Write((ushort)((c.Nullable ? 1 : 0) | 0x08));
            switch (c.SqlType?.ToLowerInvariant())
            {
                case "int": w.Write((byte)0x26); w.Write((byte)4); break;
                case "bigint": w.Write((byte)0x26); w.Write((byte)8); break;
                case "float": w.Write((byte)0x6D); w.Write((byte)8); break;
                case "datetime": w.Write((byte)0x6F); w.Write((byte)8); break;
                case "bit": w.Write((byte)0x68); w.Write((byte)1); break;
                case "decimal":
                    int s = -1; // no values (as for SqlBulkCopy's look at the table): 10 decimals
                    foreach (var r in rows) if (r[i] != DBNull.Value && r[i] != null) s = Math.Max(s, Scale(ToDecimal(r[i])));
                    if (s < 0) s = 10;
                    scales[i] = (byte)Math.Min(s, 38);
                    // Precision is always sent as 38 in this stub, where SQL Server sends the
                    // column's declared precision and scale.
                    w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(scales[i]); break;
                case "varbinary": w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                // Every type without a case, such as varchar, nchar or date, goes out as
                // nvarchar(max) with one fixed collation; SQL Server describes each column with
                // its own type, length and collation.
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            BVarChar(w, c.Name ?? "");
        }
    }

    public static void Row(BinaryWriter w, List<Column> cols, object[] row, byte[] scales)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < cols.Count; i++)
        {
            object v = row[i];
            bool isNull = v == null || v == DBNull.Value;
            string type = cols[i].SqlType?.ToLowerInvariant();
            switch (type)
            {
                case "int": if (isNull) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v is string s0 ? decimal.Parse(s0, NumberStyles.Float, Inv) : v, Inv)); } break;
                case "bigint": if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v is string s1 ? decimal.Parse(s1, NumberStyles.Float, Inv) : v, Inv)); } break;
                case "float": if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); } break;
                case "bit":
                    if (isNull) w.Write((byte)0);
                    else { w.Write((byte)1); w.Write((byte)(v is bool bo ? (bo ? 1 : 0) : v is string s2 ? (s2 == "1" || s2.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToDouble(v, Inv) != 0 ? 1 : 0)); }
                    break;
                case "datetime":
                    if (isNull) { w.Write((byte)0); break; }
                    var dt = v is DateTime d ? d : DateTime.Parse(Convert.ToString(v, Inv), Inv);
                    long t300 = (long)Math.Round(dt.TimeOfDay.Ticks / (10000000 / 300.0));
                    int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    if (t300 >= 25920000) { t300 = 0; days++; }
                    w.Write((byte)8); w.Write(days); w.Write((int)t300); break;
                case "decimal":
                    if (isNull) { w.Write((byte)0); break; }
                    var dec = ToDecimal(v); int sc = scales[i];
                    if (Scale(dec) > sc) dec = Math.Round(dec, sc);
                    var bits = decimal.GetBits(dec);
                    var mant = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mant *= BigInteger.Pow(10, sc - Scale(dec));
                    var mb = new byte[16]; mant.TryWriteBytes(mb, out _, isUnsigned: true);
                    w.Write((byte)17); w.Write((byte)(dec < 0 ? 0 : 1)); w.Write(mb); break;
                case "varbinary":
                    Plp(w, isNull ? null : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv))); break;
                default:
                    Plp(w, isNull ? null : Encoding.Unicode.GetBytes(v is DateTime dv ? dv.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) : v is double db ? db.ToString("R", Inv) : Convert.ToString(v, Inv))); break;
            }
        }
    }

    static decimal ToDecimal(object v) => v is string s ? decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);

    static void Plp(BinaryWriter w, byte[] b)
    {
        if (b == null) { w.Write(-1L); return; }
        w.Write((long)b.Length);
        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
        w.Write(0);
    }

    public static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    public static void UsVarChar(BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
}
