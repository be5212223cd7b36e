// Part of a stand-in for Microsoft SQL Server (not the real product): the engine that keeps each
// database in a SQLite file and opens sessions on it.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed class Engine : IEngine, IDisposable
    {
        readonly string folder;
        readonly ConcurrentDictionary<string, DatabaseInfo> databases = new(StringComparer.OrdinalIgnoreCase);

        public Engine(string dataFolder)
        {
            folder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(folder);
        }

        public void Dispose() => SqliteConnection.ClearAllPools();

        public ISession OpenSession(string database) => new Session(OpenDatabase(string.IsNullOrEmpty(database) ? "master" : database));

        internal DatabaseInfo OpenDatabase(string name)
        {
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
                throw new SqlError(4060, $"Cannot open database \"{name}\" requested by the login. The login failed.", 11);
            // A database name with no file yet is created as an empty database on first open,
            // where SQL Server would fail the login with error 4060.
            return databases.GetOrAdd(name, n =>
            {
                var database = new DatabaseInfo(n, Path.Combine(folder, n + ".sqlite"));
                using var c = database.Open();
                Catalog.Init(c);
                database.Catalog = Catalog.Load(c);
                return database;
            });
        }
    }

    /// <summary>A procedure or batch ready to run: its statements and the types of its variables.</summary>
    sealed class Module(string name, IList<TSqlStatement> body)
    {
        public string Name { get; } = name;
        public IList<TSqlStatement> Body { get; } = body;
        public Dictionary<string, SqlType> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<ProcParam> Params { get; } = [];
        public ConcurrentDictionary<TSqlFragment, object> Cache { get; } = new(ReferenceEqualityComparer.Instance);

        /// <summary>DECLAREd variables are known from the point of declaration whether or not it runs.</summary>
        public void CollectDeclarations(IEnumerable<TSqlStatement> stmts)
        {
            foreach (var st in stmts)
                switch (st)
                {
                    case DeclareVariableStatement d:
                        foreach (var e in d.Declarations) Vars[e.VariableName.Value] = Types.FromReference(e.DataType);
                        break;
                    case IfStatement i:
                        CollectDeclarations([i.ThenStatement]);
                        if (i.ElseStatement != null) CollectDeclarations([i.ElseStatement]);
                        break;
                    case BeginEndBlockStatement b:
                        CollectDeclarations(b.StatementList.Statements);
                        break;
                }
        }
    }

    sealed record ProcParam(string Name, SqlType Type, ScalarExpression? Default, bool Output);

    /// <summary>Per database: the file, the latest catalog snapshot and the caches shared by sessions.</summary>
    sealed class DatabaseInfo(string name, string path)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public volatile Catalog Catalog = null!;
        public readonly ConcurrentDictionary<string, Module> Procs = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<string, Module> Batches = new();

        public SqliteConnection Open()
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path, Mode = SqliteOpenMode.ReadWriteCreate,
                DefaultTimeout = 30 }.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            // With foreign_keys=OFF no foreign key is ever checked, whereas SQL Server enforces
            // declared FOREIGN KEY constraints.
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=OFF;";
            cmd.ExecuteNonQuery();
            Functions.Register(c);
            return c;
        }
    }
}
