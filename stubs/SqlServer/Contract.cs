// Stand-in for Microsoft SQL Server (not the real product): the contract between the TDS front end
// (Tds*.cs) and the T-SQL engine over SQLite (Engine/).
namespace SqlServerStandIn
{
    /// <summary>SQL Server data types, as declared in T-SQL and as reported in TDS column metadata.</summary>
    public enum SqlKind
    {
        Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, Money,
        NVarChar, VarChar, NChar, Char, NText, Text,
        DateTime, DateTime2, Date, Time, DateTimeOffset, SmallDateTime,
        UniqueIdentifier, VarBinary, Binary
    }

    /// <summary>A T-SQL type. Length is in characters for strings, bytes for binaries, -1 for max.</summary>
    public sealed record SqlType(SqlKind Kind, int Length = 0, byte Precision = 0, byte Scale = 0)
    {
        public static readonly SqlType Int = new(SqlKind.Int);
        public static readonly SqlType BigInt = new(SqlKind.BigInt);
        public static readonly SqlType Bit = new(SqlKind.Bit);
        public static readonly SqlType Float = new(SqlKind.Float);
        public static readonly SqlType NVarCharMax = new(SqlKind.NVarChar, -1);
        public static readonly SqlType DateTime = new(SqlKind.DateTime);
        public static readonly SqlType UniqueIdentifier = new(SqlKind.UniqueIdentifier);
    }

    public sealed record ColumnInfo(string Name, SqlType Type, bool Nullable = true);

    /// <summary>
    /// What one request produces, in order. Values in rows are CLR values of the column's type:
    /// int, long, short, byte, bool, double, float, decimal, string, DateTime, DateTimeOffset,
    /// TimeSpan, Guid, byte[], or null.
    /// </summary>
    public abstract record Outcome;

    /// <summary>Rows of one SELECT; the front end sends COLMETADATA, ROWs, then DONE with the row count.</summary>
    public sealed record ResultSetOutcome(IReadOnlyList<ColumnInfo> Columns, IReadOnlyList<object?[]> Rows) : Outcome;

    /// <summary>A statement with no result set. RowCount is null under SET NOCOUNT ON or for statements without a count.</summary>
    public sealed record DoneOutcome(long? RowCount) : Outcome;

    /// <summary>An error as SQL Server raises it (Class 16 for user errors). The request goes on or stops as the engine decides.</summary>
    public sealed record ErrorOutcome(int Number, string Message, byte Class = 16, byte State = 1, int Line = 1) : Outcome;

    /// <summary>The return status of a procedure called over RPC (RETURNSTATUS token).</summary>
    public sealed record ReturnStatusOutcome(int Status) : Outcome;

    /// <summary>The value of an OUTPUT parameter of an RPC call (RETURNVALUE token).</summary>
    public sealed record ReturnValueOutcome(string Name, SqlType Type, object? Value) : Outcome;

    /// <summary>
    /// One RPC parameter as the client sent it. Name keeps its '@' ("" when unnamed). UseDefault is the
    /// "default value" status flag: SqlClient sends it for a parameter whose Value is C# null.
    /// </summary>
    public sealed record RpcParameter(string Name, SqlType Type, object? Value, bool IsOutput, bool UseDefault);

    /// <summary>One client connection's state in the engine.</summary>
    public interface ISession : IDisposable
    {
        string Database { get; }
        /// <summary>A SQL batch (TDS packet type 1).</summary>
        IEnumerable<Outcome> ExecuteBatch(string sql);
        /// <summary>An RPC request: procName is "sp_executesql" for ProcID 10, else the name as sent (may be bracketed or multi-part).</summary>
        IEnumerable<Outcome> ExecuteRpc(string procName, IReadOnlyList<RpcParameter> parameters);
        /// <summary>Transaction manager requests. Begin does nothing if a transaction is already open.</summary>
        void BeginTransaction();
        void Commit();
        void Rollback();
        /// <summary>TM_SAVE_XACT: a savepoint in the open transaction.</summary>
        IEnumerable<Outcome> SaveTransaction(string name);
        /// <summary>TM_ROLLBACK_XACT with a name: back to that savepoint, or the whole transaction if there is none of that name.</summary>
        IEnumerable<Outcome> RollbackTransaction(string name);
        bool InTransaction { get; }
        /// <summary>The RESETCONNECTION flag of a pooled connection: session options back to defaults, open transaction rolled back.</summary>
        void Reset();
    }

    public interface IEngine
    {
        /// <summary>Opens a session on a database, creating its SQLite file in the data folder on first use.</summary>
        ISession OpenSession(string database);
    }
}
