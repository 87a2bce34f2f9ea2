// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): rewrites one T-SQL
// statement or expression, as parsed by ScriptDom, into PostgreSQL text. Token edits guided by the syntax tree:
// TOP -> LIMIT, [x] -> "x", dbo. dropped, ISNULL -> coalesce, N'' -> '', APPLY -> LATERAL, UPDATE/DELETE alias
// forms, CONVERT/CAST types, SELECT x = expr, COUNT -> int, CHECKSUM(_AGG), table hints dropped; @variables and
// @@globals become $n parameters through the callbacks.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

/// <summary>
/// Rewrites one parsed T-SQL fragment into PostgreSQL text. The Visit methods record edits per
/// token: new text, deletion, moves, and strings or token ranges inserted before or after. Render
/// then walks the token range once to emit them. A parent node is visited before its children, so
/// marks the parent sets are already there for the child visits, such as the deletions in Convert
/// that TypeRef checks, or the inUnion set. Some T-SQL forms that SQL Server runs are refused here
/// with NotSupportedException.
/// </summary>
sealed class Rewriter : TSqlFragmentVisitor
{
    readonly IList<TSqlParserToken> tok;
    readonly string[] text; readonly bool[] del, moved, quote;
    readonly List<object>[] before, after;   // inserted strings or (from, to) token ranges
    readonly Func<string, string> bind;       // "@v" / "@@SPID" / "ERROR_MESSAGE" -> "$n"
    readonly bool allowFor;
    readonly HashSet<QuerySpecification> inUnion = new();

    Rewriter(IList<TSqlParserToken> tokens, Func<string, string> bind, bool allowFor)
    {
        tok = tokens; this.bind = bind; this.allowFor = allowFor; int n = tokens.Count;
        text = new string[n]; del = new bool[n]; moved = new bool[n]; quote = new bool[n];
        before = new List<object>[n]; after = new List<object>[n];
    }

    public static string Run(TSqlFragment f, Func<string, string> bind, bool allowFor = false)
    {
        var r = new Rewriter(f.ScriptTokenStream, bind, allowFor);
        f.Accept(r);
        int last = f.LastTokenIndex;
        while (last > f.FirstTokenIndex && f.ScriptTokenStream[last].TokenType is TSqlTokenType.Semicolon or TSqlTokenType.WhiteSpace) last--;
        return r.Render(f.FirstTokenIndex, last, false).Trim();
    }

    void Add(List<object>[] where, int i, object o) => (where[i] ??= new()).Add(o);
    void Del(int a, int b) { for (int i = a; i <= b; i++) del[i] = true; }
    int Next(int i) { do i++; while (i < tok.Count && tok[i].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment); return i; }
    int Prev(int i) { do i--; while (i > 0 && tok[i].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment); return i; }
    static string Q(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    string Render(int a, int b, bool inMoved)
    {
        var sb = new StringBuilder();
        for (int i = a; i <= b; i++)
        {
            if (before[i] != null) foreach (var o in before[i]) Item(sb, o);
            if (!del[i] && (inMoved || !moved[i])) sb.Append(Token(i));
            if (after[i] != null) foreach (var o in after[i]) Item(sb, o);
        }
        return sb.ToString();
    }
    void Item(StringBuilder sb, object o)
    {
        sb.Append(' ');
        if (o is string s) sb.Append(s); else { var (x, y) = ((int, int))o; sb.Append(Render(x, y, true)); }
        sb.Append(' ');
    }

    string Token(int i)
    {
        if (text[i] != null) return text[i];
        var t = tok[i]; string s = t.Text;
        switch (t.TokenType)
        {
            case TSqlTokenType.Variable:   // "@v IS NULL" needs a type for a string parameter, which is otherwise typed by its use
                return bind(s) + (Next(i) < tok.Count && tok[Next(i)].TokenType == TSqlTokenType.Is ? "::text" : "");
            case TSqlTokenType.UnicodeStringLiteral: return s[1..];
            case TSqlTokenType.QuotedIdentifier: return Q(s[1..^1].Replace("]]", "]").Replace("\"\"", "\""));
            case TSqlTokenType.HexLiteral: return "'\\x" + s[2..] + "'::bytea";
            case TSqlTokenType.Like: return "ILIKE";   // the ERP's collation is case-insensitive
            case TSqlTokenType.Identifier:
                if (s.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Next(i) < tok.Count && tok[Next(i)].TokenType == TSqlTokenType.Dot) { del[Next(i)] = true; return ""; }
                return quote[i] ? Q(s) : s;
        }
        return s;
    }

    static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase)
    { "limit", "offset", "window", "lateral", "only", "returning", "array", "analyse", "analyze", "both", "leading", "trailing", "placing",
      "similar", "variadic", "verbose", "do", "freeze", "ilike", "notnull", "symmetric", "asymmetric", "initially", "localtime",
      "localtimestamp", "current_role", "current_catalog", "concurrently", "collation", "user", "authorization", "binary", "default" };
    public override void Visit(Identifier node)
    {
        if (node.QuoteType == QuoteType.NotQuoted && PgReserved.Contains(node.Value)) quote[node.FirstTokenIndex] = true;
    }

