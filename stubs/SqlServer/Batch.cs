// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): the T-SQL batch interpreter.
// Control flow and session statements run here; SELECT/INSERT/UPDATE/DELETE/WITH and expressions run on PostgreSQL.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

sealed partial class Session
{
    const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5, CmdExec = 0xE0;
    byte DoneToken => depth > 0 ? (byte)0xFF : (byte)0xFD;

    static TSqlScript Parse(string sql)
    {
        var f = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0) { var e = errors[0]; throw new SqlErr(102, $"Sintaxis incorrecta cerca de la línea {e.Line}: {e.Message}", 15, 1, "", e.Line); }
        return (TSqlScript)f;
    }

    void Batch(string sql)
    {
        words = new(); AddWords(words, sql); vars = new(StringComparer.OrdinalIgnoreCase); depth = 0; tryDepth = 0; caught = null;
        try { Body(sql); } catch (SqlErr e) { Emit(e); }
        w.Done(0xFD, 0, 0, 0);
    }

    // Runs T-SQL text; a SqlErr escaping means the batch was aborted (already reported when it is thrown out of here).
    void Body(string sql)
    {
        try { foreach (var b in Parse(sql).Batches) foreach (var st in b.Statements) Exec(st); }
        catch (Stop) { }
    }

    void Exec(TSqlStatement st)
    {
        line = st.StartLine;
        try { Run(st); }
        catch (PostgresException e) { notices.Clear(); throw FromPg(e); }
        catch (Exception e) when (e is NotSupportedException or FormatException or InvalidCastException or OverflowException or NpgsqlException or KeyNotFoundException or ArgumentException)
        { notices.Clear(); throw new SqlErr(e is FormatException or InvalidCastException or OverflowException ? 245 : 50000, e.Message, 16, 1, "", line); }
    }

    void Run(TSqlStatement st)
    {
        switch (st)
        {
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations)
                {
                    if (e.DataType is null) throw new NotSupportedException("DECLARE sin tipo no admitido.");
                    var v = vars[e.VariableName.Value] = new Var { Type = TypeOf(e.DataType) };
                    if (e.Value != null) v.Value = v.Type.Coerce(Eval(e.Value).V);
                }
                break;
            case SetVariableStatement s:
                {
                    var v = GetVar(s.Variable.Name); object val = Eval(s.Expression).V;
                    // Only += is accepted here; SQL Server also takes -=, *=, /=, %=, &=, |= and
                    // ^=, which this stub rejects as unsupported.
                    if (s.AssignmentKind == AssignmentKind.AddEquals) val = v.Type.IsString ? (string)v.Value + SqlType.Text(val) : (object)(Convert.ToDecimal(v.Value) + Convert.ToDecimal(val));
                    else if (s.AssignmentKind != AssignmentKind.Equals) throw new NotSupportedException("Asignación compuesta no admitida: " + s.AssignmentKind);
                    v.Value = v.Type.Coerce(val); break;
                }
            case BeginEndBlockStatement b: foreach (var x in b.StatementList.Statements) Exec(x); break;
            case IfStatement i:
                if (Bool(i.Predicate)) Exec(i.ThenStatement); else if (i.ElseStatement != null) Exec(i.ElseStatement);
                break;
            case WhileStatement wh:
                while (Bool(wh.Predicate))
                    try { Exec(wh.Statement); } catch (LoopJump j) { if (j.Break) break; }
                break;
            case BreakStatement: throw new LoopJump { Break = true };
            case ContinueStatement: throw new LoopJump();
            case TryCatchStatement t: TryCatch(t); break;
            case RaiseErrorStatement r: RaiseError(r); break;
            case ThrowStatement th:
                if (th.ErrorNumber == null) throw caught ?? new SqlErr(10704, "Para volver a producir un error, una instrucción THROW debe estar dentro de un bloque CATCH.");
                throw new SqlErr(Convert.ToInt32(Eval(th.ErrorNumber).V), SqlType.Text(Eval(th.Message).V), 16, Convert.ToInt32(Eval(th.State).V), "", line);
            case PrintStatement p: Emit(new SqlErr(0, SqlType.Text(Eval(p.Expression).V) ?? "", 0, 1, "", line)); break;
            case ReturnStatement: throw new Stop();
            case ExecuteStatement e: ExecStatement(e); break;
            case ExecuteAsStatement ea:
                if (ea.ExecuteContext.Kind is ExecuteAsOption.Login or ExecuteAsOption.User) ExecuteAs(SqlType.Text(Eval(ea.ExecuteContext.Principal).V));
                break;
            case RevertStatement: if (execAs.Count > 0) { execAs.Pop(); SyncPg(); } break;
            case SetCommandStatement sc:
                foreach (var c in sc.Commands)
                    if (c is GeneralSetCommand { CommandType: GeneralSetCommandType.ContextInfo } ci)
                    {
                        var v = Eval(ci.Parameter).V;
                        // Only the first four bytes of a binary value are kept, folded into an
                        // int; SQL Server keeps up to 128 bytes of CONTEXT_INFO as varbinary.
                        contextInfo = v is byte[] b ? b.Take(4).Aggregate(0, (a, x) => (a << 8) | x) : Convert.ToInt32(v, CultureInfo.InvariantCulture); SyncPg();
                    }
                    else if (c is GeneralSetCommand { CommandType: GeneralSetCommandType.Language } lg)
                    {   // Spanish (as the ERP's server speaks) reads dates day first
                        string lang = SqlType.Text(Eval(lg.Parameter).V) ?? "";
                        // Only the date order follows the new language here; @@LANGUAGE and
                        // @@DATEFIRST keep their fixed values, whereas SQL Server changes both
                        // with SET LANGUAGE.
                        DateOrder(lang.StartsWith("espa", StringComparison.OrdinalIgnoreCase) || lang.StartsWith("spanish", StringComparison.OrdinalIgnoreCase) ? "DMY" : "MDY");
                        Emit(new SqlErr(5703, $"Se cambió la configuración de idioma a {lang}.", 0, 1, "", line));
                    }
                    else if (c is GeneralSetCommand { CommandType: GeneralSetCommandType.DateFormat } df)
                        DateOrder((SqlType.Text(Eval(df.Parameter).V) ?? "mdy").ToUpperInvariant() switch { "DMY" or "DYM" => "DMY", "YMD" or "YDM" => "YMD", _ => "MDY" });
                break;
            case PredicateSetStatement ps: if ((ps.Options & SetOptions.NoCount) != 0) noCount = ps.IsOn; break;
            // These options are accepted and ignored, so SET ROWCOUNT, for one, does not limit the
            // rows returned here as it does in SQL Server.
            case SetTransactionIsolationLevelStatement or SetOnOffStatement or SetRowCountStatement or SetStatisticsStatement or SetErrorLevelStatement: break;
            // A nested BEGIN TRANSACTION reuses the open transaction and @@TRANCOUNT stays at 1,
            // so one COMMIT ends all of it; in SQL Server each BEGIN raises @@TRANCOUNT and only
            // the outermost COMMIT commits.
            case BeginTransactionStatement: tx ??= pg.BeginTransaction(); break;
            // With no open transaction, COMMIT and ROLLBACK do nothing here, while SQL Server
            // raises errors 3902 and 3903.
            case CommitTransactionStatement: tx?.Commit(); tx = null; break;
            case RollbackTransactionStatement: tx?.Rollback(); tx = null; break;
            case UseStatement u:
                // Only the session's own database is accepted; USE of any other name fails with
                // 911 even where SQL Server would switch to that database.
                if (!u.DatabaseName.Value.Equals(database, StringComparison.OrdinalIgnoreCase)) throw new SqlErr(911, $"La base de datos '{u.DatabaseName.Value}' no existe. Asegúrese de que el nombre se ha escrito correctamente.");
                break;
            case SelectStatement s when s.Into == null: Select(s); break;
            case SelectStatement or InsertStatement or UpdateStatement or DeleteStatement or MergeStatement: Dml(st); break;
            default: throw new NotSupportedException($"Instrucción no admitida por el servidor de pruebas: {st.GetType().Name}.");
        }
    }

    void DateOrder(string order) => Pg($"SET datestyle = 'ISO, {order}'", new());

    void TryCatch(TryCatchStatement t)
    {
        SqlErr err = null;
        tryDepth++;
        try { foreach (var x in t.TryStatements.Statements) Exec(x); }
        catch (SqlErr e) { err = e; }
        finally { tryDepth--; }
        if (err == null) return;
        lastError = err.Number;
        var saved = caught; caught = err;
        try { foreach (var x in t.CatchStatements.Statements) Exec(x); }
        finally { caught = saved; }
    }

    void RaiseError(RaiseErrorStatement r)
    {
        var first = Eval(r.FirstParameter).V;
        int cls = Convert.ToInt32(Eval(r.SecondParameter).V), state = Convert.ToInt32(Eval(r.ThirdParameter).V);
        // When a message number is given instead of text, the message is built from the number,
        // not taken from sys.messages as SQL Server does.
        string msg; int number = 50000;
        if (first is string s) msg = r.OptionalParameters.Count > 0 ? Printf(s, r.OptionalParameters.Select(p => Eval(p).V).ToList()) : s;
        else { number = Convert.ToInt32(first); msg = $"Mensaje {number}"; }
        Raise(new SqlErr(number, msg, Math.Clamp(cls, 0, 25), Math.Clamp(state, 0, 255), "", line));
    }

    static string Printf(string fmt, List<object> args)
    {
        int k = 0;
        // Flags, width and precision are matched but ignored, and %o prints decimal, whereas SQL
        // Server's RAISERROR pads, truncates and prints octal.
        return Regex.Replace(fmt, @"%[-+ 0#]*(\d+|\*)?(\.\d+)?[hl]?([dioxXsuc%])", m =>
            m.Groups[3].Value == "%" ? "%" : k < args.Count ? (m.Groups[3].Value is "x" or "X" ? Convert.ToInt64(args[k++]).ToString(m.Groups[3].Value) : SqlType.Text(args[k++]) ?? "(null)") : "(null)");
    }

    void ExecuteAs(string name)
    {
        using var cmd = new NpgsqlCommand("SELECT name FROM sql_logins WHERE lower(name) = lower($1)", pg);
        cmd.Parameters.Add(new() { Value = name ?? "" });
        if (cmd.ExecuteScalar() is not string found)
            throw new SqlErr(15406, $"No se puede ejecutar como la entidad de seguridad del servidor porque la entidad de seguridad \"{name}\" no existe, no se puede suplantar este tipo de entidad de seguridad o no tiene permiso.", 16, 1, "", line);
        execAs.Push(found); SyncPg();
    }

    Var GetVar(string name) => vars.TryGetValue(name, out var v) ? v : throw new SqlErr(137, $"Debe declarar la variable escalar \"{name}\".", 15, 2, "", line);

    public static SqlType TypeOf(DataTypeReference d)
    {
        if (d is XmlDataTypeReference) return new SqlType("xml");
        // Any type that is not built in becomes sql_variant, except sysname, which is
        // nvarchar(128); SQL Server resolves an alias type to its base type.
        if (d is not SqlDataTypeReference s) return new SqlType(d.Name.BaseIdentifier.Value.ToLowerInvariant() == "sysname" ? "nvarchar" : "sql_variant", 128);
        var p = s.Parameters;
        int P(int i) => p.Count > i ? (p[i] is MaxLiteral ? -1 : int.Parse(p[i].Value)) : 0;
        var name = s.SqlDataTypeOption.ToString().ToLowerInvariant();
        return name switch
        {
            "decimal" or "numeric" => new SqlType("decimal", 0, (byte)(p.Count > 0 ? P(0) : 18), (byte)P(1)),
            "nvarchar" or "varchar" or "nchar" or "char" or "varbinary" or "binary" => new SqlType(name, p.Count > 0 ? P(0) : (name is "nvarchar" or "varchar" or "varbinary" ? 30 : 1)),
            "ntext" or "text" => new SqlType("nvarchar", -1), "image" => new SqlType("varbinary", -1),
            "datetime2" or "time" or "datetimeoffset" => new SqlType(name, 0, 0, (byte)(p.Count > 0 ? P(0) : 7)),
            _ => new SqlType(name)
        };
    }

    // ---------- expressions ----------
    (object V, SqlType T) Eval(ScalarExpression e)
    {
        switch (e)
        {
            case null: case NullLiteral: return (null, null);
            case IntegerLiteral i: return long.TryParse(i.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? ((int)l, SqlType.Int) : (decimal.Parse(i.Value, CultureInfo.InvariantCulture), new SqlType("decimal", 0, 38, 0));
            case StringLiteral s: return (s.Value, SqlType.NVarMax);
            case IdentifierLiteral il: return (il.Value, SqlType.NVarMax);
            // Every decimal literal is typed decimal(38,10); SQL Server derives precision and
            // scale from its digits, so 1.5 is numeric(2,1) there.
            case NumericLiteral n: return (decimal.Parse(n.Value, CultureInfo.InvariantCulture), new SqlType("decimal", 0, 38, 10));
            case VariableReference v: { var x = GetVar(v.Name); return (x.Value, x.Type); }
            case ParenthesisExpression p: return Eval(p.Expression);
            case GlobalVariableExpression g: { var (val, t) = Global(g.Name); return (val, t); }
            case UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative, Expression: IntegerLiteral or NumericLiteral } u:
                { var (val, t) = Eval(u.Expression); return (val is int iv ? -iv : -(decimal)val, t); }
            case FunctionCall f when f.FunctionName.Value.StartsWith("ERROR_", StringComparison.OrdinalIgnoreCase) && f.Parameters.Count == 0:
                return Global(f.FunctionName.Value.ToUpperInvariant());
        }
        var (cols, rows) = Query(e, "SELECT ");
        return (rows.Count > 0 ? rows[0][0] : null, cols[0].Type);
    }

    bool Bool(BooleanExpression b)
    {
        var (_, rows) = Query(b, "SELECT ");
        return rows.Count > 0 && rows[0][0] is true;
    }

    (object, SqlType) Global(string name) => name.ToUpperInvariant() switch
    {
        "@@SPID" => ((short)spid, SqlType.SmallInt), "@@SERVERNAME" => (ServerName, SqlType.NVarMax), "@@ROWCOUNT" => ((int)rowCount, SqlType.Int),
        "@@ERROR" => (lastError, SqlType.Int), "@@TRANCOUNT" => (tx != null ? 1 : 0, SqlType.Int), "@@NESTLEVEL" => (depth, SqlType.Int),
        "@@VERSION" => ("Microsoft SQL Server 2022 (servidor de pruebas sobre PostgreSQL)", SqlType.NVarMax), "@@LANGUAGE" => ("Español", SqlType.NVarMax),
        "@@DATEFIRST" => (1, SqlType.Int), "@@FETCH_STATUS" => (-1, SqlType.Int),
        "@@IDENTITY" => (Pg("SELECT scope_identity()", new()).Rows[0][0], new SqlType("decimal", 0, 38, 0)),
        "ERROR_MESSAGE" => (caught?.Message, SqlType.NVarMax), "ERROR_NUMBER" => (caught?.Number, SqlType.Int), "ERROR_STATE" => (caught?.State, SqlType.Int),
        "ERROR_SEVERITY" => (caught?.Class, SqlType.Int), "ERROR_LINE" => (caught?.Line, SqlType.Int), "ERROR_PROCEDURE" => (caught?.Proc, SqlType.NVarMax),
        _ => throw new SqlErr(137, $"Debe declarar la variable escalar \"{name}\".", 15, 2, "", line)
    };

    // ---------- PostgreSQL ----------
    static NpgsqlParameter Param(object v, SqlType t)
    {
        t ??= v == null ? SqlType.NVarMax : new SqlType("sql_variant");
        var p = new NpgsqlParameter();
        v = t.Coerce(v);
        switch (t.Name)
        {
            case "tinyint" or "smallint": p.NpgsqlDbType = NpgsqlDbType.Smallint; v = v == null ? null : Convert.ToInt16(v); break;
            case "int": p.NpgsqlDbType = NpgsqlDbType.Integer; break;
            case "bigint": p.NpgsqlDbType = NpgsqlDbType.Bigint; break;
            case "bit": p.NpgsqlDbType = NpgsqlDbType.Boolean; break;
            case "decimal" or "numeric" or "money" or "smallmoney": p.NpgsqlDbType = NpgsqlDbType.Numeric; break;
            case "float": p.NpgsqlDbType = NpgsqlDbType.Double; break;
            case "real": p.NpgsqlDbType = NpgsqlDbType.Real; break;
            case "xml": p.NpgsqlDbType = NpgsqlDbType.Xml; break;
            case "datetime" or "smalldatetime" or "datetime2": p.NpgsqlDbType = NpgsqlDbType.Timestamp; if (v is DateTime d) v = DateTime.SpecifyKind(d, DateTimeKind.Unspecified); break;
            case "date": p.NpgsqlDbType = NpgsqlDbType.Date; break;
            case "time": p.NpgsqlDbType = NpgsqlDbType.Time; break;
            case "datetimeoffset": p.NpgsqlDbType = NpgsqlDbType.TimestampTz; if (v is DateTimeOffset o) v = o.UtcDateTime; break;
            case "uniqueidentifier": p.NpgsqlDbType = NpgsqlDbType.Uuid; break;
            default:
                if (t.IsBinary) p.NpgsqlDbType = NpgsqlDbType.Bytea;
                else { p.NpgsqlDbType = NpgsqlDbType.Unknown; v = SqlType.Text(v); }   // typed by its use, as T-SQL converts strings implicitly
                break;
        }
        p.Value = v ?? DBNull.Value;
        return p;
    }

    // Rewrites a statement or expression, binds its variables and runs it; the rows come back whole.
    (List<(string Name, SqlType Type)> Cols, List<object[]> Rows) Query(TSqlFragment f, string prefix = "", bool allowFor = false)
    {
        var ps = new List<NpgsqlParameter>(); var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string Bind(string name)
        {
            if (names.TryGetValue(name, out var n)) return n;
            var (v, t) = name.StartsWith("@@") || name.StartsWith("ERROR_") ? Global(name) : (GetVar(name).Value, GetVar(name).Type);
            ps.Add(Param(v, t)); return names[name] = "$" + ps.Count;
        }
        return Pg(prefix + Rewriter.Run(f, Bind, allowFor), ps);
    }

    (List<(string, SqlType)>, List<object[]>) Read(NpgsqlDataReader rd)
    {
        var cols = new List<(string, SqlType)>(); var rows = new List<object[]>();
        if (rd.FieldCount == 0) return (cols, rows);
        while (rd.Read()) { var r = new object[rd.FieldCount]; for (int i = 0; i < r.Length; i++) r[i] = rd.IsDBNull(i) ? null : rd.GetValue(i); rows.Add(r); }
        for (int i = 0; i < rd.FieldCount; i++)
        {   // "character varying(50)", "numeric(10, 2)", "integer"...
            var m = Regex.Match(rd.GetDataTypeName(i), @"^([^(\[]+)(?:\((\d+)(?:,\s*(\d+))?\))?");
            string pgType = rd.GetPostgresType(i).InternalName;
            int a = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : -1;
            var t = FromPg(pgType, a, pgType == "numeric" ? Math.Max(a, 0) : 0, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : -1);
            if (t.Name == "decimal" && a < 0)   // numeric without typmod: the scale of its values
                t.Scale = (byte)Math.Min(18, rows.Select(r => r[i] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max());
            if (pgType == "timestamptz") foreach (var r in rows) if (r[i] is DateTime d) r[i] = d.ToLocalTime();
            cols.Add((Restore(rd.GetName(i)), t));
        }
        return (cols, rows);
    }

    public static SqlType FromPg(string pgType, int len = -1, int prec = 0, int scale = -1)
    {
        var n = pgType.Split('(')[0].Trim();
        return n switch
        {
            "int2" or "smallint" => new("smallint"), "int4" or "integer" => new("int"), "int8" or "bigint" or "oid" => new("bigint"),
            "bool" or "boolean" => new("bit"), "float8" or "double precision" => new("float"), "float4" or "real" => new("real"),
            "numeric" => new("decimal", 0, (byte)(prec > 0 ? Math.Min(prec, 38) : 38), (byte)(scale >= 0 ? scale : prec > 0 ? 0 : 10)),
            "money" => new("money"), "xml" => new("xml"),
            "timestamp" or "timestamptz" or "timestamp without time zone" or "timestamp with time zone" => new("datetime"),
            "date" => new("date"), "time" or "time without time zone" => new("time", 0, 0, 7), "bytea" => new("varbinary", -1),
            "varchar" or "character varying" or "bpchar" or "character" => new("nvarchar", len > 0 && len <= 4000 ? len : -1),
            _ => new("nvarchar", -1)
        };
    }

    void SendRows(List<(string Name, SqlType Type)> cols, List<object[]> rows)
    {
        if (cols.Count == 0) return;
        w.ColMetadata(cols);
        foreach (var r in rows) w.Row(cols, r);
        w.Done(DoneToken, (ushort)(W.More | (noCount ? 0 : W.Count)), CmdSelect, rows.Count);
        rowCount = rows.Count;
    }

    void Select(SelectStatement s)
    {
        if (s.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable))
        {
            var (_, rows) = Query(s);
            if (rows.Count > 0)
            {
                var sets = q.SelectElements.OfType<SelectSetVariable>().ToList();
                for (int i = 0; i < sets.Count; i++) { var v = GetVar(sets[i].Variable.Name); v.Value = v.Type.Coerce(rows[^1][i]); }
            }
            rowCount = rows.Count; return;
        }
        var fx = (s.QueryExpression as QuerySpecification)?.ForClause as XmlForClause;
        var (cols, data) = Query(s, "", fx != null);
        if (s.QueryExpression is QuerySpecification qs && qs.SelectElements.Count == cols.Count)   // an expression without alias has no name
            for (int i = 0; i < cols.Count; i++)
                if (qs.SelectElements[i] is SelectScalarExpression { ColumnName: null } e && e.Expression is not ColumnReferenceExpression) cols[i] = ("", cols[i].Type);
        if (fx != null) (cols, data) = ForXml(fx, cols, data);
        SendRows(cols, data);
    }

    void Dml(TSqlStatement st)
    {
        var (cols, rows) = Query(st);   // a DML statement answers no rows unless it has RETURNING
        ushort cmd = st is UpdateStatement ? CmdUpdate : st is DeleteStatement ? CmdDelete : CmdInsert;
        SendRows(cols, rows);
        w.Done(DoneToken, (ushort)(W.More | (noCount ? 0 : W.Count)), cmd, lastAffected);
        rowCount = lastAffected;
    }
    long lastAffected;

    // FOR XML PATH / RAW [, ROOT] [, TYPE] [, ELEMENTS]: the XML is built here from the rows.
    (List<(string, SqlType)>, List<object[]>) ForXml(XmlForClause fx, List<(string Name, SqlType Type)> cols, List<object[]> rows)
    {
        string elem = "row", root = null; bool raw = false, type = false, elements = false;
        foreach (var o in fx.Options)
            switch (o.OptionKind)
            {
                case XmlForClauseOptions.Path: elem = o.Value?.Value ?? "row"; break;
                case XmlForClauseOptions.Raw: raw = true; elem = o.Value?.Value ?? "row"; break;
                case XmlForClauseOptions.Root: root = o.Value?.Value ?? "root"; break;
                case XmlForClauseOptions.Type: type = true; break;
                // ELEMENTS XSINIL is treated like ELEMENTS, so null columns are still left out
                // rather than written with xsi:nil as SQL Server does.
                case XmlForClauseOptions.Elements: case XmlForClauseOptions.ElementsAbsent: case XmlForClauseOptions.ElementsXsiNil: elements = true; break;
                default: throw new NotSupportedException("FOR XML " + o.OptionKind + " no se admite en el servidor de pruebas (use PATH o RAW).");
            }
        var sb = new StringBuilder();
        if (root != null) sb.Append('<').Append(root).Append('>');
        foreach (var r in rows)
        {
            var attrs = new StringBuilder(); var body = new StringBuilder();
            for (int i = 0; i < cols.Count; i++)
            {
                if (r[i] == null) continue;
                string name = cols[i].Name, val = XmlText(r[i]);
                bool isXml = cols[i].Type.Name == "xml";
                // A PATH column name with a slash is encoded into one element name, where SQL
                // Server would nest elements along the path.
                if ((raw && !elements) || name.StartsWith('@')) attrs.Append(' ').Append(XmlConvert.EncodeLocalName(name.TrimStart('@'))).Append("=\"").Append(Esc(val).Replace("\"", "&quot;")).Append('"');
                else if (name is "" or "*" or "text()" || isXml && name == "") body.Append(isXml ? val : Esc(val));
                else body.Append('<').Append(XmlConvert.EncodeLocalName(name)).Append('>').Append(isXml ? val : Esc(val)).Append("</").Append(XmlConvert.EncodeLocalName(name)).Append('>');
            }
            if (elem == "") sb.Append(body);
            else if (body.Length == 0) sb.Append('<').Append(elem).Append(attrs).Append("/>");
            else sb.Append('<').Append(elem).Append(attrs).Append('>').Append(body).Append("</").Append(elem).Append('>');
        }
        if (root != null) sb.Append("</").Append(root).Append('>');
        var c = new List<(string, SqlType)> { ("XML_F52E2B61-18A1-11d1-B105-00805F49916B", type ? SqlType.Xml : SqlType.NVarMax) };
        return (c, new List<object[]> { new object[] { sb.ToString() } });
    }
    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    static string XmlText(object v) => v switch
    {
        DateTime d => d.ToString(d.Millisecond == 0 ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] b => Convert.ToBase64String(b), _ => SqlType.Text(v)
    };
}
