// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): the TDS wire format
// (packets, the types SqlClient sends and reads, and the tokens of a server's answer).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

// A T-SQL type: Name is the lower-case base type name; Len is chars (strings) or bytes (binary), -1 for max.
sealed class SqlType
{
    public string Name; public int Len; public byte Prec, Scale;
    public SqlType(string name, int len = 0, byte prec = 0, byte scale = 0) { Name = name; Len = len; Prec = prec; Scale = scale; }
    public static readonly SqlType Int = new("int"), NVarMax = new("nvarchar", -1), Xml = new("xml"), Bit = new("bit"), SmallInt = new("smallint");
    public override string ToString() => Name + (Len != 0 ? $"({(Len < 0 ? "max" : Len)})" : "");

    public bool IsString => Name is "nvarchar" or "varchar" or "nchar" or "char" or "sysname" or "ntext" or "text";
    public bool IsBinary => Name is "varbinary" or "binary" or "image" or "timestamp" or "rowversion";
    byte Tds => (byte)(Name switch
    {
        "tinyint" or "smallint" or "int" or "bigint" => 0x26, "bit" => 0x68, "float" or "real" => 0x6D,
        "decimal" or "numeric" or "money" or "smallmoney" => 0x6A, "datetime" or "smalldatetime" => 0x6F, "datetime2" => 0x2A,
        "date" => 0x28, "time" => 0x29, "datetimeoffset" => 0x2B, "uniqueidentifier" => 0x24, "xml" => 0xF1,
        _ => IsBinary ? 0xA5 : 0xE7
    });
    bool Plp => Tds == 0xF1 || (Tds == 0xE7 && (Len < 0 || Len > 4000)) || (Tds == 0xA5 && (Len < 0 || Len > 8000));
    int IntSize => Name switch { "tinyint" => 1, "smallint" => 2, "bigint" => 8, _ => 4 };
    byte P => Name is "money" ? (byte)19 : Name is "smallmoney" ? (byte)10 : Prec == 0 ? (byte)18 : Prec;
    byte S => Name is "money" or "smallmoney" ? (byte)4 : Scale;
    static int DecLen(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;
    static int TimeLen(int s) => s <= 2 ? 3 : s <= 4 ? 4 : 5;
    static readonly DateTime Base1900 = new(1900, 1, 1);
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General CI_AS, as SqlClient expects one

    // Converts any value to the .NET type of this SQL type (null for NULL); throws on bad conversions.
    public object Coerce(object v)
    {
        if (v == null || v is DBNull) return null;
        var ci = CultureInfo.InvariantCulture;
        // A blank string becomes 0 for the integer types and bit, and null for the other
        // non-string types. SQL Server does otherwise for some of them: it converts an empty
        // string to 1900-01-01 for datetime and raises a conversion error for decimal.
        if (v is string s0 && !IsString && Name != "xml") { s0 = s0.Trim(); if (s0 == "" && Name is not ("uniqueidentifier")) return Name is "bit" or "tinyint" or "smallint" or "int" or "bigint" ? Coerce(0) : null; v = s0; }
        switch (Name)
        {
            case "tinyint": return Convert.ToByte(v is bool b1 ? (b1 ? 1 : 0) : v, ci);
            case "smallint": return Convert.ToInt16(v is bool b2 ? (b2 ? 1 : 0) : v, ci);
            case "int": return Convert.ToInt32(v is bool b3 ? (b3 ? 1 : 0) : v, ci);
            case "bigint": return Convert.ToInt64(v is bool b4 ? (b4 ? 1 : 0) : v, ci);
            case "bit": return v is string bs ? (bool.TryParse(bs, out var bb) ? bb : decimal.Parse(bs, ci) != 0) : Convert.ToBoolean(v, ci);
            case "float": return Convert.ToDouble(v, ci);
            case "real": return Convert.ToSingle(v, ci);
            case "decimal": case "numeric": case "money": case "smallmoney": return v is bool bd ? (bd ? 1m : 0m) : Convert.ToDecimal(v, ci);
            case "datetime": case "smalldatetime": case "datetime2": case "date":
                var d = v is DateTimeOffset dto ? dto.DateTime : v is DateOnly don ? don.ToDateTime(TimeOnly.MinValue) : v is string ds ? DateTime.Parse(ds, ci) : Convert.ToDateTime(v, ci);
                return Name == "date" ? d.Date : d;
            case "time": return v is TimeSpan ? v : v is TimeOnly to ? to.ToTimeSpan() : v is DateTime dt ? dt.TimeOfDay : TimeSpan.Parse(v.ToString(), ci);
            case "datetimeoffset": return v is DateTimeOffset ? v : v is DateTime dt2 ? new DateTimeOffset(DateTime.SpecifyKind(dt2, DateTimeKind.Unspecified), TimeSpan.Zero) : DateTimeOffset.Parse(v.ToString(), ci);
            case "uniqueidentifier": return v is Guid ? v : Guid.Parse(v.ToString());
        }
        if (IsBinary) return v is byte[] ? v : v is string sb ? Encoding.Unicode.GetBytes(sb) : v is int bi ? BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(bi)) : throw new InvalidCastException($"No se puede convertir {v.GetType().Name} a {Name}.");
        // Non-string values that go into a string type pass through Text. Text writes a DateTime
        // as yyyy-MM-dd HH:mm:ss, with .fff added when there is a time part, and a byte array as
        // 0x followed by hex. SQL Server's default conversion to nvarchar gives the "mon dd yyyy
        // hh:miAM" form for datetime, and it reads binary bytes as characters rather than writing
        // hex.
        return Text(v);
    }