    public override void Visit(BinaryQueryExpression node)
    {
        if (node.FirstQueryExpression is QuerySpecification a) inUnion.Add(a);
        if (node.SecondQueryExpression is QuerySpecification b) inUnion.Add(b);
    }

    public override void Visit(QuerySpecification node)
    {
        int end = node.LastTokenIndex;
        if (node.ForClause != null)
        {
            if (!allowFor || node.ForClause is not XmlForClause) throw new NotSupportedException("FOR XML solo se admite en la consulta exterior (FOR XML PATH/RAW).");
            Del(node.ForClause.FirstTokenIndex, node.ForClause.LastTokenIndex); end = Prev(node.ForClause.FirstTokenIndex);
        }
        var top = node.TopRowFilter;
        if (top != null)
        {
            if (top.Percent || top.WithTies) throw new NotSupportedException("TOP PERCENT / WITH TIES no se admiten en el servidor de pruebas.");
            Del(top.FirstTokenIndex, top.LastTokenIndex);
            for (int i = top.Expression.FirstTokenIndex; i <= top.Expression.LastTokenIndex; i++) { del[i] = false; moved[i] = true; }
            Add(after, end, " LIMIT ");
            Add(after, end, (top.Expression.FirstTokenIndex, top.Expression.LastTokenIndex));
            if (inUnion.Contains(node)) { Add(before, node.FirstTokenIndex, "("); Add(after, end, ")"); }
        }
    }

