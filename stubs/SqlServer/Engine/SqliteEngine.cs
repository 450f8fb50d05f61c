// Part of the stand-in for Microsoft SQL Server: its T-SQL engine. Each database is a SQLite file; batches are
// parsed with ScriptDom (SQL Server's own parser), control flow runs here and the set statements are rewritten
// for SQLite (SqlWriter.cs). The SQL Server schema (types, keys, defaults, indexes) is kept beside the data.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SqlServerStandIn.Engine;

namespace SqlServerStandIn
{
    public sealed class SqliteEngine : IQueryEngine
    {
        readonly string folder;
        readonly ConcurrentDictionary<string, Lazy<Db>> dbs = new(StringComparer.OrdinalIgnoreCase);

        public SqliteEngine(string dataFolder)
        {
            folder = dataFolder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Any database name opens a SQLite file of that name or creates it. An unknown database is
        /// therefore created, not refused with error 4060 as SQL Server does.
        /// </summary>
        public IEngineSession OpenSession(string database) => new Session(dbs.GetOrAdd(database, n => new Lazy<Db>(() => new Db(n, Path.Combine(folder, string.Concat(n.Split(Path.GetInvalidFileNameChars())) + ".db")))).Value);
    }
}

namespace SqlServerStandIn.Engine
{

    /// <summary>One database: its SQLite connection (used by one batch at a time) and its schema.</summary>
    sealed class Db
    {
        public readonly string Name;
        public readonly SqliteConnection Conn;
        public Meta Meta;
        public int Version = 1;
        public readonly Dictionary<string, int> ViewVersions = new(StringComparer.OrdinalIgnoreCase);
        public Exception? Pending;
        static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

        public Db(string name, string file)
        {
            Name = name;
            Conn = new SqliteConnection("Data Source=" + file);
            Conn.Open();
            Exec("PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __meta (json TEXT)");
            Meta = Load();
            Functions();
        }

        /// <summary>The stored schema (also to undo a failed DDL statement's changes).</summary>
        public Meta Load()
        {
            using var c = Conn.CreateCommand();
            c.CommandText = "SELECT json FROM __meta";
            Version++;
            return c.ExecuteScalar() is string s ? JsonSerializer.Deserialize<Meta>(s, Json)! : new Meta();
        }

