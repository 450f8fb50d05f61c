// Part of the stand-in for Microsoft SQL Server: rewrites T-SQL expressions and queries (ScriptDom's tree) into
// SQLite SQL, inferring each expression's SQL Server type; T-SQL variables become SQLite parameters.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine
{
    sealed partial class BatchRunner
    {
        sealed class Item
        {
            public string Exposed = "";
            public List<(string Name, Ty? Ty)> Cols = new();
            public bool Bare;
        }

        sealed class Scope
        {
            public Scope? Outer;
            public List<Item> Items = new();
        }

        Scope? scope;
        readonly HashSet<string> used = new(StringComparer.OrdinalIgnoreCase), views = new(StringComparer.OrdinalIgnoreCase), accumulate = new(StringComparer.OrdinalIgnoreCase);

        static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
        static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static string Last(MultiPartIdentifier m) => m.Identifiers[^1].Value;
        static SqlServerError Unsupported(TSqlFragment f) => new(50000, $"The stand-in for SQL Server does not support {f.GetType().Name} (line {f.StartLine}).");

        static Item ItemOf(Table t, string exposed, bool bare = false) => new() { Exposed = exposed, Cols = t.Cols.Select(c => (c.Name, (Ty?)c.Ty)).ToList(), Bare = bare };

        Table Resolve(SchemaObjectName n)
        {
            var schema = n.SchemaIdentifier?.Value;
            var full = string.Join(".", n.Identifiers.Select(i => i.Value));
            // The database part of a three-part name is not read, so otherdb.dbo.T resolves to T
            // in the current database, where SQL Server would look in otherdb. Any schema other
            // than dbo is searched only in the catalog.
            if (schema != null && !Eq(schema, "dbo"))
            {
                var v = Catalog.Find(schema, n.BaseIdentifier.Value) ?? throw new SqlServerError(208, $"Invalid object name '{full}'.");
                views.Add(v.Name);
                return v;
            }
            return M.Find(n.BaseIdentifier.Value) ?? throw new SqlServerError(208, $"Invalid object name '{full}'.");
        }

        (string Sql, List<(string Name, Ty? Ty)> Cols) Query(QueryExpression q)
        {
            switch (q)
            {
                case QuerySpecification qs:
                    {
                        var saved = scope;
                        scope = new Scope { Outer = saved };
                        try
                        {
                            var from = qs.FromClause == null ? "" : " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(From));
                            var parts = new List<string>();
                            var cols = new List<(string, Ty?)>();
                            foreach (var el in qs.SelectElements)
                            {
                                if (el is SelectStarExpression st)
                                {
                                    var items = scope.Items.Where(i => st.Qualifier == null || Eq(i.Exposed, Last(st.Qualifier))).ToList();
                                    if (items.Count == 0) throw new SqlServerError(107, $"The column prefix '{string.Join(".", st.Qualifier!.Identifiers.Select(i => i.Value))}' does not match with a table name or alias name used in the query.");
                                    foreach (var i in items)
                                        foreach (var c in i.Cols) { parts.Add(Q(i.Exposed) + "." + Q(c.Name)); cols.Add(c); }
                                    continue;
                                }
                                var (expr, alias) = el switch
                                {
                                    SelectScalarExpression s => (s.Expression, s.ColumnName?.Value),
                                    SelectSetVariable v => (v.Expression, null),
                                    _ => throw Unsupported(el),
                                };
                                var (sql, ty) = E(expr);
                                var name = alias ?? (expr is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? ColName(cr) : "");
                                parts.Add(sql + (name == "" ? "" : " AS " + Q(name)));
                                cols.Add((name, ty));
                            }
                            var sb = "SELECT " + (qs.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", parts) + from;
                            if (qs.WhereClause?.SearchCondition != null) sb += " WHERE " + B(qs.WhereClause.SearchCondition);
                            return (sb + OrderAndLimit(qs.OrderByClause, qs.TopRowFilter), cols);
                        }
                        finally { scope = saved; }
                    }
                default:
                    // Only a plain SELECT is handled here. UNION, EXCEPT, INTERSECT and
                    // parenthesized queries raise error 50000, while SQL Server runs them.
                    throw Unsupported(q);
            }
        }

        /// <summary>
        /// TOP is written as a bare LIMIT, so TOP ... PERCENT and WITH TIES are not honoured as
        /// they are in SQL Server.
        /// </summary>
        string OrderAndLimit(OrderByClause? o, TopRowFilter? top) =>
            (o == null ? "" : " ORDER BY " + string.Join(", ", o.OrderByElements.Select(e => E(e.Expression).Sql + (e.SortOrder == SortOrder.Descending ? " DESC" : "")))) + (top == null ? "" : " LIMIT " + E(top.Expression).Sql);

        string From(TableReference r)
        {
            switch (r)
            {
                case NamedTableReference n:
                    {
                        var t = Resolve(n.SchemaObject);
                        var exposed = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value;
                        scope!.Items.Add(ItemOf(t, exposed));
                        return Q(t.Name) + " AS " + Q(exposed);
                    }
                case QualifiedJoin j:
                    {
                        var a = From(j.FirstTableReference);
                        var b = From(j.SecondTableReference);
                        var kind = j.QualifiedJoinType switch { QualifiedJoinType.LeftOuter => "LEFT JOIN", QualifiedJoinType.RightOuter => "RIGHT JOIN", QualifiedJoinType.FullOuter => "FULL JOIN", _ => "JOIN" };
                        return $"{a} {kind} {b} ON {B(j.SearchCondition)}";
                    }
                case QueryDerivedTable d:
                    {
                        var (sql, cols) = Query(d.QueryExpression);
                        scope!.Items.Add(new Item { Exposed = d.Alias.Value, Cols = cols });
                        return "(" + sql + ") AS " + Q(d.Alias.Value);
                    }
                default:
                    throw Unsupported(r);
            }
        }

        string ColName(ColumnReferenceExpression c)
        {
            var name = Last(c.MultiPartIdentifier);
            for (var s = scope; s != null; s = s.Outer)
                foreach (var i in s.Items)
                    if (i.Cols.FirstOrDefault(x => Eq(x.Name, name)) is { Name: not null } col) return col.Name;
            return name;
        }

        (string Sql, Ty? Ty) ColRef(ColumnReferenceExpression c)
        {
            if (c.ColumnType == ColumnType.Wildcard) return ("*", null);
            if (c.MultiPartIdentifier == null) throw Unsupported(c);
            var ids = c.MultiPartIdentifier.Identifiers;
            var name = ids[^1].Value;
            var qual = ids.Count > 1 ? ids[^2].Value : null;
            for (var s = scope; s != null; s = s.Outer)
                foreach (var i in s.Items)
                {
                    if (qual != null && !Eq(qual, i.Exposed)) continue;
                    if (i.Cols.FirstOrDefault(x => Eq(x.Name, name)) is { Name: not null } col)
                        return (i.Bare ? Q(col.Name) : Q(i.Exposed) + "." + Q(col.Name), col.Ty);
                    if (qual != null) throw new SqlServerError(207, $"Invalid column name '{name}'.");
                }
            if (qual != null) throw new SqlServerError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
            return (Q(name), null);
        }

        (string, Ty?) Param(string name, Ty? ty)
        {
            used.Add(name);
            return (ParamName(name), ty);
        }

        static string ParamName(string name) => "@" + name.TrimStart('@').ToLowerInvariant();

        (string, Ty?) VarRef(string name)
        {
            if (!vars.TryGetValue(name, out var v)) throw new SqlServerError(137, $"Must declare the scalar variable \"{name}\".");
            if (accumulate.Contains(name)) return (v.Ty.IsText ? "''" : "0", v.Ty);
            return Param(name, v.Ty);
        }

        /// <summary>SQL Server's implicit or explicit conversion of an expression to a type.</summary>
        static string Conv(string sql, Ty? from, Ty to, string style = "0")
        {
            if (sql == "NULL" || from != null && (from.T == to.T || from.IsText && to.IsText || from.IsInteger && to.IsInteger && Types.Rank(from.T) <= Types.Rank(to.T))) return sql;
            return $"__cv({sql}, {(int)to.T}, {style})";
        }

        static readonly Ty IntTy = new(SqlType.Int), NameTy = new(SqlType.NVarChar, 128), DateTy = new(SqlType.DateTime), IdentTy = new(SqlType.Decimal);

        public static Ty TyOf(DataTypeReference d)
        {
            var name = d switch { SqlDataTypeReference s => s.SqlDataTypeOption.ToString(), UserDataTypeReference u => u.Name.BaseIdentifier.Value, _ => d.Name.BaseIdentifier.Value };
            if (!Types.IsKnown(name)) throw new SqlServerError(2715, $"Column, parameter, or variable #1: Cannot find data type {name}.");
            var ps = (d as ParameterizedDataTypeReference)?.Parameters;
            // A type written without a length gets 30 here in every use. SQL Server gives 30 only
            // in CAST and CONVERT, and 1 in declarations. Only the first parameter is passed on,
            // so a decimal's scale is dropped.
            int P(int i, int dflt) => ps == null || ps.Count <= i ? dflt : ps[i] is MaxLiteral ? -1 : int.Parse(ps[i].Value);
            return Types.Of(name, P(0, 30));
        }

        static string TypeName(DataTypeReference d) => d is SqlDataTypeReference s ? s.SqlDataTypeOption.ToString().ToLowerInvariant() : d.Name.BaseIdentifier.Value.ToLowerInvariant();

        (string Sql, Ty? Ty) E(ScalarExpression e)
        {
            switch (e)
            {
                case ColumnReferenceExpression c: return ColRef(c);
                // A literal above int's range is typed bigint here, while SQL Server types it as
                // numeric.
                case IntegerLiteral i: return (i.Value, long.Parse(i.Value) > int.MaxValue ? new Ty(SqlType.BigInt) : IntTy);
                case StringLiteral s: return (Types.Literal(s.Value), new Ty(s.IsNational ? SqlType.NVarChar : SqlType.VarChar, Math.Max(s.Value.Length, 1)));
                case NullLiteral: return ("NULL", null);
                case VariableReference v: return VarRef(v.Name);
                case GlobalVariableExpression g: return Eq(g.Name, "@@FETCH_STATUS") ? Param("@__fetch", IntTy) : Eq(g.Name, "@@ROWCOUNT") ? Param("@__rowcount", IntTy) : throw Unsupported(g);
                case ParenthesisExpression p: { var (s, t) = E(p.Expression); return ("(" + s + ")", t); }
                // Only unary minus is written out. The ~ operator (bitwise NOT) returns its
                // operand unchanged here, unlike in SQL Server.
                case UnaryExpression u: { var (s, t) = E(u.Expression); return (u.UnaryExpressionType == UnaryExpressionType.Negative ? "(-" + s + ")" : s, t); }
                case BinaryExpression b: return Binary(b);
                case FunctionCall f: return Function(f);
                case ConvertCall c: { var t = TyOf(c.DataType); var (s, from) = E(c.Parameter); return (Conv(s, from, t, c.Style == null ? "0" : E(c.Style).Sql), t); }
                case ScalarSubquery sq:
                    {
                        var (s, cols) = Query(sq.QueryExpression);
                        return ($"(CASE WHEN (SELECT count(*) FROM ({s})) > 1 THEN __e512() ELSE ({s}) END)", cols[0].Ty);
                    }
                default: throw Unsupported(e);
            }
        }

        (string, Ty?) Binary(BinaryExpression b)
        {
            var (x, tx) = E(b.FirstExpression);
            var (y, ty) = E(b.SecondExpression);
            bool num(Ty? t) => t != null && !t.IsText && t.T is not (SqlType.DateTime or SqlType.DateTimeOffset);
            var op = b.BinaryExpressionType;
            if (op == BinaryExpressionType.Add && (tx?.IsText ?? true) && (ty?.IsText ?? true) && (tx ?? ty) != null)
                return ($"({x} || {y})", new Ty(tx?.T == SqlType.NVarChar || ty?.T == SqlType.NVarChar ? SqlType.NVarChar : SqlType.VarChar, tx?.Len < 0 || ty?.Len < 0 ? -1 : (tx?.Len ?? 0) + (ty?.Len ?? 0)));
            if (op is BinaryExpressionType.Add or BinaryExpressionType.Subtract)
            {
                var neg = op == BinaryExpressionType.Subtract ? "-" : "";
                if (tx?.T is SqlType.DateTime && num(ty)) return ($"__dateadd({neg}({y}), {x})", tx);
            }
            var t = tx == null ? ty : ty == null ? tx : Types.Rank(tx.T) >= Types.Rank(ty.T) ? tx : ty;
            if (t != null) { x = Conv(x, tx, t); y = Conv(y, ty, t); }
            // The *, /, % and bitwise operators raise error 50000 here, while SQL Server computes
            // them.
            return op switch
            {
                BinaryExpressionType.Add => ($"({x} + {y})", t),
                BinaryExpressionType.Subtract => ($"({x} - {y})", t),
                _ => throw Unsupported(b),
            };
        }

        (string, Ty?) Function(FunctionCall f)
        {
            var name = f.FunctionName.Value.ToUpperInvariant();
            var ps = f.Parameters;
            (string Sql, Ty? Ty) A(int i) => E(ps[i]);
            string S(int i) => E(ps[i]).Sql;
            string Args() => string.Join(", ", ps.Select(p => E(p).Sql));
            switch (name)
            {
                case "GETDATE": return ("strftime('%Y-%m-%d %H:%M:%f','now','localtime')", DateTy);
                case "GETUTCDATE": return ("strftime('%Y-%m-%d %H:%M:%f','now')", DateTy);
                // Only the day part (dd or day) is handled. SQL Server's other date parts raise
                // error 50000 here.
                case "DATEDIFF": return (ps[0] is ColumnReferenceExpression c ? Last(c.MultiPartIdentifier) : (ps[0] as IdentifierLiteral)?.Value)?.ToLowerInvariant() is "dd" or "day" ? ($"__datediff({S(1)}, {S(2)})", IntTy) : throw Unsupported(f);
                case "SWITCHOFFSET": return ($"__switchoffset({S(0)}, {S(1)})", new Ty(SqlType.DateTimeOffset));
                case "SCOPE_IDENTITY": return Param("@__identity", IdentTy);
                case "ISNULL": { var (x, t) = A(0); var (y, ty) = A(1); return ($"ifnull({x}, {(t == null ? y : Conv(y, ty, t))})", t ?? ty); }
                case "LOWER": return ($"lower({S(0)})", A(0).Ty);
                // The optional quote character is ignored and brackets are always used. SQL Server
                // also returns NULL for input over 128 characters, which is not checked here.
                case "QUOTENAME": return ($"('[' || replace({S(0)}, ']', ']]') || ']')", new Ty(SqlType.NVarChar, 258));
                case "OBJECT_ID": return ($"__object_id({Args()})", IntTy);
                case "OBJECT_NAME": return ($"__object_name({S(0)})", NameTy);
                // Any argument is ignored and the current database's name is returned. SQL
                // Server's DB_NAME(id) names the database with that id.
                case "DB_NAME": return (Types.Literal(db.Name), NameTy);
                // Only schema id 1 maps to dbo, and every other id gives NULL. SQL Server also
                // names sys, guest and INFORMATION_SCHEMA.
                case "SCHEMA_NAME": return ($"(CASE {S(0)} WHEN 1 THEN 'dbo' END)", NameTy);
                // A DISTINCT inside COUNT is not carried over, so COUNT(DISTINCT x) counts every
                // non-null x here.
                case "COUNT": return ($"count({S(0)})", IntTy);
                case "MIN" or "MAX": return ($"{name.ToLowerInvariant()}({S(0)})", A(0).Ty);
                default: throw new SqlServerError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
            }
        }

        /// <summary>A comparison's operands, the lower-precedence side converted as SQL Server does (nvarchar to int, bit, datetime).</summary>
        (string, string) Compare(ScalarExpression a, ScalarExpression b)
        {
            var (x, tx) = E(a);
            var (y, ty) = E(b);
            if (tx != null && ty != null && tx.T != ty.T)
            {
                if (Types.Rank(tx.T) > Types.Rank(ty.T)) y = Conv(y, ty, tx);
                else x = Conv(x, tx, ty);
            }
            return (x, (tx ?? ty)?.IsText == true && (ty ?? tx)!.IsText ? y + " COLLATE NOCASE" : y);
        }

        string B(BooleanExpression b)
        {
            switch (b)
            {
                case BooleanComparisonExpression c:
                    {
                        var (x, y) = Compare(c.FirstExpression, c.SecondExpression);
                        var op = c.ComparisonType switch
                        {
                            BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=", _ => "<>",
                        };
                        return $"({x} {op} {y})";
                    }
                case BooleanBinaryExpression bb:
                    return $"({B(bb.FirstExpression)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {B(bb.SecondExpression)})";
                case BooleanNotExpression n: return $"(NOT {B(n.Expression)})";
                case BooleanParenthesisExpression p: return "(" + B(p.Expression) + ")";
                case BooleanIsNullExpression i: return $"({E(i.Expression).Sql} IS {(i.IsNot ? "NOT " : "")}NULL)";
                case InPredicate i:
                    {
                        var not = i.NotDefined ? "NOT " : "";
                        if (i.Subquery != null) return $"({E(i.Expression).Sql} {not}IN ({Query(i.Subquery.QueryExpression).Sql}))";
                        var (x, tx) = E(i.Expression);
                        return $"({x} {not}IN ({string.Join(", ", i.Values.Select(v => { var (s, t) = E(v); return tx == null ? s : Conv(s, t, tx); }))}))";
                    }
                case ExistsPredicate x: return $"EXISTS ({Query(x.Subquery.QueryExpression).Sql})";
                case BooleanTernaryExpression t:
                    {
                        var (x, low) = Compare(t.FirstExpression, t.SecondExpression);
                        var (y, high) = Compare(t.FirstExpression, t.ThirdExpression);
                        return $"({(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}({x} >= {low} AND {y} <= {high}))";
                    }
                default: throw Unsupported(b);
            }
        }
    }
}
