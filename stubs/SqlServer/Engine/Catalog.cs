// Part of a stand-in for Microsoft SQL Server (not the real product): the shadow catalog of
// T-SQL column types and procedures, kept in each SQLite database file.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed record TableColumn(string Name, SqlType Type, bool Nullable, bool Identity);

    sealed class TableInfo(string name, List<TableColumn> cols)
    {
        public string Name { get; } = name;
        public List<TableColumn> Columns { get; } = cols;
        public TableColumn? Identity => Columns.FirstOrDefault(c => c.Identity);
        public TableColumn? Find(string col) => Columns.FirstOrDefault(c => c.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An immutable snapshot of the tables of one database.</summary>
    sealed class Catalog(long version, Dictionary<string, TableInfo> tables)
    {
        public long Version { get; } = version;
        public TableInfo? Find(string name) => tables.GetValueOrDefault(name);

        public const string ObjectsTable = "__standin_objects", ColumnsTable = "__standin_columns";

        public static void Init(SqliteConnection c)
        {
            using var cmd = c.CreateCommand();
            // Object names are unique across the whole database and carry no schema, so two
            // schemas cannot hold objects with the same name here, as they can in SQL Server.
            cmd.CommandText =
                $"CREATE TABLE IF NOT EXISTS {ObjectsTable} (id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                "name TEXT NOT NULL COLLATE NOCASE UNIQUE, type TEXT NOT NULL, definition TEXT);" +
                $"CREATE TABLE IF NOT EXISTS {ColumnsTable} (tbl TEXT NOT NULL COLLATE NOCASE, ord INTEGER NOT NULL, " +
                "name TEXT NOT NULL COLLATE NOCASE, type TEXT NOT NULL, nullable INTEGER NOT NULL, ident INTEGER NOT NULL, PRIMARY KEY (tbl, ord));";
            cmd.ExecuteNonQuery();
        }

        public static long SchemaVersion(SqliteConnection c)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA schema_version";
            return (long)cmd.ExecuteScalar()!;
        }

        public static Catalog Load(SqliteConnection c)
        {
            long v = SchemaVersion(c);
            var tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"SELECT o.name, c.name, c.type, c.nullable, c.ident FROM {ColumnsTable} c " +
                $"JOIN {ObjectsTable} o ON o.name = c.tbl AND o.type = 'U' ORDER BY o.name, c.ord";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var t = r.GetString(0);
                if (!tables.TryGetValue(t, out var ti)) tables[t] = ti = new TableInfo(t, []);
                ti.Columns.Add(new TableColumn(r.GetString(1), Types.Parse(r.GetString(2)), r.GetInt64(3) != 0, r.GetInt64(4) != 0));
            }
            return new Catalog(v, tables);
        }
    }
}