    // The text form of a value as SQL Server converts it to nvarchar.
    public static string Text(object v) => v switch
    {
        null or DBNull => null, string s => s, bool b => b ? "1" : "0",
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero && d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => v.ToString()
    };

    public void WriteInfo(W w)
    {
        byte t = Tds; w.B(t);
        switch (t)
        {
            case 0x26: w.B((byte)IntSize); break;
            case 0x68: w.B(1); break;
            case 0x6D: w.B((byte)(Name == "real" ? 4 : 8)); break;
            case 0x6A: w.B((byte)DecLen(P)); w.B(P); w.B(S); break;
            case 0x6F: w.B(8); break;
            // time, datetime2 and datetimeoffset always report scale 7 here, whatever Scale holds.
            // WriteValue matches this by always writing 5 time bytes. SQL Server reports each
            // column's declared scale instead.
            case 0x2A: case 0x29: case 0x2B: w.B(7); break;
            case 0x24: w.B(16); break;
            case 0xF1: w.B(0); break;
            case 0xA5: w.U16((ushort)(Plp ? 0xFFFF : Len == 0 ? 8000 : Len)); break;
            case 0xE7: w.U16((ushort)(Plp ? 0xFFFF : Len == 0 ? 8000 : Len * 2)); w.Bytes(Collation); break;
        }
    }

