// Part of the stand-in for Microsoft SQL Server: the stored schema of a database (SQL Server types, keys,
// defaults, indexes), value conversions between SQL Server types and SQLite, and the catalog views.
using System.Globalization;

namespace SqlServerStandIn.Engine
{
    /// <summary>An expression's or column's SQL Server type.</summary>
    public sealed record Ty(SqlType T, int Len = -1, bool Null = true, bool Ident = false)
    {
        public bool IsText => T is SqlType.NVarChar or SqlType.VarChar;
        public bool IsInteger => T is SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt;
    }

    public sealed class Col
    {
        public string Name = "", Type = "int";
        public int Len = -1, Id, DefId;
        public bool Null = true, Ident;
        public long Seed = 1;
        public string? Default, DefName, DefSql;
        public Ty Ty => Types.Of(Type, Len) with { Null = Null, Ident = Ident };
    }

    /// <summary>A primary key or an index.</summary>
    public sealed class Key
    {
        public string Name = "";
        public int Id, IndexId;
        public List<string> Cols = new();
        public bool Clustered, Unique;
    }

    public sealed class Fk
    {
        public string Name = "", RefTable = "";
        public int Id;
        public List<string> Cols = new(), RefCols = new();
        public bool Cascade;
    }

    public sealed class Table
    {
        public string Name = "";
        public int Id, NextColId = 1, NextIndexId = 2;
        public DateTime Created = DateTime.Now;
        public List<Col> Cols = new();
        public Key? Pk;
        public List<Fk> Fks = new();
        public List<Key> Indexes = new();
        public bool IsView;
        public Col? Find(string name) => Cols.Find(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Meta
    {
        public int NextId = 901578250;
        public List<Table> Tables = new();
        public Table? Find(string name) => Tables.Find(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static class Types
    {
        /// <summary>
        /// char maps to the varchar type here, so values are not padded to the declared length as
        /// SQL Server pads char.
        /// </summary>
        static readonly Dictionary<string, (SqlType T, int SysId, int Bytes)> Known = new(StringComparer.OrdinalIgnoreCase)
        {
            ["int"] = (SqlType.Int, 56, 4), ["bigint"] = (SqlType.BigInt, 127, 8), ["smallint"] = (SqlType.SmallInt, 52, 2),
            ["tinyint"] = (SqlType.TinyInt, 48, 1), ["bit"] = (SqlType.Bit, 104, 1), ["nvarchar"] = (SqlType.NVarChar, 231, 0),
            ["varchar"] = (SqlType.VarChar, 167, 0), ["char"] = (SqlType.VarChar, 175, 0), ["sysname"] = (SqlType.NVarChar, 231, 256),
            ["datetime"] = (SqlType.DateTime, 61, 8), ["date"] = (SqlType.Date, 40, 3), ["datetimeoffset"] = (SqlType.DateTimeOffset, 43, 10),
        };

        public static bool IsKnown(string name) => Known.ContainsKey(name);

        public static Ty Of(string name, int len = -1) => new(Known[name].T, name.Equals("sysname", StringComparison.OrdinalIgnoreCase) ? 128 : len);

        public static int SysId(string name) => Known[name].SysId;

        /// <summary>max_length in bytes as sys.columns shows it.</summary>
        public static int Bytes(Col c) => Known[c.Type].Bytes is var b && b > 0 ? b : c.Len < 0 ? -1 : c.Type.StartsWith('n') ? c.Len * 2 : c.Len;

        /// <summary>
        /// SQLite's NOCASE folds only ASCII letters, so text comparisons here are case-sensitive
        /// for other letters, unlike SQL Server's case-insensitive collations.
        /// </summary>
        public static string Affinity(SqlType t) => t switch
        {
            SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit => "INTEGER",
            SqlType.NVarChar or SqlType.VarChar => "TEXT COLLATE NOCASE",
            _ => "TEXT",
        };

        /// <summary>Precedence of SQL Server's implicit conversions (higher wins).</summary>
        public static int Rank(SqlType t) => Array.IndexOf(new[] { SqlType.VarChar, SqlType.NVarChar, SqlType.Bit, SqlType.TinyInt, SqlType.SmallInt, SqlType.Int, SqlType.BigInt, SqlType.Decimal, SqlType.Date, SqlType.DateTime, SqlType.DateTimeOffset }, t);

        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff", OffsetFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz";

        static readonly string[] Style105 = { "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" };

        static SqlServerError Fail(object v, SqlType t) => v is string s
            ? t is SqlType.DateTime or SqlType.DateTimeOffset or SqlType.Date
                ? new SqlServerError(241, "Conversion failed when converting date and/or time from character string.")
                : new SqlServerError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {t.ToString().ToLowerInvariant()}.")
            : new SqlServerError(8114, $"Error converting data type to {t.ToString().ToLowerInvariant()}.");

        /// <summary>A value (CLR or as SQLite holds it) as the CLR type of the SQL Server type; SQL Server's conversion errors.</summary>
        public static object? ToClr(object? v, SqlType t, int style = 0)
        {
            if (v is null or DBNull) return null;
            var inv = CultureInfo.InvariantCulture;
            var s = v as string;
            try
            {
                switch (t)
                {
                    case SqlType.Int: return v is string ? int.Parse(s!.Trim(), inv) : Convert.ToInt32(Trunc(v));
                    case SqlType.BigInt: return v is string ? long.Parse(s!.Trim(), inv) : Convert.ToInt64(Trunc(v));
                    case SqlType.SmallInt: return v is string ? short.Parse(s!.Trim(), inv) : Convert.ToInt16(Trunc(v));
                    case SqlType.TinyInt: return v is string ? byte.Parse(s!.Trim(), inv) : Convert.ToByte(Trunc(v));
                    case SqlType.Bit:
                        if (s == null) return Convert.ToDouble(v is bool b ? (b ? 1 : 0) : v) != 0;
                        return bool.TryParse(s.Trim(), out var bb) ? bb : double.Parse(s.Trim(), inv) != 0;
                    case SqlType.NVarChar: case SqlType.VarChar:
                        // Datetimes become text as yyyy-MM-dd HH:mm:ss.fff whatever the style,
                        // unlike SQL Server, whose default conversion to a string gives a
                        // month-name form.
                        return v switch { string x => x, DateTime d => d.ToString(DateFormat), bool b => b ? "1" : "0", IFormattable f => f.ToString(null, inv), _ => v.ToString() };
                    case SqlType.Decimal: return v is string ? decimal.Parse(s!.Trim(), NumberStyles.Float, inv) : Convert.ToDecimal(v is bool b2 ? (b2 ? 1 : 0) : v, inv);
                    case SqlType.DateTime: case SqlType.DateTimeOffset: case SqlType.Date:
                        DateTimeOffset o = v switch
                        {
                            DateTime d => new DateTimeOffset(d, TimeSpan.Zero),
                            DateTimeOffset d => d,
                            string x when style is 103 or 104 or 105 => new DateTimeOffset(DateTime.ParseExact(x.Trim(), Style105, inv, DateTimeStyles.None), TimeSpan.Zero),
                            string x => DateTimeOffset.Parse(x.Trim(), inv, DateTimeStyles.AssumeUniversal),
                            _ => new DateTimeOffset(new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, inv)), TimeSpan.Zero),
                        };
                        // Fractional seconds are kept as given, unlike SQL Server's datetime,
                        // which rounds them to .000, .003 or .007.
                        return t == SqlType.DateTimeOffset ? o : t == SqlType.Date ? o.DateTime.Date : (object)o.DateTime;
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { throw Fail(v, t); }
            return v;
        }

        static object Trunc(object v) => v is double d ? Math.Truncate(d) : v is decimal m ? Math.Truncate(m) : v is bool b ? (b ? 1 : 0) : v;

        /// <summary>A CLR value as SQLite stores it (datetimes as sortable text, bit as 0/1).</summary>
        public static object? ToDb(object? v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            int or short or byte or long => Convert.ToInt64(v),
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString(OffsetFormat, CultureInfo.InvariantCulture),
            decimal m => m == Math.Truncate(m) && Math.Abs(m) < long.MaxValue ? (long)m : (double)m,
            _ => v,
        };

        /// <summary>
        /// ToDb turns a decimal with a fraction into a double, so decimals lose exactness here,
        /// unlike SQL Server.
        /// </summary>
        public static object? Coerce(object? v, SqlType t, int style = 0) => ToDb(ToClr(v, t, style));

        public static string Literal(object? v) => v switch
        {
            null => "NULL",
            long or int => Convert.ToString(v, CultureInfo.InvariantCulture)!,
            _ => "'" + v.ToString()!.Replace("'", "''") + "'",
        };

        public static ColumnInfo Info(string name, Ty? t) => new()
        {
            Name = name, Type = t?.T ?? SqlType.Int, Nullable = t?.Null ?? true, IsIdentity = t?.Ident ?? false,
            MaxLength = t?.IsText == true ? (t.Len is > 0 and <= 4000 ? t.Len : t.Len < 0 ? 4000 : -1) : -1,
        };
    }

    /// <summary>The catalog views (sys.*, INFORMATION_SCHEMA.*), computed from the stored schema.</summary>
    public static class Catalog
    {
        static readonly Dictionary<string, string> Specs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sys.objects"] = "object_id int,name sysname,principal_id int,schema_id int,parent_object_id int,type char(2),type_desc nvarchar(60),create_date datetime,modify_date datetime,is_ms_shipped bit",
            ["sys.tables"] = "object_id int,name sysname,principal_id int,schema_id int,parent_object_id int,type char(2),type_desc nvarchar(60),create_date datetime,modify_date datetime,is_ms_shipped bit",
            ["sys.columns"] = "object_id int,name sysname,column_id int,system_type_id tinyint,user_type_id int,max_length smallint,is_nullable bit,is_identity bit,is_computed bit,default_object_id int",
            ["sys.indexes"] = "object_id int,name sysname,index_id int,type tinyint,type_desc nvarchar(60),is_unique bit,is_primary_key bit,is_unique_constraint bit,is_disabled bit",
            ["sys.index_columns"] = "object_id int,index_id int,index_column_id int,column_id int,key_ordinal tinyint,is_descending_key bit,is_included_column bit",
            ["sys.default_constraints"] = "object_id int,name sysname,principal_id int,schema_id int,parent_object_id int,type char(2),type_desc nvarchar(60),is_ms_shipped bit,parent_column_id int,definition nvarchar(4000)",
            ["sys.foreign_keys"] = "object_id int,name sysname,principal_id int,schema_id int,parent_object_id int,type char(2),type_desc nvarchar(60),is_ms_shipped bit,referenced_object_id int,key_index_id int,is_disabled bit,delete_referential_action tinyint,delete_referential_action_desc nvarchar(60),update_referential_action tinyint",
            ["sys.foreign_key_columns"] = "constraint_object_id int,constraint_column_id int,parent_object_id int,parent_column_id int,referenced_object_id int,referenced_column_id int",
            ["sys.stats"] = "object_id int,name sysname,stats_id int,auto_created bit,user_created bit,no_recompute bit,has_filter bit",
            ["sys.stats_columns"] = "object_id int,stats_id int,stats_column_id int,column_id int",
            ["INFORMATION_SCHEMA.TABLES"] = "TABLE_CATALOG sysname,TABLE_SCHEMA sysname,TABLE_NAME sysname,TABLE_TYPE varchar(10)",
            ["INFORMATION_SCHEMA.COLUMNS"] = "TABLE_CATALOG sysname,TABLE_SCHEMA sysname,TABLE_NAME sysname,COLUMN_NAME sysname,ORDINAL_POSITION int,COLUMN_DEFAULT nvarchar(4000),IS_NULLABLE varchar(3),DATA_TYPE nvarchar(128),CHARACTER_MAXIMUM_LENGTH int",
            ["INFORMATION_SCHEMA.TABLE_CONSTRAINTS"] = "CONSTRAINT_CATALOG sysname,CONSTRAINT_SCHEMA sysname,CONSTRAINT_NAME sysname,TABLE_CATALOG sysname,TABLE_SCHEMA sysname,TABLE_NAME sysname,CONSTRAINT_TYPE varchar(11)",
            ["INFORMATION_SCHEMA.KEY_COLUMN_USAGE"] = "CONSTRAINT_CATALOG sysname,CONSTRAINT_SCHEMA sysname,CONSTRAINT_NAME sysname,TABLE_CATALOG sysname,TABLE_SCHEMA sysname,TABLE_NAME sysname,COLUMN_NAME sysname,ORDINAL_POSITION int",
        };

        static readonly Dictionary<string, Table> Views = Specs.ToDictionary(s => s.Key, s => new Table
        {
            Name = s.Key, IsView = true,
            Cols = s.Value.Split(',').Select(c => c.Split(' ')).Select(p => new Col
            {
                Name = p[0], Type = p[1].Split('(')[0], Len = p[1].Contains('(') ? int.Parse(p[1].Split('(', ')')[1]) : -1,
            }).ToList(),
        }, StringComparer.OrdinalIgnoreCase);
        static Catalog() { Views["sys.all_columns"] = Views["sys.columns"]; }

        public static Table? Find(string schema, string name) => Views.GetValueOrDefault(schema + "." + (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) && name.Equals("all_columns", StringComparison.OrdinalIgnoreCase) ? "columns" : name));

        static string Trim(string s, int n) => s.Length > n ? s[..n] : s;

        public static string Hex(int id, int digits) => ((ulong)(uint)id * 0x9E3779B97F4A7C15UL ^ 0xA5C3E1F2B4D69780UL).ToString("X16")[..digits];

        public static string DefaultName(string table, string col, int id) => $"DF__{Trim(table, 9)}__{Trim(col, 5)}__{Hex(id, 8)}";

        /// <summary>The rows of a view, in the order of its columns.</summary>
        public static IEnumerable<object?[]> Rows(string view, Meta m, string db)
        {
            var u = view.ToLowerInvariant();
            foreach (var t in m.Tables)
            {
                int ColId(Table tt, string c) => tt.Find(c)?.Id ?? 0;
                var keys = (t.Pk == null ? new List<Key>() : new List<Key> { t.Pk }).Concat(t.Indexes).ToList();
                switch (u)
                {
                    case "sys.objects":
                    case "sys.tables":
                        // modify_date always equals create_date in this stub, unlike SQL Server,
                        // which moves it on ALTER.
                        yield return new object?[] { t.Id, t.Name, null, 1, 0, "U", "USER_TABLE", t.Created, t.Created, false };
                        if (u == "sys.tables") break;
                        // UNIQUE constraints get no row here, unlike SQL Server, which lists them
                        // with type UQ.
                        if (t.Pk != null) yield return new object?[] { t.Pk.Id, t.Pk.Name, null, 1, t.Id, "PK", "PRIMARY_KEY_CONSTRAINT", t.Created, t.Created, false };
                        foreach (var f in t.Fks) yield return new object?[] { f.Id, f.Name, null, 1, t.Id, "F", "FOREIGN_KEY_CONSTRAINT", t.Created, t.Created, false };
                        foreach (var c in t.Cols.Where(c => c.DefName != null)) yield return new object?[] { c.DefId, c.DefName, null, 1, t.Id, "D", "DEFAULT_CONSTRAINT", t.Created, t.Created, false };
                        break;
                    case "sys.columns":
                        foreach (var c in t.Cols) yield return new object?[] { t.Id, c.Name, c.Id, Types.SysId(c.Type), Types.SysId(c.Type), Types.Bytes(c), c.Null, c.Ident, false, c.DefName == null ? 0 : c.DefId };
                        break;
                    case "sys.indexes":
                        // A heap row appears whenever the primary key is not clustered, even
                        // beside a clustered index from CREATE INDEX, unlike SQL Server, where a
                        // table is either a heap or clustered.
                        if (t.Pk?.Clustered != true) yield return new object?[] { t.Id, null, 0, 0, "HEAP", false, false, false, false };
                        // is_unique_constraint is always false here, unlike SQL Server, which sets
                        // it for indexes behind UNIQUE constraints.
                        foreach (var k in keys) yield return new object?[] { t.Id, k.Name, k.IndexId, k.Clustered ? 1 : 2, k.Clustered ? "CLUSTERED" : "NONCLUSTERED", k.Unique || k == t.Pk, k == t.Pk, false, false };
                        break;
                    case "sys.index_columns":
                    case "sys.stats_columns":
                        foreach (var k in keys)
                            for (int i = 0; i < k.Cols.Count; i++)
                                yield return u == "sys.stats_columns" ? new object?[] { t.Id, k.IndexId, i + 1, ColId(t, k.Cols[i]) } : new object?[] { t.Id, k.IndexId, i + 1, ColId(t, k.Cols[i]), i + 1, false, false };
                        break;
                    case "sys.stats":
                        foreach (var k in keys) yield return new object?[] { t.Id, k.Name, k.IndexId, false, false, false, false };
                        break;
                    case "sys.default_constraints":
                        foreach (var c in t.Cols.Where(c => c.DefName != null)) yield return new object?[] { c.DefId, c.DefName, null, 1, t.Id, "D", "DEFAULT_CONSTRAINT", false, c.Id, c.Default };
                        break;
                    case "sys.foreign_keys":
                        foreach (var f in t.Fks) yield return new object?[] { f.Id, f.Name, null, 1, t.Id, "F", "FOREIGN_KEY_CONSTRAINT", false, m.Find(f.RefTable)?.Id, m.Find(f.RefTable)?.Pk?.IndexId ?? 1, false, f.Cascade ? 1 : 0, f.Cascade ? "CASCADE" : "NO_ACTION", 0 };
                        break;
                    case "sys.foreign_key_columns":
                        foreach (var f in t.Fks)
                            for (int i = 0; i < f.Cols.Count; i++)
                                if (m.Find(f.RefTable) is { } r) yield return new object?[] { f.Id, i + 1, t.Id, ColId(t, f.Cols[i]), r.Id, ColId(r, f.RefCols[i]) };
                        break;
                    case "information_schema.tables":
                        yield return new object?[] { db, "dbo", t.Name, "BASE TABLE" };
                        break;
                    case "information_schema.columns":
                        for (int i = 0; i < t.Cols.Count; i++)
                        {
                            var c = t.Cols[i];
                            yield return new object?[] { db, "dbo", t.Name, c.Name, i + 1, c.Default, c.Null ? "YES" : "NO", c.Type, Types.Of(c.Type).IsText ? c.Len : null };
                        }
                        break;
                    case "information_schema.table_constraints":
                        // Only primary and foreign keys are listed here and in key_column_usage;
                        // SQL Server also lists UNIQUE constraints.
                        if (t.Pk != null) yield return new object?[] { db, "dbo", t.Pk.Name, db, "dbo", t.Name, "PRIMARY KEY" };
                        foreach (var f in t.Fks) yield return new object?[] { db, "dbo", f.Name, db, "dbo", t.Name, "FOREIGN KEY" };
                        break;
                    case "information_schema.key_column_usage":
                        if (t.Pk != null)
                            for (int i = 0; i < t.Pk.Cols.Count; i++) yield return new object?[] { db, "dbo", t.Pk.Name, db, "dbo", t.Name, t.Pk.Cols[i], i + 1 };
                        foreach (var f in t.Fks)
                            for (int i = 0; i < f.Cols.Count; i++) yield return new object?[] { db, "dbo", f.Name, db, "dbo", t.Name, f.Cols[i], i + 1 };
                        break;
                }
            }
        }

        public static Table View(string name) => Views[name];
    }
}
