// Part of the stand-in for Microsoft SQL Server: CREATE/ALTER/DROP of tables, constraints and indexes. The stored
// schema is changed first, then the SQLite table is made from it (rebuilt when SQLite can't alter it in place).
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine
{
    sealed partial class BatchRunner
    {
        /// <summary>
        /// Only the base name is looked up, so a schema prefix is ignored in this stub, unlike SQL
        /// Server, which resolves the name within the given schema.
        /// </summary>
        Table UserTable(SchemaObjectName n) => M.Find(n.BaseIdentifier.Value) ?? throw new SqlServerError(4902, $"Cannot find the object \"{n.BaseIdentifier.Value}\" because it does not exist or you do not have permissions.");

        static string Trim(string s, int n) => s.Length > n ? s[..n] : s;

        void CheckName(string name)
        {
            if (db.ObjectId(name, null) != null) throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
        }

        void CreateTable(CreateTableStatement s)
        {
            var name = s.SchemaObjectName.BaseIdentifier.Value;
            CheckName(name);
            var t = new Table { Name = name, Id = db.NewId() };
            foreach (var cd in s.Definition.ColumnDefinitions) AddColumn(t, cd);
            foreach (var c in s.Definition.TableConstraints) AddConstraint(t, c, null);
            M.Tables.Add(t);
            Rebuild(t, null);
        }

        void AlterAdd(AlterTableAddTableElementStatement s)
        {
            var t = UserTable(s.SchemaObjectName);
            var old = t.Cols.Select(c => c.Name).ToList();
            foreach (var cd in s.Definition.ColumnDefinitions) AddColumn(t, cd);
            foreach (var c in s.Definition.TableConstraints) AddConstraint(t, c, null);
            Rebuild(t, old);
        }

        void AddColumn(Table t, ColumnDefinition cd)
        {
            var n = cd.ColumnIdentifier.Value;
            if (t.Find(n) != null) throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{n}' in table '{t.Name}' is specified more than once.");
            var ty = TyOf(cd.DataType);
            var c = new Col { Name = n, Type = TypeName(cd.DataType), Len = ty.IsText ? ty.Len : -1, Id = t.NextColId++ };
            t.Cols.Add(c);
            if (cd.IdentityOptions is { } io)
            {
                c.Ident = true;
                c.Null = false;
                // The identity increment is never read, so every identity column steps by one
                // here, unlike SQL Server, which uses the declared increment.
                if (io.IdentitySeed != null) c.Seed = Convert.ToInt64(Eval(io.IdentitySeed, new Ty(SqlType.BigInt)));
            }
            foreach (var k in cd.Constraints)
                if (k is NullableConstraintDefinition nc) c.Null = nc.Nullable;
                else AddConstraint(t, k, n);
            if (cd.DefaultConstraint is { } d) SetDefault(t, c, d.Expression, d.ConstraintIdentifier?.Value);
        }

        sealed class CallFinder : TSqlFragmentVisitor
        {
            public bool Found;
            public override void Visit(FunctionCall node) => Found = true;
        }

        void SetDefault(Table t, Col c, ScalarExpression e, string? name)
        {
            if (c.DefName != null) throw new SqlServerError(1781, "Column already has a DEFAULT bound to it.");
            var id = db.NewId();
            name ??= Catalog.DefaultName(t.Name, c.Name, id);
            CheckName(name);
            var text = string.Concat(Enumerable.Range(e.FirstTokenIndex, e.LastTokenIndex - e.FirstTokenIndex + 1).Select(i => e.ScriptTokenStream[i].Text));
            var finder = new CallFinder();
            e.Accept(finder);
            var (sql, ty) = E(e);
            c.DefSql = finder.Found ? Conv(sql, ty, c.Ty) : Types.Literal(Eval(e, c.Ty));
            (c.Default, c.DefName, c.DefId) = (text.StartsWith('(') ? text : "(" + text + ")", name, id);
        }

        void AddConstraint(Table t, ConstraintDefinition k, string? column)
        {
            var name = k.ConstraintIdentifier?.Value;
            if (name != null) CheckName(name);
            switch (k)
            {
                case UniqueConstraintDefinition u:
                    {
                        var cols = column != null ? new List<string> { column } : u.Columns.Select(c => Last(c.Column.MultiPartIdentifier)).ToList();
                        foreach (var c in cols) (t.Find(c) ?? throw new SqlServerError(1911, $"Column name '{c}' does not exist in the target table or view.")).Null &= !u.IsPrimaryKey;
                        var key = new Key { Cols = cols, Unique = true, Id = db.NewId(), Clustered = u.Clustered ?? u.IsPrimaryKey };
                        key.Name = name ?? $"{(u.IsPrimaryKey ? "PK" : "UQ")}__{Trim(t.Name, 8)}__{Catalog.Hex(key.Id, 16)}";
                        key.IndexId = key.Clustered ? 1 : t.NextIndexId++;
                        if (!u.IsPrimaryKey) t.Indexes.Add(key);
                        else if (t.Pk != null) throw new SqlServerError(1779, $"Table '{t.Name}' already has a primary key defined on it.");
                        else t.Pk = key;
                        break;
                    }
                case ForeignKeyConstraintDefinition f:
                    {
                        var cols = column != null ? new List<string> { column } : f.Columns.Select(c => c.Value).ToList();
                        var refName = f.ReferenceTableName.BaseIdentifier.Value;
                        var id = db.NewId();
                        name ??= $"FK__{Trim(t.Name, 9)}__{Trim(cols[0], 5)}__{Catalog.Hex(id, 8)}";
                        var r = Eq(refName, t.Name) ? t : M.Find(refName) ?? throw new SqlServerError(1767, $"Foreign key '{name}' references invalid table '{refName}'.");
                        var refCols = f.ReferencedTableColumns.Count > 0 ? f.ReferencedTableColumns.Select(c => c.Value).ToList() : r.Pk?.Cols.ToList() ?? new();
                        // Only column count and existence are checked, so this stub accepts
                        // referenced columns that are not a primary key or unique constraint,
                        // which SQL Server rejects.
                        if (refCols.Count != cols.Count || refCols.Any(c => r.Find(c) == null) || cols.Any(c => t.Find(c) == null))
                            throw new SqlServerError(1770, $"Foreign key '{name}' references invalid column in referenced table '{refName}'.");
                        // Only ON DELETE CASCADE is kept; SET NULL, SET DEFAULT and any ON UPDATE
                        // action become no action here, unlike SQL Server, which enforces them.
                        t.Fks.Add(new Fk { Name = name, Id = id, Cols = cols, RefTable = r.Name, RefCols = refCols, Cascade = f.DeleteAction == DeleteUpdateAction.Cascade });
                        break;
                    }
                // CHECK constraints fail here as unsupported, unlike SQL Server, which accepts
                // them.
                default: throw Unsupported(k);
            }
        }

        void AlterDrop(AlterTableDropTableElementStatement s)
        {
            var t = UserTable(s.SchemaObjectName);
            foreach (var el in s.AlterTableDropTableElements)
            {
                var n = el.Name.Value;
                if (el.TableElementType == TableElementType.Column)
                {
                    var c = t.Find(n);
                    if (c == null)
                    {
                        if (el.IsIfExists) continue;
                        throw new SqlServerError(4924, $"ALTER TABLE DROP COLUMN failed because column '{n}' does not exist in table '{t.Name}'.");
                    }
                    var dep = c.DefName ?? (t.Pk != null && t.Pk.Cols.Any(x => Eq(x, n)) ? t.Pk.Name : null)
                        ?? t.Indexes.FirstOrDefault(k => k.Cols.Any(x => Eq(x, n)))?.Name ?? t.Fks.FirstOrDefault(f => f.Cols.Any(x => Eq(x, n)))?.Name
                        ?? M.Tables.SelectMany(o => o.Fks).FirstOrDefault(f => Eq(f.RefTable, t.Name) && f.RefCols.Any(x => Eq(x, n)))?.Name;
                    if (dep != null) throw new SqlServerError(5074, $"The object '{dep}' is dependent on column '{n}'.");
                    t.Cols.Remove(c);
                    continue;
                }
                if (t.Pk != null && Eq(t.Pk.Name, n))
                {
                    if (M.Tables.SelectMany(o => o.Fks.Select(f => (o, f))).FirstOrDefault(x => Eq(x.f.RefTable, t.Name) && x.o != t) is { f: not null } r)
                        throw new SqlServerError(3725, $"The constraint '{n}' is being referenced by table '{r.o.Name}', foreign key constraint '{r.f.Name}'.");
                    t.Pk = null;
                }
                else if (t.Fks.Find(f => Eq(f.Name, n)) is { } fk) t.Fks.Remove(fk);
                else if (t.Indexes.Find(k => k.Unique && Eq(k.Name, n)) is { } uq) t.Indexes.Remove(uq);
                else if (t.Cols.Find(c => Eq(c.DefName, n)) is { } dc) (dc.Default, dc.DefName, dc.DefSql) = (null, null, null);
                else if (!el.IsIfExists) throw new SqlServerError(3728, $"'{n}' is not a constraint.");
            }
            Rebuild(t, t.Cols.Select(c => c.Name).ToList());
        }

        void CreateIndex(CreateIndexStatement s)
        {
            var t = UserTable(s.OnName);
            var name = s.Name.Value;
            if (t.Indexes.Any(k => Eq(k.Name, name)) || Eq(t.Pk?.Name, name))
                throw new SqlServerError(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{t.Name}'.");
            // Only column names are taken; sort order, INCLUDE columns and a filter are ignored in
            // this stub, unlike SQL Server.
            var cols = s.Columns.Select(c => Last(c.Column.MultiPartIdentifier)).ToList();
            foreach (var c in cols) if (t.Find(c) == null) throw new SqlServerError(1911, $"Column name '{c}' does not exist in the target table or view.");
            // No check is made for an existing clustered index, so a second one is accepted here,
            // unlike SQL Server, which allows one per table.
            var k = new Key { Name = name, Cols = cols, Unique = s.Unique, Clustered = s.Clustered == true, IndexId = s.Clustered == true ? 1 : t.NextIndexId++ };
            t.Indexes.Add(k);
            db.Exec(IndexSql(t, k));
            db.Save();
        }

        static string IndexSql(Table t, Key k) => $"CREATE {(k.Unique ? "UNIQUE " : "")}INDEX {Q(t.Name + "." + k.Name)} ON {Q(t.Name)} ({string.Join(", ", k.Cols.Select(Q))})";

        void DropIndex(DropIndexStatement s)
        {
            foreach (var clause in s.DropIndexClauses)
            {
                var (ix, tn) = clause is DropIndexClause c ? (c.Index.Value, c.Object.BaseIdentifier.Value) : throw Unsupported(clause);
                var t = M.Find(tn);
                if (t != null && Eq(t.Pk?.Name, ix)) throw new SqlServerError(3723, $"An explicit DROP INDEX is not allowed on index '{t.Name}.{ix}'. It is being used for PRIMARY KEY constraint enforcement.");
                // Unique constraints share this list with indexes, so this stub lets DROP INDEX
                // remove one, which SQL Server refuses.
                var k = t?.Indexes.Find(x => Eq(x.Name, ix));
                if (k == null)
                {
                    if (s.IsIfExists) continue;
                    throw new SqlServerError(3701, $"Cannot drop the index '{tn}.{ix}', because it does not exist or you do not have permission.");
                }
                t!.Indexes.Remove(k);
                db.Exec($"DROP INDEX IF EXISTS {Q(t.Name + "." + k.Name)}");
                db.Save();
            }
        }

        void DropTable(DropTableStatement s)
        {
            foreach (var o in s.Objects)
            {
                var t = M.Find(o.BaseIdentifier.Value);
                if (t == null)
                {
                    if (s.IsIfExists) continue;
                    throw new SqlServerError(3701, $"Cannot drop the table '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.");
                }
                if (M.Tables.FirstOrDefault(x => x != t && x.Fks.Any(f => Eq(f.RefTable, t.Name))) != null)
                    throw new SqlServerError(3726, $"Could not drop object '{t.Name}' because it is referenced by a FOREIGN KEY constraint.");
                db.Exec($"DROP TABLE {Q(t.Name)}");
                M.Tables.Remove(t);
                db.Save();
            }
        }

        /// <summary>Makes the SQLite table from the stored schema; with old columns given, copies the rows of the existing table.</summary>
        void Rebuild(Table t, List<string>? old)
        {
            var ident = t.Cols.Find(c => c.Ident);
            // The identity column becomes SQLite's INTEGER PRIMARY KEY, so duplicate identity
            // values are rejected here, unlike SQL Server, where an identity column is not unique
            // by itself.
            var parts = t.Cols.Select(c => Q(c.Name) + " " + (c == ident ? "INTEGER PRIMARY KEY AUTOINCREMENT"
                : Types.Affinity(c.Ty.T) + (c.Null ? "" : " NOT NULL") + (c.DefSql != null ? $" DEFAULT ({c.DefSql})" : ""))).ToList();
            if (t.Pk != null && !(ident != null && t.Pk.Cols.Count == 1 && Eq(t.Pk.Cols[0], ident.Name)))
                parts.Add((ident == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", t.Pk.Cols.Select(Q)) + ")");
            foreach (var f in t.Fks)
                parts.Add($"CONSTRAINT {Q(f.Name)} FOREIGN KEY ({string.Join(", ", f.Cols.Select(Q))}) REFERENCES {Q(f.RefTable)} ({string.Join(", ", f.RefCols.Select(Q))}){(f.Cascade ? " ON DELETE CASCADE" : "")}");
            string Create(string name) => $"CREATE TABLE {Q(name)} ({string.Join(", ", parts)})";
            if (old == null)
            {
                db.Exec(Create(t.Name));
                if (ident != null && ident.Seed != 1) db.Exec($"INSERT INTO sqlite_sequence (name, seq) VALUES ({Types.Literal(t.Name)}, {ident.Seed - 1})");
            }
            else
            {
                using (var c = db.Conn.CreateCommand())
                {
                    c.CommandText = $"SELECT seq FROM sqlite_sequence WHERE name = {Types.Literal(t.Name)}";
                    var seq = c.ExecuteScalar();
                    var copy = t.Cols.Select(x => old.Any(o => Eq(o, x.Name)) ? Q(x.Name) : x.Null || x.DefSql == null ? "NULL" : "(" + x.DefSql + ")");
                    db.Exec("PRAGMA foreign_keys=OFF");
                    try
                    {
                        db.Exec($"BEGIN; DROP TABLE IF EXISTS \"__rebuild\"; {Create("__rebuild")}; INSERT INTO \"__rebuild\" SELECT {string.Join(", ", copy)} FROM {Q(t.Name)}; DROP TABLE {Q(t.Name)}; ALTER TABLE \"__rebuild\" RENAME TO {Q(t.Name)}; COMMIT");
                        if (seq != null) db.Exec($"UPDATE sqlite_sequence SET seq = max(seq, {seq}) WHERE name = {Types.Literal(t.Name)}");
                    }
                    catch
                    {
                        try { db.Exec("ROLLBACK"); } catch (Microsoft.Data.Sqlite.SqliteException) { }
                        throw;
                    }
                    finally { db.Exec("PRAGMA foreign_keys=ON"); }
                }
            }
            foreach (var k in t.Indexes) db.Exec(IndexSql(t, k));
            db.Save();
        }
    }
}