    public void WriteValue(W w, object v)
    {
        v = Coerce(v);
        byte t = Tds;
        if (Plp)
        {
            if (v == null) { w.U64(ulong.MaxValue); return; }
            var data = v is byte[] bb ? bb : Encoding.Unicode.GetBytes((string)v);
            w.U64((ulong)data.Length);
            if (data.Length > 0) { w.U32((uint)data.Length); w.Bytes(data); }
            w.U32(0); return;
        }
        if (t == 0xE7 || t == 0xA5)
        {
            if (v == null) { w.U16(0xFFFF); return; }
            var data = v is byte[] bb ? bb : Encoding.Unicode.GetBytes((string)v);
            w.U16((ushort)data.Length); w.Bytes(data); return;
        }
        if (v == null) { w.B(0); return; }
        switch (t)
        {
            case 0x26:
                w.B((byte)IntSize);
                switch (IntSize) { case 1: w.B((byte)v); break; case 2: w.U16((ushort)(short)v); break; case 4: w.U32((uint)(int)v); break; default: w.U64((ulong)(long)v); break; }
                break;
            case 0x68: w.B(1); w.B((bool)v ? (byte)1 : (byte)0); break;
            case 0x6D: if (Name == "real") { w.B(4); w.U32(BitConverter.SingleToUInt32Bits((float)v)); } else { w.B(8); w.U64(BitConverter.DoubleToUInt64Bits((double)v)); } break;
            case 0x6A:
                {
                    decimal d = (decimal)v; int len = DecLen(P);
                    var bits = decimal.GetBits(d); int e = (bits[3] >> 16) & 0xFF;
                    var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                    mag = S >= e ? mag * BigInteger.Pow(10, S - e) : BigInteger.Divide(mag + 5 * BigInteger.Pow(10, e - S - 1), BigInteger.Pow(10, e - S));
                    w.B((byte)len); w.B(d < 0 ? (byte)0 : (byte)1);
                    var mb = mag.ToByteArray(isUnsigned: true, isBigEndian: false);
                    for (int i = 0; i < len - 1; i++) w.B(i < mb.Length ? mb[i] : (byte)0);
                    break;
                }
            case 0x6F:
                {
                    var d = (DateTime)v; int days = (int)(d.Date - Base1900).TotalDays;
                    long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    w.B(8); w.U32((uint)days); w.U32((uint)ticks); break;
                }
            case 0x28: { w.B(3); W3(w, ((DateTime)v).Date); break; }
            case 0x2A: { var d = (DateTime)v; w.B(8); W5(w, d.TimeOfDay.Ticks); W3(w, d.Date); break; }
            case 0x29: { w.B(5); W5(w, ((TimeSpan)v).Ticks); break; }
            case 0x2B: { var d = (DateTimeOffset)v; var u = d.UtcDateTime; w.B(10); W5(w, u.TimeOfDay.Ticks); W3(w, u.Date); w.U16((ushort)(short)d.Offset.TotalMinutes); break; }
            case 0x24: w.B(16); w.Bytes(((Guid)v).ToByteArray()); break;
        }
    }
    static void W3(W w, DateTime d) { int days = (int)(d - DateTime.MinValue).TotalDays; w.B((byte)days); w.B((byte)(days >> 8)); w.B((byte)(days >> 16)); }
    static void W5(W w, long ticks) { for (int i = 0; i < 5; i++) w.B((byte)(ticks >> (8 * i))); }

    // Reads a TYPE_INFO of a request (RPC parameter) and then its value.
    public static SqlType ReadInfo(R r, out byte tds)
    {
        byte t = tds = r.B();
        switch (t)
        {
            case 0x26: { int n = r.B(); return new(n == 1 ? "tinyint" : n == 2 ? "smallint" : n == 8 ? "bigint" : "int"); }
            case 0x30: return new("tinyint"); case 0x34: return new("smallint"); case 0x38: return new("int"); case 0x7F: return new("bigint");
            case 0x32: return new("bit"); case 0x3B: return new("real"); case 0x3E: return new("float"); case 0x3D: return new("datetime");
            case 0x68: r.B(); return new("bit");
            case 0x6D: return new(r.B() == 4 ? "real" : "float");
            case 0x6E: return new(r.B() == 4 ? "smallmoney" : "money");
            case 0x6A: case 0x6C: { r.B(); byte p = r.B(), s = r.B(); return new("decimal", 0, p, s); }
            case 0x6F: return new(r.B() == 4 ? "smalldatetime" : "datetime");
            case 0x28: return new("date");
            case 0x29: return new("time", 0, 0, r.B()); case 0x2A: return new("datetime2", 0, 0, r.B()); case 0x2B: return new("datetimeoffset", 0, 0, r.B());
            case 0x24: r.B(); return new("uniqueidentifier");
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: { int n = r.U16(); r.Skip(5); bool u = t is 0xE7 or 0xEF; return new(u ? "nvarchar" : "varchar", n == 0xFFFF ? -1 : u ? n / 2 : n); }
            case 0xA5: case 0xAD: { int n = r.U16(); return new("varbinary", n == 0xFFFF ? -1 : n); }
            case 0x63: case 0x23: r.U32(); r.Skip(5); return new(t == 0x63 ? "nvarchar" : "varchar", -1);
            case 0x22: r.U32(); return new("varbinary", -1);
            case 0xF1: if (r.B() != 0) { r.BStr(); r.BStr(); r.UsStr(); } return new("xml");
        }
        throw new NotSupportedException($"Tipo de parámetro TDS 0x{t:X2} no admitido por el servidor de pruebas.");
    }

