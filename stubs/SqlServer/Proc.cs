// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): stored procedures.
// A T-SQL procedure is a PostgreSQL function of the same name (conventions in 00_base.sql); EXEC in a batch and
// RPC calls run it with named arguments. Also sp_executesql and sp_procedure_params_100_managed (DeriveParameters).
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

sealed partial class Session
{
    static readonly bool Log = Environment.GetEnvironmentVariable("SQLSTUB_LOG") == "1";   // prints each PostgreSQL statement
    static string QI(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    SqlErr ToErr(Exception e) => e switch
    {
        SqlErr s => s,
        PostgresException p => FromPg(p),
        NotSupportedException or FormatException or InvalidCastException or OverflowException or NpgsqlException or KeyNotFoundException or ArgumentException
            => new SqlErr(e is FormatException or InvalidCastException or OverflowException ? 245 : 50000, e.Message, 16, 1, "", line),
        _ => null
    };

    void Rpc(byte[] msg)
    {
        var r = new R(msg, BitConverter.ToInt32(msg, 0));
        int nl = r.U16();
        // Only the procedure ID of sp_executesql is accepted; SQL Server also takes other
        // well-known IDs, such as those of sp_prepare and sp_execute.
        string name = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : throw new NotSupportedException("Solo sp_executesql se admite por identificador.")) : r.Ucs2(nl);
        r.U16();
        var args = new List<Arg>();
        while (r.More)
        {
            string pn = r.BStr(); byte st = r.B(); var t = SqlType.ReadInfo(r, out byte tds);
            args.Add(new Arg { Name = pn == "" ? null : pn, Type = t, Value = t.ReadValue(r, tds), Output = (st & 1) != 0, Default = (st & 2) != 0 });
        }
        words = new(); AddWords(words, name); vars = new(StringComparer.OrdinalIgnoreCase); tryDepth = 0; caught = null; depth = 1; line = 1;
        int status = 0; bool failed = false;
        try { status = Call(ProcName(name), args); }
        catch (Exception e) when (ToErr(e) is SqlErr err) { notices.Clear(); Emit(err); failed = true; }
        finally { depth = 0; }
        if (!failed)
        {
            w.ReturnStatus(status);
            for (int i = 0; i < args.Count; i++)
                if (args[i].Output) w.ReturnValue(i, args[i].Name ?? "", args[i].Type, args[i].Out);
        }
        w.Done(0xFE, failed ? W.Error : (ushort)0, 0, 0);
    }

    static string ProcName(string raw)
    {
        var parts = Regex.Matches(raw.Split(';')[0], @"\[((?:[^\]]|\]\])*)\]|""([^""]*)""|([^.\[\]""\s]+)");
        var m = parts[^1];
        // Only the last name part is kept, so database and schema qualifiers are dropped and
        // FindProc picks the schema itself, preferring public.
        return m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
    }

    void ExecStatement(ExecuteStatement e)
    {
        var spec = e.ExecuteSpecification;
        if (spec.ExecutableEntity is ExecutableStringList sl)
        {   // EXEC ('...') runs in a scope of its own
            string sql = string.Concat(sl.Strings.Select(x => SqlType.Text(Eval(x).V)));
            var saved = vars; vars = new(StringComparer.OrdinalIgnoreCase); AddWords(words, sql); depth++;
            try { Body(sql); } finally { vars = saved; depth--; }
            return;
        }
        var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
        string name = pr.ProcedureReference.ProcedureVariable != null ? ProcName(SqlType.Text(Eval(pr.ProcedureReference.ProcedureVariable).V))
            : pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = new List<Arg>(); var outVars = new List<(Arg, string)>();
        foreach (var p in pr.Parameters)
        {
            var a = new Arg { Name = p.Variable?.Name, Output = p.IsOutput };
            if (p.ParameterValue is DefaultLiteral) a.Default = true;
            else if (p.ParameterValue is ColumnReferenceExpression { ColumnType: ColumnType.Regular } c && c.MultiPartIdentifier.Count == 1)
                (a.Value, a.Type) = (c.MultiPartIdentifier.Identifiers[0].Value, SqlType.NVarMax);   // EXEC p abc: a bare word is a string
            else (a.Value, a.Type) = Eval(p.ParameterValue);
            if (p.IsOutput && p.ParameterValue is VariableReference vr) outVars.Add((a, vr.Name));
            args.Add(a);
        }
        depth++;
        int status;
        try { status = Call(name, args); } finally { depth--; }
        foreach (var (a, vn) in outVars) { var v = GetVar(vn); v.Value = v.Type.Coerce(a.Out); }
        if (spec.Variable != null) { var v = GetVar(spec.Variable.Name); v.Value = v.Type.Coerce(status); }
        w.ReturnStatus(status); w.Done(0xFE, W.More, CmdExec, 0);
    }

