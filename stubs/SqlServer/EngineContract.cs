// Part of the stand-in for Microsoft SQL Server (see Program.cs): the contract between the TDS
// protocol layer (Tds*.cs) and the T-SQL engine (Engine/), so that each can be written on its own.
namespace SqlServerStandIn
{
    /// <summary>SQL Server types that the stand-in sends in COLMETADATA and takes as RPC parameters.</summary>
    public enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, NVarChar, VarChar, DateTime, DateTimeOffset, Decimal, Date }

    /// <summary>One result column. MaxLength: characters for NVarChar/VarChar, -1 = max.</summary>
    public sealed class ColumnInfo
    {
        public string Name = "";
        public SqlType Type;
        public int MaxLength = -1;
        public bool Nullable = true;
        public bool IsIdentity;
    }

    /// <summary>
    /// Values in rows and parameters are null or: int, long, short, byte, bool, string, DateTime (also for Date), DateTimeOffset,
    /// decimal (the CLR type that matches the column's SqlType).
    /// </summary>
    public abstract class StatementResult { }

    /// <summary>A statement that affected rows (DONE/DONEINPROC with the count).</summary>
    public sealed class RowCountResult : StatementResult { public long Count; }

    /// <summary>A result set (COLMETADATA, ROW..., DONE with the row count).</summary>
    public sealed class ResultSet : StatementResult
    {
        public List<ColumnInfo> Columns = new();
        public List<object?[]> Rows = new();
    }

    /// <summary>An error as SQL Server numbers it; execution of the batch stops after it.</summary>
    public sealed class SqlServerError : Exception
    {
        public int Number;
        public byte Class = 16;
        public byte State = 1;
        public int LineNumber = 1;
        public SqlServerError(int number, string message, byte severity = 16) : base(message) { Number = number; Class = severity; }
    }

    /// <summary>The results of one batch: all results in order; Error is set when the batch stopped on an error.</summary>
    public sealed class BatchResult
    {
        public List<StatementResult> Results = new();
        public SqlServerError? Error;
    }

    /// <summary>An RPC parameter of sp_executesql (Name with '@'); Value as in StatementResult.</summary>
    public sealed class Parameter
    {
        public string Name = "";
        public SqlType Type;
        public int MaxLength = -1;
        public object? Value;
    }

    /// <summary>The engine: one per server; keeps each database in a SQLite file in DataFolder.</summary>
    public interface IQueryEngine
    {
        /// <summary>Opens a session on a database (created on first use). One per TDS session (a MARS session too).</summary>
        IEngineSession OpenSession(string database);
    }

    public interface IEngineSession : IDisposable
    {
        /// <summary>The session's current database name (ENVCHANGE after login).</summary>
        string Database { get; }

        /// <summary>
        /// Runs a T-SQL batch (SQL batch request, or sp_executesql's statement with its parameters) to the end,
        /// fully materialized, and returns what it produced. Thread safe: batches of one database run one at a time.
        /// </summary>
        BatchResult Execute(string sql, IReadOnlyList<Parameter> parameters);
    }
}