    public object ReadValue(R r, byte t)
    {
        if (t is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD or 0xF1 or 0x63 or 0x23 or 0x22)
        {
            byte[] data;
            if (t is 0x63 or 0x23 or 0x22) { uint n = r.U32(); if (n == uint.MaxValue) return null; data = r.Bytes((int)n); }
            else if (Len < 0 || t == 0xF1)
            {
                ulong total = r.U64(); if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (uint n; (n = r.U32()) != 0;) ms.Write(r.Bytes((int)n));
                data = ms.ToArray();
            }
            else { int n = r.U16(); if (n == 0xFFFF) return null; data = r.Bytes(n); }
            if (t is 0xA5 or 0xAD or 0x22) return data;
            var s = t is 0xA7 or 0xAF or 0x23 ? Encoding.Latin1.GetString(data) : Encoding.Unicode.GetString(data);
            return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
        }
        int len = t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B => 4, 0x7F or 0x3E or 0x3D => 8, _ => r.B() };
        if (len == 0) return null;
        switch (Name)
        {
            case "tinyint": return r.B();
            case "smallint": return (short)r.U16();
            case "int": return (int)r.U32();
            case "bigint": return (long)r.U64();
            case "bit": return r.B() != 0;
            case "real": return BitConverter.UInt32BitsToSingle(r.U32());
            case "float": return BitConverter.UInt64BitsToDouble(r.U64());
            case "money": { long hi = (int)r.U32(); long lo = r.U32(); return ((hi << 32) | lo) / 10000m; }
            case "smallmoney": return (int)r.U32() / 10000m;
            case "decimal":
                {
                    bool pos = r.B() == 1; var mag = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
                    decimal d = (decimal)mag / (decimal)BigInteger.Pow(10, Scale); return pos ? d : -d;
                }
            case "datetime": { int days = (int)r.U32(); uint ticks = r.U32(); return Base1900.AddDays(days).AddTicks(ticks * TimeSpan.TicksPerSecond / 300); }
            case "smalldatetime": { int days = r.U16(); int mins = r.U16(); return Base1900.AddDays(days).AddMinutes(mins); }
            case "date": return R3(r);
            case "time": return TimeSpan.FromTicks(R5(r, len) * Pow10(7 - Scale));
            case "datetime2": { long tt = R5(r, len - 3) * Pow10(7 - Scale); return R3(r).AddTicks(tt); }
            case "datetimeoffset": { long tt = R5(r, len - 5) * Pow10(7 - Scale); var d = R3(r).AddTicks(tt); var off = TimeSpan.FromMinutes((short)r.U16()); return new DateTimeOffset(d + off, off); }
            case "uniqueidentifier": return new Guid(r.Bytes(16));
        }
        throw new NotSupportedException("Tipo no admitido: " + Name);
    }
    static long Pow10(int n) { long p = 1; while (n-- > 0) p *= 10; return p; }
    static DateTime R3(R r) { int d = r.B() | (r.B() << 8) | (r.B() << 16); return DateTime.MinValue.AddDays(d); }
    static long R5(R r, int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)r.B() << (8 * i); return v; }
}

// Little-endian reader over a request payload.
sealed class R
{
    readonly byte[] b; public int Pos;
    public R(byte[] data, int pos = 0) { b = data; Pos = pos; }
    public bool More => Pos < b.Length;
    public byte B() => b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public void Skip(int n) => Pos += n;
    public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BStr() => Ucs2(B());
    public string UsStr() => Ucs2(U16());
}