    public override void Visit(SelectScalarExpression node)
    {
        var cn = node.ColumnName;
        if (cn == null) return;
        string alias = Q(cn.Value);
        if (cn.FirstTokenIndex < node.Expression.FirstTokenIndex)
        {   // alias = expression
            Del(cn.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
            Add(after, node.Expression.LastTokenIndex, "AS " + alias);
        }
        else { text[cn.FirstTokenIndex] = alias; Del(cn.FirstTokenIndex + 1, cn.LastTokenIndex); }
    }

    public override void Visit(UnqualifiedJoin node)
    {
        bool outer = node.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
        if (!outer && node.UnqualifiedJoinType != UnqualifiedJoinType.CrossApply) return;
        for (int i = node.FirstTableReference.LastTokenIndex + 1; i < node.SecondTableReference.FirstTokenIndex; i++)
        {
            var s = tok[i].Text.ToUpperInvariant();
            if (s == "OUTER") text[i] = "LEFT JOIN"; else if (s == "CROSS") text[i] = "CROSS JOIN"; else if (s == "APPLY") text[i] = "LATERAL";
        }
        if (outer) Add(after, node.SecondTableReference.LastTokenIndex, "ON true");
    }

    public override void Visit(NamedTableReference node)
    {
        if (node.TableHints.Count == 0) return;
        int a = Prev(node.TableHints[0].FirstTokenIndex), b = Next(node.TableHints[^1].LastTokenIndex);
        if (tok[a].TokenType == TSqlTokenType.LeftParenthesis && Prev(a) > 0 && tok[Prev(a)].TokenType == TSqlTokenType.With) a = Prev(a);
        // Table hints such as NOLOCK are deleted together with their WITH ( ... ), so unlike SQL
        // Server none of them has any effect here.
        Del(a, b);
    }

    // UPDATE T SET T.a = .. FROM table T WHERE ..  ->  UPDATE table AS T SET a = .. WHERE ..
    public override void Visit(UpdateSpecification node)
    {
        foreach (var sc in node.SetClauses)
            if (sc is AssignmentSetClause { Column.MultiPartIdentifier.Identifiers.Count: > 1 } a)
                Del(a.Column.FirstTokenIndex, a.Column.MultiPartIdentifier.Identifiers[^1].FirstTokenIndex - 1);
        if (node.TopRowFilter != null) throw new NotSupportedException("UPDATE TOP no se admite en el servidor de pruebas.");
        if (node.FromClause != null) AliasTarget(node.Target, node.FromClause, false);
    }

    public override void Visit(DeleteSpecification node)
    {
        if (node.TopRowFilter != null) throw new NotSupportedException("DELETE TOP no se admite en el servidor de pruebas.");
        if (node.FromClause != null) { AliasTarget(node.Target, node.FromClause, true); return; }
        if (tok[Next(node.FirstTokenIndex)].TokenType != TSqlTokenType.From) Add(before, node.Target.FirstTokenIndex, "FROM");
    }

    void AliasTarget(TableReference target, FromClause from, bool delete)
    {
        // SQL Server allows UPDATE/DELETE with a FROM holding joins or other tables. Here the FROM
        // may hold only one named table whose alias, or name if it has no alias, matches the
        // target.
        if (target is not NamedTableReference t || from.TableReferences.Count != 1 || from.TableReferences[0] is not NamedTableReference f)
            throw new NotSupportedException("UPDATE/DELETE con FROM y JOIN no se admite en el servidor de pruebas; use una subconsulta.");
        string name = t.SchemaObject.BaseIdentifier.Value;
        if (!name.Equals(f.Alias?.Value ?? f.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("UPDATE/DELETE con FROM de otra tabla no se admite en el servidor de pruebas.");
        Del(t.FirstTokenIndex, t.LastTokenIndex); Del(from.FirstTokenIndex, from.LastTokenIndex);
        for (int i = f.SchemaObject.FirstTokenIndex; i <= f.SchemaObject.LastTokenIndex; i++) { moved[i] = true; del[i] = false; }
        if (delete && tok[Prev(t.FirstTokenIndex)].TokenType != TSqlTokenType.From) Add(before, t.FirstTokenIndex, "FROM");
        Add(before, t.FirstTokenIndex, (f.SchemaObject.FirstTokenIndex, f.SchemaObject.LastTokenIndex));
        if (f.Alias != null) Add(before, t.FirstTokenIndex, "AS " + Q(f.Alias.Value));
    }

    public override void Visit(InsertSpecification node)
    {
        if (node.InsertSource is ExecuteInsertSource) throw new NotSupportedException("INSERT ... EXEC no se admite en el servidor de pruebas.");
        if (node.InsertOption == InsertOption.None) Add(before, node.Target.FirstTokenIndex, "INTO");
    }

    public override void Visit(FunctionCall node)
    {
        int name = node.FunctionName.FirstTokenIndex;
        switch (node.FunctionName.Value.ToUpperInvariant())
        {
            case "ERROR_MESSAGE": case "ERROR_NUMBER": case "ERROR_STATE": case "ERROR_SEVERITY": case "ERROR_LINE": case "ERROR_PROCEDURE":
                text[name] = bind(node.FunctionName.Value.ToUpperInvariant()); Del(name + 1, node.LastTokenIndex); break;
            case "ISNULL": text[name] = "coalesce"; break;
            case "COUNT": Add(after, node.LastTokenIndex, "::int"); break;
            case "CHECKSUM_AGG": text[name] = "bit_xor"; break;
            case "CHECKSUM":
                // CHECKSUM becomes hashtext over the arguments joined with '|', so the numbers it
                // gives differ from those of SQL Server's CHECKSUM.
                text[name] = "hashtext(concat_ws"; Add(after, Next(name), "'|',"); Add(after, node.LastTokenIndex, ")"); break;
            case "DATEADD": case "DATEDIFF": case "DATEPART": case "DATENAME":
                if (node.Parameters.Count > 0 && node.Parameters[0] is IdentifierLiteral or ColumnReferenceExpression)
                { var p = node.Parameters[0]; text[p.FirstTokenIndex] = "'" + tok[p.FirstTokenIndex].Text.Trim('[', ']').ToLowerInvariant() + "'"; Del(p.FirstTokenIndex + 1, p.LastTokenIndex); }
                break;
        }
    }
    public override void Visit(SelectSetVariable node) => Del(node.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);

    public override void Visit(IIfCall node)
    {   // IIF(p, a, b) -> CASE WHEN p THEN a ELSE b END
        text[node.FirstTokenIndex] = "CASE"; text[Next(node.FirstTokenIndex)] = " WHEN ";
        text[Next(node.Predicate.LastTokenIndex)] = " THEN "; text[Next(node.ThenExpression.LastTokenIndex)] = " ELSE "; text[node.LastTokenIndex] = " END ";
    }

    public override void Visit(ConvertCall node) => Convert(node.FirstTokenIndex, node.DataType, node.Parameter, node.Style, node.LastTokenIndex);
    public override void Visit(TryConvertCall node) => Convert(node.FirstTokenIndex, node.DataType, node.Parameter, node.Style, node.LastTokenIndex);
    void Convert(int first, DataTypeReference type, ScalarExpression value, ScalarExpression style, int last)
    {   // CONVERT(type, value[, style]) -> CAST(value AS type)
        text[first] = "CAST";
        Del(type.FirstTokenIndex, value.FirstTokenIndex - 1);
        var t = Session.TypeOf(type);
        if (style is IntegerLiteral st && t.IsString && DateStyles.TryGetValue(int.Parse(st.Value), out var fmt))
        {   // CONVERT(varchar, date, style) -> to_char
            Add(before, value.FirstTokenIndex, "to_char(("); Add(after, value.LastTokenIndex, $")::timestamp, '{fmt}')");
        }
        Add(after, value.LastTokenIndex, "AS " + PgType(t));
        // A style is applied only when it is listed in DateStyles and the target type is a string.
        // Any other style is deleted, so unlike SQL Server the value is cast without that style's
        // formatting.
        if (style != null) Del(value.LastTokenIndex + 1, last - 1);
    }
    static readonly Dictionary<int, string> DateStyles = new()
    {
        [101] = "MM/DD/YYYY", [103] = "DD/MM/YYYY", [104] = "DD.MM.YYYY", [105] = "DD-MM-YYYY", [108] = "HH24:MI:SS", [112] = "YYYYMMDD",
        [23] = "YYYY-MM-DD", [120] = "YYYY-MM-DD HH24:MI:SS", [121] = "YYYY-MM-DD HH24:MI:SS.MS", [126] = "YYYY-MM-DD\"T\"HH24:MI:SS.MS"
    };
    public override void Visit(TryCastCall node) => text[node.FirstTokenIndex] = "CAST";
    public override void Visit(SqlDataTypeReference node) => TypeRef(node);
    public override void Visit(XmlDataTypeReference node) => TypeRef(node);
    void TypeRef(DataTypeReference node)
    {
        if (del[node.FirstTokenIndex]) return;   // inside CONVERT: written after the value
        text[node.FirstTokenIndex] = PgType(Session.TypeOf(node)); Del(node.FirstTokenIndex + 1, node.LastTokenIndex);
    }

    public static string PgType(SqlType t) => t.Name switch
    {
        "tinyint" or "smallint" => "smallint", "int" => "integer", "bigint" => "bigint", "bit" => "boolean",
        "decimal" or "numeric" => t.Prec > 0 ? $"numeric({t.Prec},{t.Scale})" : "numeric", "money" or "smallmoney" => "numeric(19,4)",
        "float" => "double precision", "real" => "real", "xml" => "xml",
        "datetime" or "datetime2" or "smalldatetime" => "timestamp", "date" => "date", "time" => "time", "datetimeoffset" => "timestamptz",
        "uniqueidentifier" => "uuid", "sql_variant" => "text",
        _ => t.IsBinary ? "bytea" : t.Len > 0 ? $"varchar({t.Len})" : "text"
    };
}
