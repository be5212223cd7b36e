// Part of a stand-in for Microsoft SQL Server (not the real product): one client session, the
// T-SQL interpreter (control flow, variables, procedures) and statement execution on SQLite.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed partial class Session : ISession
    {
        readonly DatabaseInfo database;
        readonly SqliteConnection connection;
        Catalog catalog;
        bool noCount;
        bool transactionOpen;
        readonly HashSet<string> savepoints = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SqliteCommand> commands = [];

        /// <summary>Runtime state of one module call: variable values, SCOPE_IDENTITY, @@ROWCOUNT, RETURN.</summary>
        sealed class Frame(Module m)
        {
            public Module Module { get; } = m;
            public Dictionary<string, object?> Vals { get; } = new(StringComparer.OrdinalIgnoreCase);
            public object? Identity;
            public long RowCount;
            public int? Return;
        }

        sealed record Argument(string? Name, object? Value, bool UseDefault, bool Output);

        internal Session(DatabaseInfo database)
        {
            this.database = database;
            connection = database.Open();
            catalog = database.Catalog;
        }

        public string Database => database.Name;
        public bool InTransaction => transactionOpen && SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0;

        // ---------------- ISession ----------------

        public IEnumerable<Outcome> ExecuteBatch(string sql)
        {
            var outs = new List<Outcome>();
            Guard(outs, () =>
            {
                foreach (var m in Parse(sql, "", null)) RunModule(m, new Frame(m), outs);
            });
            return outs;
        }

        public IEnumerable<Outcome> ExecuteRpc(string procName, IReadOnlyList<RpcParameter> parameters)
        {
            var outs = new List<Outcome>();
            Guard(outs, () =>
            {
                var name = ProcName(procName);
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    var stmt = parameters.Count > 0 ? parameters[0].Value as string : null;
                    if (stmt == null) throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                    bool hasDecl = parameters.Count > 1
                        && (parameters[1].Name is "" || parameters[1].Name.Equals("@params", StringComparison.OrdinalIgnoreCase));
                    var decl = hasDecl ? parameters[1].Value as string : null;
                    var rest = parameters.Skip(hasDecl ? 2 : 1).Select(p => new Argument(p.Name, Types.ToStorage(p.Value), p.UseDefault, p.IsOutput))
                        .ToList();
                    ExecuteSql(stmt, decl, rest, outs);
                    outs.Add(new ReturnStatusOutcome(0));
                    return;
                }
                var args = parameters.Select(p => new Argument(p.Name, Types.ToStorage(p.Value), p.UseDefault, p.IsOutput)).ToList();
                int status = CallProc(name, args, outs, null, rpc: true);
                outs.Add(new ReturnStatusOutcome(status));
            });
            return outs;
        }

        public void BeginTransaction()
        {
            if (InTransaction) return;
            ExecuteRaw("BEGIN IMMEDIATE");
            transactionOpen = true;
        }

        public void Commit()
        {
            if (SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0) ExecuteRaw("COMMIT");
            transactionOpen = false;
            savepoints.Clear();
        }

        public void Rollback()
        {
            if (SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0) ExecuteRaw("ROLLBACK");
            transactionOpen = false;
            savepoints.Clear();
            database.Procs.Clear();
        }

        public IEnumerable<Outcome> SaveTransaction(string name) => Outcomes(() =>
        {
            if (!InTransaction) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
            ExecuteRaw($"SAVEPOINT {Translator.Quote(name)}");
            savepoints.Add(name);
        });

        public IEnumerable<Outcome> RollbackTransaction(string name) => Outcomes(() =>
        {
            // A name that is not a recorded savepoint rolls back the whole transaction in this
            // stub, unlike SQL Server, which does that only for the transaction's own name and
            // otherwise raises error 6401 and leaves the transaction open.
            if (savepoints.Contains(name)) ExecuteRaw($"ROLLBACK TO {Translator.Quote(name)}");
            else Rollback();
        });

        public void Reset()
        {
            Rollback();
            noCount = false;
        }

        public void Dispose()
        {
            try { Rollback(); } catch (SqliteException) { }
            foreach (var c in commands.Values) c.Dispose();
            commands.Clear();
            connection.Dispose();
        }

        // ---------------- plumbing ----------------

        void ExecuteRaw(string sql)
        {
            using var c = connection.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        List<Outcome> Outcomes(Action run)
        {
            var outs = new List<Outcome>();
            Guard(outs, run);
            return outs;
        }

        void Guard(List<Outcome> outs, Action run)
        {
            try
            {
                RefreshCatalog();
                run();
            }
            catch (SqlError e) { outs.Add(new ErrorOutcome(e.Number, e.Message, e.Class, 1, Math.Max(1, e.Data["line"] as int? ?? 1))); }
            catch (SqliteException e)
            {
                var m = ToSqlError(e);
                outs.Add(new ErrorOutcome(m.Number, m.Message, m.Class));
            }
        }

        void RefreshCatalog()
        {
            var v = Catalog.SchemaVersion(connection);
            if (catalog.Version == v) return;
            var shared = database.Catalog;
            catalog = shared.Version == v ? shared : database.Catalog = Catalog.Load(connection);
        }

        [GeneratedRegex(@"T-SQL (\d+): (.*)$", RegexOptions.Singleline)]
        private static partial Regex FunctionErrorPattern();

        static SqlError ToSqlError(SqliteException e)
        {
            var m = FunctionErrorPattern().Match(e.Message);
            if (m.Success) return new SqlError(int.Parse(m.Groups[1].Value), m.Groups[2].Value.TrimEnd('\'', '.') + ".");
            var msg = e.Message;
            var detail = msg.Contains(": ") ? msg[(msg.LastIndexOf(": ", StringComparison.Ordinal) + 2)..].TrimEnd('\'', '.') : msg;
            string table = detail.Split('.')[0], col = detail.Contains('.') ? detail.Split('.', 2)[1] : "";
            // SQL Server's 2627 and 2601 messages name the real constraint or index and end with
            // the duplicate key value, and its 547 message names the constraint, table and column;
            // this stub builds a PK_ name from the table, leaves out the key value and gives 547
            // no detail. A busy or locked SQLite database fails at once with 1222 here, whereas
            // SQL Server by default waits for a lock with no time limit.
            return e.SqliteExtendedErrorCode switch
            {
                1555 => new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{table}'. Cannot insert duplicate key in object 'dbo.{table}'."),
                2067 => new SqlError(2601, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index on ({col})."),
                1299 => new SqlError(515,
                    $"Cannot insert the value NULL into column '{col}', table 'dbo.{table}'; column does not allow nulls. INSERT fails."),
                787 => new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint."),
                _ when e.SqliteErrorCode is 5 or 6 => new SqlError(1222, "Lock request time out period exceeded."),
                _ => new SqlError(40000, "The SQL Server stand-in failed to run a statement: " + msg)
            };
        }

        static string ProcName(string name)
        {
            // last part of a possibly bracketed multi-part name
            var parts = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool inBr = false;
            foreach (var ch in name.Trim())
            {
                if (inBr)
                {
                    if (ch == ']') inBr = false;
                    else cur.Append(ch);
                }
                else if (ch == '[') inBr = true;
                else if (ch == '.')
                {
                    parts.Add(cur.ToString());
                    cur.Clear();
                }
                else if (ch != '"') cur.Append(ch);
            }
            parts.Add(cur.ToString());
            return parts[^1].Trim();
        }

        static TSqlParser Parser() => new TSql160Parser(true);

        /// <summary>Parses a batch (cached per text) into modules, one per GO-separated batch.</summary>
        List<Module> Parse(string sql, string paramDecl, List<(string Name, SqlType Type)>? declared)
        {
            var key = paramDecl + "\u0001" + sql;
            if (database.Batches.TryGetValue(key, out var cached)) return [cached];
            var script = (TSqlScript)Parser().Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0)
            {
                var e = errors[0];
                var err = new SqlError(102, e.Message.StartsWith("Incorrect syntax", StringComparison.Ordinal) ? e.Message
                    : $"Incorrect syntax: {e.Message}");
                err.Data["line"] = e.Line;
                throw err;
            }
            var mods = new List<Module>();
            foreach (var b in script.Batches)
            {
                var m = new Module("", b.Statements);
                if (declared != null) foreach (var (n, t) in declared) m.Vars[n] = t;
                m.CollectDeclarations(b.Statements);
                mods.Add(m);
            }
            if (mods.Count == 1 && !mods[0].Body.Any(s => s is CreateProcedureStatement))
            {
                if (database.Batches.Count > 2000) database.Batches.Clear();
                database.Batches[key] = mods[0];
            }
            // keep the source text of CREATE PROCEDURE
            foreach (var m in mods)
                foreach (var st in m.Body.OfType<CreateProcedureStatement>())
                    m.Cache[st] = sql.Substring(st.StartOffset, st.FragmentLength);
            return mods;
        }

        SqlType? VarType(Module m, string name) => name switch
        {
            "@@rowcount" => SqlType.Int,
            "@@scope_identity" => new SqlType(SqlKind.Decimal, 0, 38, 0),
            _ => m.Vars.TryGetValue(name, out var t) ? t : null
        };

        Translator NewTranslator(Frame f) => new(catalog, n => VarType(f.Module, n));

        T CompileCached<T>(Frame f, TSqlFragment key, Func<Translator, T> build) where T : class
        {
            if (f.Module.Cache.TryGetValue(key, out var o) && o is T t && Version(t) == catalog.Version) return t;
            var made = build(NewTranslator(f));
            f.Module.Cache[key] = made;
            return made;
        }

        static long Version(object o) => o switch
        {
            Compiled c => c.Catalog!.Version,
            List<Compiled> l => l.Count > 0 ? l[0].Catalog!.Version : -1,
            _ => -1
        };

        object? VarValue(Frame f, string name) => name switch
        {
            "@@rowcount" => f.RowCount,
            "@@scope_identity" => f.Identity,
            _ => f.Vals.GetValueOrDefault(name)
        };

        SqliteCommand Command(Compiled c, Frame f)
        {
            if (!commands.TryGetValue(c.Sql, out var cmd))
            {
                if (commands.Count > 500)
                {
                    foreach (var x in commands.Values) x.Dispose();
                    commands.Clear();
                }
                cmd = connection.CreateCommand();
                cmd.CommandText = c.Sql;
                for (int i = 0; i < c.Vars.Count; i++) cmd.Parameters.Add(new SqliteParameter("@v" + i, DBNull.Value));
                commands[c.Sql] = cmd;
            }
            for (int i = 0; i < c.Vars.Count; i++) cmd.Parameters[i].Value = VarValue(f, c.Vars[i]) ?? DBNull.Value;
            return cmd;
        }

        List<object?[]> Rows(Compiled c, Frame f)
        {
            var rows = new List<object?[]>();
            using var r = Command(c, f).ExecuteReader();
            int n = r.FieldCount;
            while (r.Read())
            {
                var vals = new object?[n];
                for (int i = 0; i < n; i++) vals[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(vals);
            }
            return rows;
        }

        ResultSetOutcome ResultSet(Compiled c, List<object?[]> rows)
        {
            var cols = c.Columns!;
            var infos = new List<ColumnInfo>(cols.Count);
            for (int i = 0; i < cols.Count; i++)
            {
                var t = cols[i].Value.Type ?? (rows.Select(r => r[i]).FirstOrDefault(v => v != null) is { } v ? Types.OfValue(v) : SqlType.Int);
                infos.Add(new ColumnInfo(cols[i].Name, t, cols[i].Nullable));
                foreach (var r in rows) r[i] = Types.ToClr(r[i], t);
            }
            return new ResultSetOutcome(infos, rows);
        }

        (object? Value, SqlType? Type) Evaluate(ScalarExpression e, Frame f)
        {
            if (e is VariableReference v)
            {
                var t = VarType(f.Module, v.Name.ToLowerInvariant()) ?? throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\".");
                return (f.Vals.GetValueOrDefault(v.Name), t);
            }
            var c = CompileCached(f, e, t => t.Scalar(e));
            var rows = Rows(c, f);
            return (rows.Count > 0 ? rows[0][0] : null, c.Columns![0].Value.Type);
        }

        bool IsTrue(BooleanExpression b, Frame f)
        {
            var c = CompileCached(f, b, t => t.Condition(b));
            var rows = Rows(c, f);
            return rows.Count > 0 && rows[0][0] is long l && l != 0;
        }

        void Assign(Frame f, string name, object? value)
        {
            var t = VarType(f.Module, name.ToLowerInvariant()) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            f.Vals[name] = Types.Coerce(value, t);
        }

        // ---------------- interpreter ----------------

        void RunModule(Module m, Frame f, List<Outcome> outs)
        {
            foreach (var st in m.Body)
                if (RunStatement(st, f, outs)) break;
        }

        /// <summary>Runs one statement; true when RETURN was executed.</summary>
        bool RunStatement(TSqlStatement st, Frame f, List<Outcome> o)
        {
            SqlError err;
            try { return RunStatementCore(st, f, o); }
            catch (SqlError e) { err = e; }
            catch (SqliteException e) { err = ToSqlError(e); }
            if (!err.Data.Contains("line")) err.Data["line"] = st.StartLine;
            // SQL Server ends only the statement for these errors; the batch or procedure goes on
            if (st is ExecuteStatement && err.Number is not (2812 or 201 or 8145 or 8144)
                || err.Number is not (537 or 536 or 2627 or 2601 or 515 or 547 or 512 or 8152 or 2628 or 1222
                    or 2812 or 201 or 8145 or 8144 or 3701 or 2714))
                throw err;
            o.Add(new ErrorOutcome(err.Number, err.Message, err.Class, 1, err.Data["line"] as int? ?? 1));
            f.RowCount = 0;
            return false;
        }

        bool RunStatementCore(TSqlStatement st, Frame f, List<Outcome> o)
        {
            switch (st)
            {
                case SelectStatement s:
                    {
                        var c = CompileCached(f, s, t => t.Select(s));
                        var rows = Rows(c, f);
                        if (c.Assign != null)
                        {
                            if (rows.Count > 0)
                                for (int i = 0; i < c.Assign.Count; i++) Assign(f, c.Assign[i], rows[^1][i]);
                        }
                        else o.Add(ResultSet(c, rows));
                        f.RowCount = rows.Count;
                        return false;
                    }
                case InsertStatement or UpdateStatement or DeleteStatement:
                    {
                        var c = CompileCached(f, st, t => st switch
                        {
                            InsertStatement i => t.Insert(i),
                            UpdateStatement u => t.Update(u),
                            _ => t.Delete((DeleteStatement)st)
                        });
                        RunDataStatements([c], f, o);
                        return false;
                    }
                case MergeStatement ms:
                    RunDataStatements(CompileCached(f, ms, _ => Translator.Merge(ms, () => NewTranslator(f))), f, o);
                    return false;
                case DeclareVariableStatement d:
                    foreach (var e in d.Declarations)
                        f.Vals[e.VariableName.Value] = e.Value != null
                            ? Types.Coerce(Evaluate(e.Value, f).Value, VarType(f.Module, e.VariableName.Value.ToLowerInvariant())!) : null;
                    return false;
                case SetVariableStatement sv:
                    {
                        if (sv.Expression == null || sv.AssignmentKind != AssignmentKind.Equals) throw Translator.Unsupported(sv);
                        Assign(f, sv.Variable.Name, Evaluate(sv.Expression, f).Value);
                        f.RowCount = 1;
                        return false;
                    }
                case PredicateSetStatement { Options: SetOptions.NoCount } ps:
                    noCount = ps.IsOn;
                    return false;
                // SET IDENTITY_INSERT is a no-op in this stub, unlike SQL Server, where ON is what
                // permits explicit values in a table's identity column. SET IMPLICIT_TRANSACTIONS
                // OFF is likewise accepted and does nothing.
                case PredicateSetStatement { Options: SetOptions.ImplicitTransactions, IsOn: false }:
                case SetIdentityInsertStatement:
                    return false;
                case IfStatement i:
                    if (IsTrue(i.Predicate, f)) return RunStatement(i.ThenStatement, f, o);
                    return i.ElseStatement != null && RunStatement(i.ElseStatement, f, o);
                case BeginEndBlockStatement b:
                    foreach (var x in b.StatementList.Statements)
                        if (RunStatement(x, f, o)) return true;
                    return false;
                case ReturnStatement r:
                    f.Return = r.Expression != null ? (int)((long?)Types.Coerce(Evaluate(r.Expression, f).Value, SqlType.Int) ?? 0) : 0;
                    return true;
                case ExecuteStatement ex:
                    Execute(ex, f, o);
                    return false;
                case CreateProcedureStatement cp:
                    CreateProcedure(cp, (string)f.Module.Cache[st]);
                    return false;
                case DropProcedureStatement dp:
                    foreach (var obj in dp.Objects)
                    {
                        var n = obj.BaseIdentifier.Value;
                        if (ExecuteCatalogSql($"DELETE FROM {Catalog.ObjectsTable} WHERE name = @n AND type = 'P'", n) == 0 && !dp.IsIfExists)
                            throw new SqlError(3701, $"Cannot drop the procedure '{n}', because it does not exist or you do not have permission.");
                        database.Procs.TryRemove(n, out _);
                    }
                    return false;
                case CreateTableStatement ct:
                    CreateTable(ct, f);
                    return false;
                case CreateIndexStatement ci:
                    CreateIndex(ci);
                    return false;
                default: throw Translator.Unsupported(st);
            }
        }

        void RunDataStatements(List<Compiled> list, Frame f, List<Outcome> o)
        {
            long total = 0;
            ResultSetOutcome? rs = null;
            foreach (var c in list)
            {
                long n;
                if (c.Columns != null)
                {
                    var rows = Rows(c, f);
                    n = rows.Count;
                    var part = ResultSet(c, rows);
                    rs = rs == null ? part : rs with { Rows = [.. rs.Rows, .. part.Rows] };
                }
                else n = Command(c, f).ExecuteNonQuery();
                if (c.IdentityTable != null && n > 0) f.Identity = LastRowId();
                total += n;
            }
            f.RowCount = total;
            if (rs != null) o.Add(rs);
            else o.Add(new DoneOutcome(noCount ? null : total));
        }

        long LastRowId()
        {
            using var c = connection.CreateCommand();
            c.CommandText = "SELECT last_insert_rowid()";
            return (long)c.ExecuteScalar()!;
        }

        int ExecuteCatalogSql(string sql, params object?[] args)
        {
            using var c = connection.CreateCommand();
            c.CommandText = sql;
            var names = Regex.Matches(sql, @"@\w+").Select(m => m.Value).Distinct().ToList();
            for (int i = 0; i < names.Count; i++) c.Parameters.AddWithValue(names[i], args[i] ?? DBNull.Value);
            return c.ExecuteNonQuery();
        }
    }
}
