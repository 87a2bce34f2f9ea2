// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): one client session.
// Login against sql_logins, T-SQL batches carried out statement by statement (DECLARE, SET, IF, WHILE, TRY/CATCH,
// RAISERROR, PRINT, EXEC, EXECUTE AS/REVERT, SET CONTEXT_INFO...), queries rewritten and run on PostgreSQL,
// stored procedures as PostgreSQL functions (RPC, sp_executesql, sp_procedure_params_100_managed), answers as TDS tokens.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

/// <summary>
/// Runs one client connection. After PRELOGIN and LOGIN7 it reads TDS requests one at a time,
/// builds each reply in a W writer and sends it, carrying batches and RPCs out on its own
/// PostgreSQL connection. Login compares the name, ignoring case, and the password against the
/// sql_logins table instead of SQL Server logins. SyncPg passes session state such as the EXECUTE
/// AS login, CONTEXT_INFO and spid to PostgreSQL as set_config values.
/// </summary>
sealed class SqlErr : Exception
{
    public int Number, Class, State, Line; public string Proc;
    public SqlErr(int number, string msg, int cls = 16, int state = 1, string proc = "", int line = 1) : base(msg)
    { Number = number; Class = cls; State = state; Proc = proc ?? ""; Line = line; }
}
sealed class Var { public SqlType Type; public object Value; }
sealed class Arg { public string Name; public object Value; public SqlType Type; public bool Output, Default; public object Out; }
sealed class Proc { public string Schema, Name, RetType; public bool RetSet; public int Defaults; public List<(string Name, char Mode, string Type)> Args = new(); }
sealed class Stop : Exception { }   // RETURN, or the end of a batch after an error
sealed class LoopJump : Exception { public bool Break; }

sealed partial class Session
{
    public static string PgConn, ServerName = Environment.MachineName.ToUpperInvariant();
    public static Dictionary<string, string> Spelling = new();   // lower-case name -> spelling in stubs/SqlServer/*.sql (table sql_spelling)
    static int nextSpid = 50;

    readonly Packets io; readonly Stream net;
    NpgsqlConnection pg; NpgsqlTransaction tx; W w;
    ushort spid; string login, database;
    readonly Stack<string> execAs = new(); int? contextInfo; bool noCount;
    Dictionary<string, Var> vars = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, string> words = new();
    int depth, tryDepth, lastError, line; long rowCount;
    SqlErr caught;
    readonly List<PostgresNotice> notices = new();

    public Session(Stream s) { net = s; io = new Packets(s); }