    // Runs procedure `name` with the arguments; returns the return status, fills Arg.Out of output arguments.
    int Call(string name, List<Arg> args)
    {
        switch (name.ToLowerInvariant())
        {
            case "sp_executesql": return ExecuteSql(args);
            case "sp_procedure_params_100_managed": case "sp_procedure_params_managed": return DeriveParams(args);
        }
        var proc = FindProc(name) ?? throw new SqlErr(2812, $"No se encontró el procedimiento almacenado '{name}'.", 16, 62, "", line);
        var inputs = proc.Args.Where(a => a.Mode is 'i' or 'b' or 'v').ToList();
        var passed = new Dictionary<int, Arg>(); var target = new Dictionary<Arg, string>(); int pos = 0;
        foreach (var a in args)
        {
            int idx;
            if (a.Name == null)
            {
                if (pos >= inputs.Count) throw new SqlErr(8144, $"El procedimiento o la función {name} tiene demasiados argumentos especificados.", 16, 2, "", line);
                idx = pos++;
            }
            else
            {
                string pn = a.Name.TrimStart('@');
                var all = proc.Args.FindIndex(x => x.Name.Equals(pn, StringComparison.OrdinalIgnoreCase) && x.Mode != 't');
                if (all < 0) throw new SqlErr(8145, $"{a.Name} no es un parámetro para el procedimiento {name}.", 16, 1, "", line);
                target[a] = proc.Args[all].Name;
                idx = inputs.FindIndex(x => x.Name == proc.Args[all].Name);
                if (idx < 0) continue;   // an OUT-only parameter: it only gives its value back
            }
            target[a] = inputs[idx].Name;
            if (!a.Default) passed[idx] = a;
        }
        // Only the trailing Defaults inputs may be left out, as PostgreSQL gives defaults only to
        // trailing arguments; SQL Server allows a default on any parameter.
        for (int i = 0; i < inputs.Count - proc.Defaults; i++)
            if (!passed.ContainsKey(i))
                throw new SqlErr(201, $"El procedimiento o la función '{name}' esperaba el parámetro '@{Restore(inputs[i].Name)}', que no se proporcionó.", 16, 4, "", line);
        var ps = new List<NpgsqlParameter>();
        var list = passed.OrderBy(x => x.Key).Select(x => { ps.Add(Param(x.Value.Value, x.Value.Type)); return $"{QI(inputs[x.Key].Name)} => ${ps.Count}::{inputs[x.Key].Type}"; });
        string call = $"{QI(proc.Schema)}.{QI(proc.Name)}({string.Join(", ", list)})";

        int status = 0;
        if (proc.RetSet && proc.RetType == "refcursor")
        {   // each returned cursor is one result set
            bool own = tx == null; var t = tx ?? pg.BeginTransaction();
            try
            {
                foreach (var c in Pg("SELECT * FROM " + call, ps).Rows.Select(r => (string)r[0]).ToList())
                { var (cols, rows) = Pg($"FETCH ALL FROM {QI(c)}", new()); SendRows(cols, rows); }
                if (own) t.Commit();
            }
            catch { if (own) t.Rollback(); throw; }
        }
        else if (proc.RetSet) { var (cols, rows) = Pg("SELECT * FROM " + call, ps); SendRows(cols, rows); }
        else if (proc.RetType == "void") Pg($"SELECT 1 FROM {call} AS x", ps);
        else if (!proc.Args.Any(a => a.Mode is 'o' or 'b')) { var (cols, rows) = Pg("SELECT " + call, ps); SendRows(cols, rows); }
        else
        {
            var (cols, rows) = Pg("SELECT * FROM " + call, ps);
            var row = rows.Count > 0 ? rows[0] : new object[cols.Count];
            for (int i = 0; i < cols.Count; i++)
            {
                string cn = cols[i].Name;
                if (cn.Equals("return_value", StringComparison.OrdinalIgnoreCase)) status = row[i] == null ? 0 : Convert.ToInt32(row[i]);
                else if (cn.Equals("row_count", StringComparison.OrdinalIgnoreCase))
                { long n = row[i] == null ? 0 : Convert.ToInt64(row[i]); w.Done(0xFF, (ushort)(W.More | (noCount ? 0 : W.Count)), CmdUpdate, n); rowCount = n; }
                else foreach (var a in args) if (a.Output && target.TryGetValue(a, out var tn) && tn.Equals(cn, StringComparison.OrdinalIgnoreCase)) a.Out = row[i];
            }
        }
        return status;
    }

