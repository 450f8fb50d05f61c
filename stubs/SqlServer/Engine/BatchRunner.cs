// Part of the stand-in for Microsoft SQL Server: runs one T-SQL batch: control flow, variables, cursors and
// sp_executesql here; queries and data changes in SQLite; DDL against the stored schema.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine
{
    sealed partial class BatchRunner
    {
        readonly Session session;
        readonly Dictionary<string, Var> vars;
        readonly List<StatementResult> results;
        readonly Dictionary<string, (SelectStatement Select, List<object?[]>? Rows, int Pos)> cursors = new(StringComparer.OrdinalIgnoreCase);
        Db db => session.Db;
        Meta M => db.Meta;

        public BatchRunner(Session session, Dictionary<string, Var> vars, List<StatementResult> results)
        {
            this.session = session;
            this.vars = vars;
            this.results = results;
        }

        /// <summary>
        /// SQL Server's own messages for 547 and 2627 also name the constraint and table; any
        /// SQLite error not matched below becomes 50000 with SQLite's own text.
        /// </summary>
        public static SqlServerError Map(SqliteException e, Db db)
        {
            if (db.Pending is SqlServerError p) return p;
            var m = e.Message;
            string After(string k) => m[(m.IndexOf(k) + k.Length)..].Trim().TrimEnd('.', '\'');
            if (m.Contains("FOREIGN KEY constraint failed")) return new(547, "The statement conflicted with a FOREIGN KEY constraint. The statement has been terminated.");
            if (m.Contains("NOT NULL constraint failed:")) { var c = After("failed:").Split('.'); return new(515, $"Cannot insert the value NULL into column '{c[^1]}', table '{db.Name}.dbo.{c[0]}'; column does not allow nulls. The statement has been terminated."); }
            if (m.Contains("UNIQUE constraint failed:")) return new(2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({After("failed:")}). The statement has been terminated.");
            if (m.Contains("no such column:")) return new(207, $"Invalid column name '{After("no such column:").Split('.')[^1]}'.");
            if (m.Contains("no such table:")) return new(208, $"Invalid object name '{After("no such table:")}'.");
            if (m.Contains("no such function:")) return new(195, $"'{After("no such function:")}' is not a recognized built-in function name.");
            return new(50000, m);
        }

        public void Run(string sql)
        {
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            // Every parse error becomes 102, whereas SQL Server also uses other numbers, such as
            // 156 for an error near a keyword.
            if (errors.Count > 0) throw new SqlServerError(102, errors[0].Message) { LineNumber = errors[0].Line };
            if (script.Batches.Count > 1) throw new SqlServerError(102, "Incorrect syntax near 'GO'.") { LineNumber = script.Batches[1].StartLine };
            foreach (var st in script.Batches.SelectMany(b => b.Statements)) Exec(st);
        }

        #region Running SQL in SQLite

        SqliteCommand Command(string sql)
        {
            foreach (var v in views) db.Refresh(v);
            var cmd = db.Conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var name in used)
            {
                var value = name.ToLowerInvariant() switch
                {
                    "@__fetch" => session.FetchStatus,
                    "@__rowcount" => session.RowCount,
                    "@__identity" => session.Identity,
                    _ => vars[name].Value,
                };
                cmd.Parameters.AddWithValue(ParamName(name), value ?? DBNull.Value);
            }
            used.Clear();
            views.Clear();
            return cmd;
        }

        List<object?[]> Read(string sql)
        {
            using var cmd = Command(sql);
            using var r = cmd.ExecuteReader();
            var rows = new List<object?[]>();
            while (r.Read())
            {
                var row = new object?[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        int NonQuery(string sql)
        {
            using var cmd = Command(sql);
            return cmd.ExecuteNonQuery();
        }

        object? Eval(ScalarExpression e, Ty to)
        {
            var (sql, _) = E(e);
            return Types.Coerce(Read("SELECT " + sql)[0][0], to.T);
        }

        bool Test(BooleanExpression b) => Convert.ToInt64(Read($"SELECT CASE WHEN {B(b)} THEN 1 ELSE 0 END")[0][0]) == 1;

        void AddResultSet(List<(string Name, Ty? Ty)> cols, List<object?[]> rows)
        {
            var rs = new ResultSet();
            for (int i = 0; i < cols.Count; i++)
            {
                var ty = cols[i].Ty ?? (rows.Select(r => r[i]).FirstOrDefault(v => v != null) switch
                {
                    string => new Ty(SqlType.NVarChar),
                    long l when l is > int.MaxValue or < int.MinValue => new Ty(SqlType.BigInt), _ => IntTy,
                });
                rs.Columns.Add(Types.Info(cols[i].Name, ty));
            }
            foreach (var row in rows) rs.Rows.Add(row.Select((v, i) => Types.ToClr(v, rs.Columns[i].Type)).ToArray());
            results.Add(rs);
        }

        #endregion

        #region Statements

        void Exec(TSqlStatement st)
        {
            used.Clear();
            views.Clear();
            scope = null;
            try { Run(st); }
            catch (Exception) when (st is CreateTableStatement or AlterTableStatement or CreateIndexStatement or DropIndexStatement or DropTableStatement)
            {
                db.Meta = db.Load();
                throw;
            }
        }

        void Run(TSqlStatement st)
        {
            switch (st)
            {
                case SelectStatement s when s.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable):
                    AssignSelect(qs);
                    break;
                case SelectStatement s:
                    {
                        // SELECT ... INTO is rejected here, though SQL Server creates the new
                        // table.
                        if (s.Into != null) throw Unsupported(s);
                        var (sql, cols) = Query(s.QueryExpression);
                        var rows = Read(sql);
                        session.RowCount = rows.Count;
                        AddResultSet(cols, rows);
                        break;
                    }
                case InsertStatement i: Insert(i.InsertSpecification); break;
                case UpdateStatement u: Change(u.UpdateSpecification, u.UpdateSpecification.SetClauses); break;
                case DeleteStatement d: Change(d.DeleteSpecification, null); break;
                case DeclareVariableStatement d:
                    foreach (var v in d.Declarations)
                    {
                        if (vars.ContainsKey(v.VariableName.Value)) throw new SqlServerError(134, $"The variable name '{v.VariableName.Value}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                        var ty = TyOf(v.DataType);
                        // A DECLARE runs when it is reached, so inside a WHILE body it raises 134
                        // on the second pass; SQL Server declares variables once for the whole
                        // batch.
                        vars[v.VariableName.Value] = new Var(ty, v.Value == null ? null : Eval(v.Value, ty));
                    }
                    break;
                case SetVariableStatement s:
                    {
                        // Compound assignment such as SET @x += 1 is rejected, though SQL Server
                        // accepts it.
                        if (s.Expression == null || s.AssignmentKind != AssignmentKind.Equals) throw Unsupported(s);
                        var v = vars.GetValueOrDefault(s.Variable.Name) ?? throw new SqlServerError(137, $"Must declare the scalar variable \"{s.Variable.Name}\".");
                        v.Value = Eval(s.Expression, v.Ty);
                        break;
                    }
                case IfStatement i:
                    if (Test(i.Predicate)) Exec(i.ThenStatement);
                    else if (i.ElseStatement != null) Exec(i.ElseStatement);
                    break;
                case WhileStatement w:
                    while (Test(w.Predicate)) Exec(w.Statement);
                    break;
                case BeginEndBlockStatement b:
                    foreach (var s in b.StatementList.Statements) Exec(s);
                    break;
                case DeclareCursorStatement c: cursors[c.Name.Value] = (c.CursorDefinition.Select, null, 0); break;
                case OpenCursorStatement o:
                    {
                        var c = Cursor(o.Cursor);
                        var (sql, _) = Query(c.Select.QueryExpression);
                        cursors[o.Cursor.Name.Value] = (c.Select, Read(sql), 0);
                        break;
                    }
                case FetchCursorStatement f:
                    {
                        var c = Cursor(f.Cursor);
                        if (c.Rows == null) throw new SqlServerError(16917, "Cursor is not open.");
                        // PRIOR, FIRST and ABSOLUTE act as NEXT here, and a FETCH without INTO
                        // returns no row set, unlike SQL Server.
                        session.FetchStatus = c.Pos < c.Rows.Count ? 0 : -1;
                        if (c.Pos >= c.Rows.Count) break;
                        for (int i = 0; i < f.IntoVariables.Count; i++)
                        {
                            var v = vars.GetValueOrDefault(f.IntoVariables[i].Name) ?? throw new SqlServerError(137, $"Must declare the scalar variable \"{f.IntoVariables[i].Name}\".");
                            v.Value = Types.Coerce(c.Rows[c.Pos][i], v.Ty.T);
                        }
                        cursors[f.Cursor.Name.Value] = c with { Pos = c.Pos + 1 };
                        break;
                    }
                // Closing a cursor that is not open succeeds here, whereas SQL Server raises
                // 16917.
                case CloseCursorStatement c: cursors[c.Cursor.Name.Value] = Cursor(c.Cursor) with { Rows = null }; break;
                case DeallocateCursorStatement d: Cursor(d.Cursor); cursors.Remove(d.Cursor.Name.Value); break;
                case ExecuteStatement e: Execute(e.ExecuteSpecification); break;
                case PredicateSetStatement p:
                    // Other options, such as ANSI_NULLS, are accepted but have no effect.
                    if (p.Options.HasFlag(SetOptions.NoCount)) session.NoCount = p.IsOn;
                    break;
                case CreateTableStatement c: CreateTable(c); break;
                case AlterTableAddTableElementStatement a: AlterAdd(a); break;
                case AlterTableDropTableElementStatement a: AlterDrop(a); break;
                case CreateIndexStatement c: CreateIndex(c); break;
                case DropIndexStatement d: DropIndex(d); break;
                case DropTableStatement d: DropTable(d); break;
                case DropProcedureStatement d:
                    // DROP PROCEDURE fails with 3701 even for an existing procedure, and IF EXISTS
                    // does nothing, unlike SQL Server, which drops it.
                    if (!d.IsIfExists) throw new SqlServerError(3701, $"Cannot drop the object '{d.Objects[0].BaseIdentifier.Value}', because it does not exist or you do not have permission.");
                    break;
                case DropStatisticsStatement: break;
                // Other statements, such as PRINT, BREAK or RETURN, are rejected, though SQL
                // Server runs them.
                default: throw Unsupported(st);
            }
        }

        (SelectStatement Select, List<object?[]>? Rows, int Pos) Cursor(CursorId id) =>
            cursors.TryGetValue(id.Name.Value, out var c) ? c : throw new SqlServerError(16916, $"A cursor with the name '{id.Name.Value}' does not exist.");

        /// <summary>SELECT @a = x, @b = y FROM ...: the last row wins; @s = @s + x adds up over the rows.</summary>
        void AssignSelect(QuerySpecification qs)
        {
            var sets = qs.SelectElements.Select(e => e as SelectSetVariable ?? throw new SqlServerError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.")).ToList();
            var acc = sets.Select(s => s.Expression is BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } b && Leftmost(b) is VariableReference v && Eq(v.Name, s.Variable.Name)).ToList();
            var targets = sets.Select(s => vars.GetValueOrDefault(s.Variable.Name) ?? throw new SqlServerError(137, $"Must declare the scalar variable \"{s.Variable.Name}\".")).ToList();
            for (int i = 0; i < sets.Count; i++) if (acc[i]) accumulate.Add(sets[i].Variable.Name);
            string sql;
            try { sql = Query(qs).Sql; }
            finally { accumulate.Clear(); }
            var rows = Read(sql);
            foreach (var row in rows)
                for (int i = 0; i < sets.Count; i++)
                {
                    var value = Types.Coerce(row[i], targets[i].Ty.T);
                    // Accumulation is handled only as string concatenation, whereas SQL Server
                    // adds numbers arithmetically for @n = @n + x.
                    targets[i].Value = acc[i] ? (targets[i].Value == null || value == null ? null : (string)targets[i].Value! + value) : value;
                }
        }

        static ScalarExpression Leftmost(ScalarExpression e) => e is BinaryExpression b ? Leftmost(b.FirstExpression) : e is ParenthesisExpression p ? Leftmost(p.Expression) : e;

        /// <summary>EXEC sp_executesql @sql: a nested batch of this session.</summary>
        void Execute(ExecuteSpecification spec)
        {
            // sp_executesql takes only the statement text here, not SQL Server's parameter
            // definitions and values; other procedures give 2812.
            if (spec.ExecutableEntity is not ExecutableProcedureReference { ProcedureReference.ProcedureReference.Name: { } name } p || p.Parameters.Count > 1) throw Unsupported(spec);
            if (!Eq(name.BaseIdentifier.Value, "sp_executesql")) throw new SqlServerError(2812, $"Could not find stored procedure '{name.BaseIdentifier.Value}'.");
            var sql = p.Parameters.Count == 0 ? null : Eval(p.Parameters[0].ParameterValue, new Ty(SqlType.NVarChar)) as string;
            if (!string.IsNullOrWhiteSpace(sql)) new BatchRunner(session, new(StringComparer.OrdinalIgnoreCase), results).Run(sql);
        }

        #endregion

        #region Data changes

        Table Target(TableReference r) => r is NamedTableReference n && Resolve(n.SchemaObject) is { IsView: false } t ? t : throw Unsupported(r);

        string Output(OutputClause? o, Table t, List<(string, Ty?)> cols)
        {
            if (o == null) return "";
            var saved = scope;
            scope = new Scope { Items = { ItemOf(t, "inserted", true), ItemOf(t, "deleted", true) } };
            var parts = new List<string>();
            foreach (var el in o.SelectColumns)
                {
                    var s = el as SelectScalarExpression ?? throw Unsupported(el);
                    var (sql, ty) = E(s.Expression);
                    parts.Add(sql);
                    cols.Add((s.ColumnName?.Value ?? (s.Expression is ColumnReferenceExpression c ? ColName(c) : ""), ty));
                }
            scope = saved;
            return " RETURNING " + string.Join(", ", parts);
        }

        void Finish(string sql, Table t, List<(string, Ty?)> cols, bool insert)
        {
            int count;
            if (cols.Count > 0)
            {
                var rows = Read(sql);
                count = rows.Count;
                AddResultSet(cols, rows);
            }
            else count = NonQuery(sql);
            session.RowCount = count;
            if (insert && count > 0 && t.Cols.Any(c => c.Ident))
                using (var c = db.Conn.CreateCommand()) { c.CommandText = "SELECT last_insert_rowid()"; session.Identity = c.ExecuteScalar(); }
            if (!session.NoCount && cols.Count == 0) results.Add(new RowCountResult { Count = count });
        }

        void Insert(InsertSpecification s)
        {
            var t = Target(s.Target);
            scope = new Scope();
            var names = s.Columns.Count > 0 ? s.Columns.Select(c => Last(c.MultiPartIdentifier)).ToList() : t.Cols.Where(c => !c.Ident).Select(c => c.Name).ToList();
            var cols = names.Select(n => t.Find(n) ?? throw new SqlServerError(207, $"Invalid column name '{n}'.")).ToList();
            // INSERT from SELECT or EXEC, which SQL Server allows, is rejected.
            var v = s.InsertSource as ValuesInsertSource ?? throw Unsupported(s.InsertSource);
            var source = v.IsDefaultValues ? " DEFAULT VALUES" : " VALUES " + string.Join(", ", v.RowValues.Select(r =>
                {
                    // Raises 110 whichever side is longer; SQL Server uses 109 when the column
                    // list is longer.
                    if (r.ColumnValues.Count != cols.Count) throw new SqlServerError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                    return "(" + string.Join(", ", r.ColumnValues.Select((x, i) => { var (sql, ty) = E(x); return Conv(sql, ty, cols[i].Ty); })) + ")";
                }));
            var outCols = new List<(string, Ty?)>();
            var target = Q(t.Name) + (v.IsDefaultValues ? "" : " (" + string.Join(", ", cols.Select(c => Q(c.Name))) + ")");
            var ret = Output(s.OutputClause, t, outCols);
            Finish("INSERT INTO " + target + source + ret, t, outCols, true);
        }

        /// <summary>UPDATE (set clauses given) or DELETE, without FROM joins.</summary>
        void Change(UpdateDeleteSpecificationBase s, IList<SetClause>? sets)
        {
            // A FROM clause or TOP is rejected, though SQL Server supports both.
            if (s.FromClause != null || s.TopRowFilter != null) throw Unsupported(s);
            var t = Target(s.Target);
            scope = new Scope { Items = { ItemOf(t, ((NamedTableReference)s.Target).Alias?.Value ?? t.Name) } };
            var alias = " AS " + Q(scope.Items[0].Exposed);
            var sql = sets == null ? "DELETE FROM " + Q(t.Name) + alias : "UPDATE " + Q(t.Name) + alias + " SET " + string.Join(", ", sets.Select(c =>
            {
                if (c is not AssignmentSetClause { AssignmentKind: AssignmentKind.Equals } a || a.Column == null) throw Unsupported(c);
                var col = t.Find(Last(a.Column.MultiPartIdentifier)) ?? throw new SqlServerError(207, $"Invalid column name '{Last(a.Column.MultiPartIdentifier)}'.");
                var (v, ty) = E(a.NewValue);
                return Q(col.Name) + " = " + Conv(v, ty, col.Ty);
            }));
            if (s.WhereClause?.SearchCondition != null) sql += " WHERE " + B(s.WhereClause.SearchCondition);
            var outCols = new List<(string, Ty?)>();
            sql += Output(s.OutputClause, t, outCols);
            Finish(sql, t, outCols, false);
        }

        #endregion
    }
}