// Little-endian writer of an answer; the token helpers follow MS-TDS (TDS 7.4).
sealed class W
{
    public readonly MemoryStream M = new();
    public void B(byte v) => M.WriteByte(v);
    public void U16(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); M.Write(s); }
    public void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); M.Write(s); }
    public void U64(ulong v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(s, v); M.Write(s); }
    public void Bytes(byte[] v) => M.Write(v);
    public void BStr(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsStr(string s) { s ??= ""; if (s.Length > 32000) s = s[..32000]; U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    // Token with a 2-byte length in front of its body.
    void Sized(byte token, Action<W> body) { var t = new W(); body(t); B(token); U16((ushort)t.M.Length); Bytes(t.M.ToArray()); }

    public void ColMetadata(IList<(string Name, SqlType Type)> cols)
    {
        B(0x81); U16((ushort)cols.Count);
        // Every column is sent with the nullable flag and user type 0. SQL Server clears the
        // nullable flag for NOT NULL columns.
        foreach (var (name, type) in cols) { U32(0); U16(0x0001 | 0x0008); type.WriteInfo(this); BStr(name); }
    }
    public void Row(IList<(string Name, SqlType Type)> cols, object[] vals) { B(0xD1); for (int i = 0; i < cols.Count; i++) cols[i].Type.WriteValue(this, vals[i]); }
    public const ushort More = 0x01, Count = 0x10, Attn = 0x20, Error = 0x02;
    public void Done(byte token, ushort status, ushort curCmd, long count) { B(token); U16(status); U16(curCmd); U64((ulong)count); }
    public void ReturnStatus(int v) { B(0x79); U32((uint)v); }
    public void ReturnValue(int ordinal, string name, SqlType type, object v)
    {
        B(0xAC); U16((ushort)ordinal); BStr(name); B(0x01); U32(0); U16(0x0001); type.WriteInfo(this); type.WriteValue(this, v);
    }
    public void Message(bool error, int number, int state, int cls, string msg, string server, string proc, int line) =>
        Sized(error ? (byte)0xAA : (byte)0xAB, t => { t.U32((uint)number); t.B((byte)state); t.B((byte)cls); t.UsStr(msg); t.BStr(server); t.BStr(proc); t.U32((uint)line); });
    public void EnvChange(byte type, string nv, string ov) => Sized(0xE3, t => { t.B(type); t.BStr(nv); t.BStr(ov); });
    public void EnvCollation() => Sized(0xE3, t => { t.B(7); t.B(5); t.Bytes(SqlType.Collation); t.B(0); });
    public void LoginAck(string prog) => Sized(0xAD, t => { t.B(1); t.B(0x74); t.B(0); t.B(0); t.B(4); t.BStr(prog); t.B(16); t.B(0); t.B(0x03); t.B(0xE8); });
}

// Packets: 8-byte header (type, status, length big-endian, spid, packet id, window).
sealed class Packets
{
    readonly Stream s; public int Size = 4096; public ushort Spid;
    public Packets(Stream stream) { s = stream; }
    public const byte Batch = 1, Rpc = 3, Reply = 4, Attention = 6, Login7 = 16, PreLogin = 18;

    // Reads one whole message; null when the client has gone.
    public byte[] Read(out byte type, out byte status)
    {
        type = 0; status = 0; var ms = new MemoryStream(); var h = new byte[8]; bool first = true;
        while (true)
        {
            if (!Fill(h)) return null;
            if (first) { type = h[0]; status = h[1]; first = false; }
            int len = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2));
            var body = new byte[len - 8]; if (!Fill(body)) return null;
            ms.Write(body);
            if ((h[1] & 0x01) != 0) return ms.ToArray();
        }
    }
    bool Fill(byte[] buf)
    {
        for (int n = 0; n < buf.Length;) { int k = s.Read(buf, n, buf.Length - n); if (k <= 0) return false; n += k; }
        return true;
    }
    public void Send(byte type, byte[] data)
    {
        int max = Size - 8; byte id = 1; int off = 0;
        do
        {
            int n = Math.Min(max, data.Length - off); bool last = off + n >= data.Length;
            var h = new byte[8] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(Spid >> 8), (byte)Spid, id++, 0 };
            s.Write(h); s.Write(data, off, n); off += n;
        } while (off < data.Length);
        s.Flush();
    }
}