    (List<(string Name, SqlType Type)> Cols, List<object[]> Rows) Pg(string sql, List<NpgsqlParameter> ps)
    {
        if (Log) Console.Error.WriteLine($"[spid {spid}] {sql}");
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.Parameters.AddRange(ps.ToArray());
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        try { using var rd = cmd.ExecuteReader(); var res = Read(rd); rd.Close(); lastAffected = Math.Max(0, rd.RecordsAffected); return res; }
        finally { if (Log) Console.Error.WriteLine($"[spid {spid}]   {System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds:F1} ms"); FlushNotices(); }
    }

    /// <summary>
    /// A definition is read once per session, so a procedure changed during the session is still
    /// called with its old parameters, unlike SQL Server.
    /// </summary>
    readonly Dictionary<string, Proc> procs = new(StringComparer.OrdinalIgnoreCase);   // per session: a new session sees new definitions
    Proc FindProc(string name)
    {
        if (procs.TryGetValue(name, out var known)) return known;
        var (_, rows) = Pg(@"SELECT n.nspname, p.proname, p.proretset, format_type(p.prorettype, NULL), coalesce(p.proargnames, '{}'),
              coalesce(p.proargmodes::text[], '{}'), array(SELECT format_type(t, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY u(t, o) ORDER BY o),
              p.pronargdefaults
            FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
            WHERE lower(p.proname) = lower($1) AND p.prokind = 'f' AND n.nspname NOT IN ('pg_catalog', 'information_schema')
            ORDER BY n.nspname = 'public' DESC LIMIT 1", new() { new() { Value = name } });
        if (rows.Count == 0) return null;
        var r = rows[0]; var names = (string[])r[4]; var modes = (string[])r[5]; var types = (string[])r[6];
        var p = new Proc { Schema = (string)r[0], Name = (string)r[1], RetSet = (bool)r[2], RetType = (string)r[3], Defaults = Convert.ToInt32(r[7]) };
        for (int i = 0; i < types.Length; i++) p.Args.Add((i < names.Length ? names[i] : "", modes.Length > i ? modes[i][0] : 'i', types[i]));
        return procs[name] = p;
    }

    // SqlCommandBuilder.DeriveParameters: the parameters of the PostgreSQL function, from its catalogue.
    int DeriveParams(List<Arg> args)
    {
        var pn = args.FirstOrDefault(a => a.Name == null || a.Name.Equals("@procedure_name", StringComparison.OrdinalIgnoreCase));
        var proc = FindProc(ProcName(SqlType.Text(pn?.Value) ?? ""));
        var nv = new SqlType("nvarchar", 128);
        var cols = new List<(string, SqlType)> { ("PARAMETER_NAME", nv), ("PARAMETER_TYPE", SqlType.SmallInt), ("MANAGED_DATA_TYPE", SqlType.SmallInt),
            ("CHARACTER_MAXIMUM_LENGTH", SqlType.Int), ("NUMERIC_PRECISION", SqlType.SmallInt), ("NUMERIC_SCALE", SqlType.SmallInt), ("TYPE_CATALOG_NAME", nv),
            ("TYPE_SCHEMA_NAME", nv), ("TYPE_NAME", nv), ("XML_CATALOGNAME", nv), ("XML_SCHEMANAME", nv), ("XML_SCHEMACOLLECTIONNAME", nv), ("SS_DATETIME_PRECISION", SqlType.Int) };
        var rows = new List<object[]>();
        if (proc != null)
        {
            rows.Add(new object[] { "@RETURN_VALUE", (short)4, (short)8, null, (short)10, (short)0, null, null, "int", null, null, null, null });
            foreach (var a in proc.Args.Where(a => a.Mode is 'i' or 'b' or 'o' && a.Name is not ("return_value" or "row_count")))
            {
                var t = FromPg(a.Type);
                short managed = t.Name switch
                {
                    "bigint" => 0, "bit" => 2, "datetime" => 4, "decimal" => 5, "float" => 6, "int" => 8, "money" => 9, "real" => 13, "uniqueidentifier" => 14,
                    "smallint" => 16, "tinyint" => 20, "varbinary" => 21, "xml" => 25, "date" => 31, "time" => 32, _ => 12
                };
                bool sized = t.IsString || t.IsBinary;
                // CHARACTER_MAXIMUM_LENGTH is 0 for string and binary parameters, where SQL Server
                // reports the declared length.
                rows.Add(new object[] { "@" + Restore(a.Name), (short)(a.Mode == 'i' ? 1 : 2), managed, sized ? 0 : null, (short)t.Prec, (short)t.Scale, null, null, t.Name, null, null, null, t.Name == "time" ? 7 : null });
            }
        }
        SendRows(cols, rows);
        return 0;
    }

    int ExecuteSql(List<Arg> args)
    {
        if (args.Count == 0) throw new SqlErr(201, "El procedimiento 'sp_executesql' esperaba el parámetro '@statement', que no se proporcionó.");
        string stmt = SqlType.Text(args[0].Value) ?? "", decl = args.Count > 1 && (args[1].Name == null || args[1].Name.Equals("@params", StringComparison.OrdinalIgnoreCase)) ? SqlType.Text(args[1].Value) ?? "" : "";
        var rest = args.Skip(decl == "" && args.Count > 1 && args[1].Name != null ? 1 : 2).ToList();
        var inner = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase); var order = new List<string>();
        foreach (var piece in SplitTop(decl))
        {
            var d = (DeclareVariableStatement)Parse("DECLARE " + Regex.Replace(piece, @"\s+(OUT|OUTPUT|READONLY)\s*$", "", RegexOptions.IgnoreCase)).Batches[0].Statements[0];
            var e = d.Declarations[0]; inner[e.VariableName.Value] = new Var { Type = TypeOf(e.DataType) }; order.Add(e.VariableName.Value);
        }
        int k = 0;
        foreach (var a in rest)
        {
            string vn = a.Name ?? (k < order.Count ? order[k++] : null);
            if (vn == null || !inner.TryGetValue(vn, out var v)) throw new SqlErr(8145, $"{a.Name} no es un parámetro para el procedimiento sp_executesql.");
            if (!a.Default) v.Value = v.Type.Coerce(a.Value);
        }
        var saved = vars; vars = inner; AddWords(words, stmt);
        try { Body(stmt); } finally { vars = saved; }
        // Only output arguments passed by name get their values back; SQL Server also returns
        // positional output arguments.
        foreach (var a in rest) if (a.Output && a.Name != null && inner.TryGetValue(a.Name, out var v)) a.Out = v.Value;
        return 0;
    }

    static IEnumerable<string> SplitTop(string s)
    {
        int level = 0, start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i == s.Length || (s[i] == ',' && level == 0)) { var p = s[start..i].Trim(); if (p != "") yield return p; start = i + 1; }
            else if (s[i] == '(') level++; else if (s[i] == ')') level--;
        }
    }
}