    public void Run()
    {
        try
        {
            var msg = io.Read(out byte type, out _);
            if (msg != null && type == Packets.PreLogin) { PreLogin(); msg = io.Read(out type, out _); }
            if (msg == null || type != Packets.Login7 || !Login(msg)) return;
            while ((msg = io.Read(out type, out byte status)) != null)
            {
                w = new W();
                try
                {
                    if ((status & 0x18) != 0) Reset();
                    // An attention is answered with an acknowledging DONE only. Requests are read
                    // one after another, each run to completion first, so unlike SQL Server no
                    // running statement is cancelled.
                    if (type == Packets.Attention) { w.Done(0xFD, W.Attn, 0, 0); }
                    else if (type == Packets.Batch) { int h = BitConverter.ToInt32(msg, 0); Batch(Encoding.Unicode.GetString(msg, h, msg.Length - h)); }
                    else if (type == Packets.Rpc) Rpc(msg);
                    else { Emit(new SqlErr(50000, $"Petición TDS de tipo {type} no admitida por el servidor de pruebas.")); w.Done(0xFD, W.Error, 0, 0); }
                }
                catch (Exception e) when (e is not IOException)
                {
                    Console.Error.WriteLine($"[spid {spid}] {e}");
                    // Any unexpected exception reaches the client as error 50000 carrying the
                    // exception's message, not as a SQL Server error number.
                    w = new W(); Emit(new SqlErr(50000, "Error interno del servidor de pruebas: " + e.Message)); w.Done(0xFD, W.Error, 0, 0);
                }
                io.Send(Packets.Reply, w.M.ToArray());
                if (Log) Console.Error.WriteLine($"[spid {spid}] request {type} done");
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { pg?.Dispose(); net.Dispose(); }
    }

    // ---------- login ----------
    void PreLogin()
    {   // VERSION 16.0.1000, ENCRYPTION = not supported (so no TLS), INSTOPT, THREADID, MARS off
        var opts = new (byte, byte[])[] { (0, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        var w = new W(); int off = opts.Length * 5 + 1;
        foreach (var (t, d) in opts) { w.B(t); w.B((byte)(off >> 8)); w.B((byte)off); w.B((byte)(d.Length >> 8)); w.B((byte)d.Length); off += d.Length; }
        w.B(0xFF); foreach (var (_, d) in opts) w.Bytes(d);
        io.Send(Packets.Reply, w.M.ToArray());
    }

    bool Login(byte[] m)
    {
        string F(int at) { int o = BitConverter.ToUInt16(m, at), n = BitConverter.ToUInt16(m, at + 2); return Encoding.Unicode.GetString(m, o, n * 2); }
        int size = BitConverter.ToInt32(m, 8);
        string user = F(40), db = F(68);
        int po = BitConverter.ToUInt16(m, 44), pn = BitConverter.ToUInt16(m, 46);
        var pw = new byte[pn * 2];
        for (int i = 0; i < pw.Length; i++) { int b = m[po + i] ^ 0xA5; pw[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF); }
        string password = Encoding.Unicode.GetString(pw);
        w = new W();
        try
        {
            pg = new NpgsqlConnection(PgConn); pg.Open();
            using (var fast = new NpgsqlCommand("SET synchronous_commit = off", pg)) fast.ExecuteNonQuery();   // a stand-in: no waiting on disk
            pg.Notice += (_, e) => notices.Add(e.Notice);
            using var cmd = new NpgsqlCommand("SELECT name FROM sql_logins WHERE lower(name) = lower($1) AND password = $2", pg);
            cmd.Parameters.Add(new() { Value = user }); cmd.Parameters.Add(new() { Value = password });
            login = cmd.ExecuteScalar() as string;
        }
        catch (Exception e)
        {   // the stand-in's own database is out of reach
            Console.Error.WriteLine(e.Message);
            // Any PostgreSQL failure during login is reported as error 4060, whatever its cause.
            w.Message(true, 4060, 1, 11, $"No se puede abrir la base de datos \"{db}\" solicitada por el inicio de sesión (PostgreSQL: {e.Message}).", ServerName, "", 1);
            w.Done(0xFD, W.Error, 0, 0); io.Send(Packets.Reply, w.M.ToArray()); return false;
        }
        if (login == null)
        {
            w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.", ServerName, "", 1); w.Done(0xFD, W.Error, 0, 0);
            io.Send(Packets.Reply, w.M.ToArray()); return false;
        }
        spid = (ushort)Interlocked.Increment(ref nextSpid); io.Spid = spid;
        database = db != "" ? db : pg.Database;
        io.Size = size is >= 512 and <= 32767 ? size : 4096;
        SyncPg();
        w.EnvChange(1, database, "master"); w.EnvCollation(); w.EnvChange(4, io.Size.ToString(), "4096");
        w.LoginAck("Microsoft SQL Server"); w.Done(0xFD, 0, 0, 0);
        io.Send(Packets.Reply, w.M.ToArray());
        return true;
    }

    void Reset()
    {   // the pooled connection is handed on: forget EXECUTE AS, CONTEXT_INFO and SET options
        execAs.Clear(); contextInfo = null; noCount = false;
        if (tx != null) { tx.Rollback(); tx = null; }
        SyncPg(); DateOrder("MDY");
    }

    void SyncPg()
    {
        using var cmd = new NpgsqlCommand("SELECT set_config('calnerel.login', $1, false), set_config('calnerel.original_login', $2, false), " +
            "set_config('calnerel.context_info', $3, false), set_config('calnerel.spid', $4, false), set_config('calnerel.db_name', $5, false), " +
            "set_config('calnerel.server_name', $6, false)", pg);
        foreach (var v in new[] { execAs.Count > 0 ? execAs.Peek() : login, login, contextInfo?.ToString() ?? "", spid.ToString(), database, ServerName })
            cmd.Parameters.Add(new() { Value = v });
        cmd.ExecuteNonQuery();
    }

    // ---------- messages ----------
    void Emit(SqlErr e) { lastError = e.Class >= 11 ? e.Number : lastError; w.Message(e.Class >= 11, e.Number, e.State, e.Class, e.Message, ServerName, e.Proc, e.Line); }
    void Raise(SqlErr e) { if (e.Class >= 11 && tryDepth > 0) throw e; Emit(e); }

    static readonly Regex HintRx = new(@"^\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*(\d+)\s*)?$"), WhereRx = new(@"function (?:\w+\.)?(\w+)\(.*?\) line (\d+)");
    SqlErr FromPg(string msg, string hint, string where, int cls, int number)
    {
        int state = 1; string proc = ""; int ln = line;
        var h = HintRx.Match(hint ?? "");
        if (h.Success) { cls = int.Parse(h.Groups[1].Value); state = int.Parse(h.Groups[2].Value); if (h.Groups[3].Success) number = int.Parse(h.Groups[3].Value); }
        var wm = WhereRx.Match(where ?? "");
        if (wm.Success) { proc = Restore(wm.Groups[1].Value); ln = int.Parse(wm.Groups[2].Value); }
        return new SqlErr(number, msg, cls, state, proc, ln);
    }

    SqlErr FromPg(PostgresException e)
    {
        var err = FromPg(e.MessageText, e.Hint, e.Where, 16, 50000);
        if (HintRx.IsMatch(e.Hint ?? "")) return err;
        // SQLSTATEs not listed below become error 50000 with PostgreSQL's own text, where SQL
        // Server would give its own number. The mapped messages are in Spanish whatever language
        // the client asked for.
        string Q1() => Regex.Match(e.MessageText, "\"([^\"]+)\"").Groups[1].Value;
        (err.Number, var text) = e.SqlState switch
        {
            "42P01" => (208, $"El nombre de objeto '{Restore(Q1())}' no es válido."),
            "42703" => (207, $"El nombre de columna '{Restore(Q1().Split('.').Last())}' no es válido."),
            "42883" => (2812, $"No se encontró el procedimiento almacenado '{Restore(Regex.Match(e.MessageText, @"(\w+)\(").Groups[1].Value)}'."),
            "23505" => (2627, "Infracción de la restricción UNIQUE KEY. " + e.MessageText),
            "23503" => (547, "Conflicto de la instrucción con la restricción FOREIGN KEY. " + e.MessageText),
            "23502" => (515, $"No se puede insertar el valor NULL en la columna '{Restore(Q1())}'. " + e.MessageText),
            "22012" => (8134, "Se encontró un error de división entre cero."),
            "40P01" => (1205, $"La transacción (id. de proceso {spid}) quedó en interbloqueo en recursos de bloqueo con otro proceso y fue elegida como sujeto del interbloqueo. Ejecute de nuevo la transacción."),
            "22P02" or "22007" or "22008" or "22003" => (245, "Error de conversión: " + e.MessageText),
            "42601" => (102, "Sintaxis incorrecta: " + e.MessageText),
            _ => (50000, e.MessageText)
        };
        return new SqlErr(err.Number, text, err.Class, err.State, err.Proc, err.Line);
    }

    void FlushNotices()
    {
        var list = notices.ToList(); notices.Clear();
        foreach (var n in list)
        {
            var e = FromPg(n.MessageText, n.Hint, n.Where, n.Severity is "WARNING" ? 10 : 0, 0);
            if (e.Class >= 11 && e.Number == 0) e.Number = 50000;
            Raise(e);
        }
    }

    // ---------- names ----------
    static readonly Regex WordRx = new(@"[A-Za-z_][A-Za-z0-9_]*");
    static void AddWords(Dictionary<string, string> d, string text) { foreach (Match m in WordRx.Matches(text)) d.TryAdd(m.Value.ToLowerInvariant(), m.Value); }
    // PostgreSQL folds names to lower case: give them back as the batch or the stand-in's .sql files spell them.
    string Restore(string name)
    {
        if (name == "?column?") return "";
        if (name.Any(char.IsUpper)) return name;
        string k = name.ToLowerInvariant();
        return words.TryGetValue(k, out var s) || Spelling.TryGetValue(k, out s) ? s : name;
    }
}
