// Stand-in for SQL Server: the types that the TDS front end and the SQLite-backed engine share.
namespace SqlServerStandIn;

/// <summary>The SQL Server types that the stand-in carries in results, parameters and bulk loads.</summary>
public enum SqlType
{
    Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Float, Real,
    Char, VarChar, NChar, NVarChar, Binary, VarBinary,
    Date, DateTime, DateTime2, UniqueIdentifier
}

/// <summary>
/// A column or parameter type. Length is the maximum length in bytes as TDS states it
/// (nvarchar(50) is 100), -1 for the max types; Scale is also the fractional digits of datetime2.
/// </summary>
public sealed record ColumnType(SqlType Type, int Length = 0, byte Precision = 0, byte Scale = 0);

/// <summary>One column of a result set.</summary>
public sealed record ResultColumn(string Name, ColumnType Type, bool Nullable = true, bool Identity = false);

/// <summary>
/// A result set. Row values are null or the CLR type of the column's SqlType: bool, byte, short,
/// int, long, decimal, double, float, string, byte[], DateTime, Guid.
/// </summary>
public sealed class ResultSet
{
    public List<ResultColumn> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();
}

/// <summary>A parameter of an sp_executesql call, with its name as sent (e.g. "@n").</summary>
public sealed record SqlParam(string Name, ColumnType Type, object? Value);

/// <summary>A server error, sent to the client as an ERROR token.</summary>
public sealed class SqlServerError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
}

/// <summary>What one statement of a batch gave: a result set, a DML row count, or neither.</summary>
public sealed record StatementResult(ResultSet? Result = null, long? RowCount = null);

/// <summary>The state of one client session: its current database and SET options.</summary>
public sealed class Session
{
    public Session(string database) { Database = database; InitialDatabase = database; }
    public string Database { get; set; }
    public string InitialDatabase { get; }
    public bool AnsiNulls { get; set; } = true;
    public bool QuotedIdentifier { get; set; } = true;

    /// <summary>Puts the session back as it was at login (the reset-connection flag of pooled connections).</summary>
    public void Reset() { Database = InitialDatabase; AnsiNulls = true; QuotedIdentifier = true; }
}

/// <summary>The engine behind the TDS front end.</summary>
public interface ISqlEngine
{
    bool DatabaseExists(string name);

    /// <summary>
    /// Runs a batch statement by statement. Each finished statement is handed to onStatement;
    /// the first failing one throws SqlServerError and ends the batch. USE changes session.Database.
    /// </summary>
    void ExecuteBatch(Session session, string sql, IReadOnlyList<SqlParam> parameters, Action<StatementResult> onStatement);

    /// <summary>
    /// Stores bulk-loaded rows in a table ("[schema].[table]" as the client names it). Values follow
    /// the ResultSet conventions. A listed identity column keeps its values; one not listed is generated.
    /// Throws SqlServerError when a constraint is broken; then no row of the call is kept.
    /// </summary>
    void BulkInsert(Session session, string table, IReadOnlyList<string> columns, IReadOnlyList<object?[]> rows);
}