        public void Exec(string sql)
        {
            using var c = Conn.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        public void Save()
        {
            Version++;
            using var c = Conn.CreateCommand();
            c.CommandText = "DELETE FROM __meta; INSERT INTO __meta VALUES (@j)";
            c.Parameters.AddWithValue("@j", JsonSerializer.Serialize(Meta, Json));
            c.ExecuteNonQuery();
        }

        public int NewId() => Meta.NextId += 16;

        /// <summary>The object id of a table or constraint name ('[dbo].[T]', 'T', ...), optionally of one type.</summary>
        public int? ObjectId(string? name, string? type)
        {
            if (name == null) return null;
            // The schema and database parts of the name are dropped, so any schema matches. Only
            // table, primary key, foreign key and default names are known, and other type codes
            // give null, while SQL Server also finds views, procedures and other objects.
            var n = name.Split('.')[^1].Trim('[', ']', '"');
            foreach (var t in Meta.Tables)
            {
                if (t.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) return type is null or "U" ? t.Id : null;
                if (t.Pk?.Name.Equals(n, StringComparison.OrdinalIgnoreCase) == true) return type is null or "PK" ? t.Pk.Id : null;
                foreach (var f in t.Fks) if (f.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) return type is null or "F" ? f.Id : null;
                foreach (var c in t.Cols) if (c.DefName?.Equals(n, StringComparison.OrdinalIgnoreCase) == true) return type is null or "D" ? c.DefId : null;
            }
            return null;
        }

        string? ObjectName(long id) => Meta.Tables.SelectMany(t => new[] { (t.Id, t.Name), (t.Pk?.Id ?? 0, t.Pk?.Name) }
            .Concat(t.Fks.Select(f => (f.Id, (string?)f.Name))).Concat(t.Cols.Select(c => (c.DefId, c.DefName))))
            .FirstOrDefault(x => x.Item1 == id && x.Item2 != null).Item2;

        static object? N(object? v) => v is DBNull ? null : v;
        static string P(object? v) => (N(v)?.ToString() ?? "").ToLowerInvariant();

        object? Guard(Func<object?> f)
        {
            try { return f(); }
            catch (Exception e) { Pending = e; throw; }
        }

        void Functions()
        {
            Conn.CreateFunction("__cv", (object?[] a) => Guard(() => Types.Coerce(N(a[0]), (SqlType)Convert.ToInt32(a[1]), Convert.ToInt32(a[2]))), true);
            Conn.CreateFunction("__e512", (object?[] a) => Guard(() => throw new SqlServerError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.")), false);
            Conn.CreateFunction("__object_id", (object?[] a) => Guard(() => (object?)ObjectId(N(a[0])?.ToString(), a.Length > 1 ? N(a[1])?.ToString()?.Trim().ToUpperInvariant() : null)), false);
            Conn.CreateFunction("__object_name", (object?[] a) => Guard(() => N(a[0]) is { } v ? ObjectName(Convert.ToInt64(v)) : null), false);
            Conn.CreateFunction("__switchoffset", (object?[] a) => Guard(() => N(a[0]) is null ? null : Types.ToDb(((DateTimeOffset)Types.ToClr(a[0], SqlType.DateTimeOffset)!).ToOffset(TimeSpan.Parse(P(a[1]).TrimStart('+'), CultureInfo.InvariantCulture) * (P(a[1]).StartsWith('-') ? -1 : 1)))), true);
            Conn.CreateFunction("__dateadd", (object? n, object? d) => Guard(() => N(n) is null || N(d) is null ? null : Types.ToDb(((DateTime)Types.ToClr(d, SqlType.DateTime)!).AddDays(Convert.ToDouble(n, CultureInfo.InvariantCulture)))), true);
            Conn.CreateFunction("__datediff", (object? x, object? y) => Guard(() => N(x) is null || N(y) is null ? null : (object)(long)(((DateTime)Types.ToClr(y, SqlType.DateTime)!).Date - ((DateTime)Types.ToClr(x, SqlType.DateTime)!).Date).TotalDays), true);
        }

        /// <summary>Fills the TEMP table of a catalog view when the schema changed since it was last filled.</summary>
        public void Refresh(string view)
        {
            if (ViewVersions.GetValueOrDefault(view) == Version) return;
            var t = Catalog.View(view);
            var q = "\"" + t.Name + "\"";
            Exec($"CREATE TEMP TABLE IF NOT EXISTS {q} ({string.Join(", ", t.Cols.Select(c => $"\"{c.Name}\" {Types.Affinity(c.Ty.T)}"))}); DELETE FROM temp.{q}");
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = $"INSERT INTO temp.{q} VALUES ({string.Join(", ", t.Cols.Select((c, i) => "@p" + i))})";
            foreach (var row in Catalog.Rows(t.Name, Meta, Name))
            {
                cmd.Parameters.Clear();
                for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("@p" + i, Types.ToDb(row[i]) ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            ViewVersions[view] = Version;
        }
    }

    sealed class Session : IEngineSession
    {
        public readonly Db Db;
        public bool NoCount;
        public object? Identity;
        public long FetchStatus = -1, RowCount;

        public Session(Db db) { Db = db; }

        public string Database => Db.Name;

        public BatchResult Execute(string sql, IReadOnlyList<Parameter> parameters)
        {
            var result = new BatchResult();
            // Batches on one database run one after another under this lock. SQL Server runs
            // sessions concurrently and isolates them with its own locking.
            lock (Db)
            {
                var vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters)
                    vars[p.Name.StartsWith('@') ? p.Name : "@" + p.Name] = new Var(new Ty(p.Type, p.MaxLength), Types.ToDb(p.Value));
                try { new BatchRunner(this, vars, result.Results).Run(sql); }
                catch (SqlServerError e) { result.Error = e; }
                catch (SqliteException e) { result.Error = BatchRunner.Map(e, Db); }
                catch (Exception e) { result.Error = new SqlServerError(50000, e.Message); }
                finally { Db.Pending = null; }
            }
            return result;
        }

        public void Dispose() { }
    }

    sealed class Var
    {
        public Ty Ty;
        public object? Value;
        public Var(Ty ty, object? value) { Ty = ty; Value = value; }
    }
}
