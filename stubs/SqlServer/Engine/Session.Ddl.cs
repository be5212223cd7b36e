// Part of a stand-in for Microsoft SQL Server (not the real product): procedures (catalog,
// parameter binding, EXEC, sp_executesql) and DDL (CREATE TABLE/INDEX) on SQLite.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed partial class Session
    {
        // ---------------- procedures ----------------

        Module? LoadProc(string name)
        {
            if (database.Procs.TryGetValue(name, out var m)) return m;
            using var c = connection.CreateCommand();
            c.CommandText = $"SELECT definition FROM {Catalog.ObjectsTable} WHERE name = @n AND type = 'P'";
            c.Parameters.AddWithValue("@n", name);
            if (c.ExecuteScalar() is not string text) return null;
            var script = (TSqlScript)Parser().Parse(new StringReader(text), out var errors);
            if (errors.Count > 0 || script.Batches.Count != 1 || script.Batches[0].Statements.FirstOrDefault() is not ProcedureStatementBody p)
                throw new SqlError(40000, $"The stored definition of procedure '{name}' does not parse.");
            m = new Module(p.ProcedureReference.Name.BaseIdentifier.Value, p.StatementList?.Statements ?? (IList<TSqlStatement>)[]);
            foreach (var par in p.Parameters)
            {
                var t = Types.FromReference(par.DataType);
                m.Params.Add(new ProcParam(par.VariableName.Value, t, par.Value, par.Modifier == ParameterModifier.Output));
                m.Vars[par.VariableName.Value] = t;
            }
            m.CollectDeclarations(m.Body);
            database.Procs[name] = m;
            return m;
        }

        void CreateProcedure(CreateProcedureStatement st, string text)
        {
            var name = st.ProcedureReference.Name.BaseIdentifier.Value;
            if (ObjectExists(name)) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
            ExecuteCatalogSql($"INSERT INTO {Catalog.ObjectsTable} (name, type, definition) VALUES (@n, 'P', @d)", name, text);
            database.Procs.TryRemove(name, out _);
        }

        /// <summary>Binds arguments to a procedure's parameters as SQL Server does, runs it and returns its status.</summary>
        int CallProc(string name, List<Argument> args, List<Outcome> o, Frame? caller, bool rpc)
        {
            var m = LoadProc(name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            var f = new Frame(m);
            var bound = new Dictionary<ProcParam, Argument>();
            int pos = 0;
            foreach (var a in args)
            {
                ProcParam p;
                if (string.IsNullOrEmpty(a.Name))
                {
                    if (bound.Count > pos)
                        throw new SqlError(119, "Must pass parameter number " + (pos + 1)
                            + " and subsequent parameters as '@name = value'. After the form '@name = value' has been used, "
                            + "all subsequent parameters must be passed in the form '@name = value'.");
                    if (pos >= m.Params.Count) throw new SqlError(8144, $"Procedure or function {m.Name} has too many arguments specified.");
                    p = m.Params[pos++];
                }
                else
                {
                    var an = a.Name.StartsWith('@') ? a.Name : "@" + a.Name;
                    p = m.Params.FirstOrDefault(x => x.Name.Equals(an, StringComparison.OrdinalIgnoreCase))
                        ?? throw new SqlError(8145, $"{an} is not a parameter for procedure {m.Name}.");
                }
                bound[p] = a;
            }
            foreach (var p in m.Params)
            {
                if (bound.TryGetValue(p, out var a) && !a.UseDefault)
                {
                    f.Vals[p.Name] = CoerceArg(a.Value, p.Type);
                }
                else if (p.Default != null) f.Vals[p.Name] = Types.Coerce(Evaluate(p.Default, f).Value, p.Type);
                else throw new SqlError(201, $"Procedure or function '{m.Name}' expects parameter '{p.Name}', which was not supplied.");
            }
            bool saved = noCount;
            try { RunModule(m, f, o); }
            finally { noCount = saved; }
            foreach (var (p, a) in bound)
            {
                if (!a.Output) continue;
                var v = f.Vals.GetValueOrDefault(p.Name);
                if (rpc) o.Add(new ReturnValueOutcome(p.Name, p.Type, Types.ToClr(v, p.Type)));
            }
            if (caller != null) caller.RowCount = 0;
            return f.Return ?? 0;
        }

        /// <summary>EXEC proc args.</summary>
        void Execute(ExecuteStatement ex, Frame f, List<Outcome> o)
        {
            var spec = ex.ExecuteSpecification;
            // Capturing the return status with EXEC @rc =, naming the procedure through a
            // variable, executing a string, and passing OUTPUT or DEFAULT arguments are all
            // refused here, though SQL Server accepts each of them.
            if (spec.Variable != null || spec.ExecutableEntity is not ExecutableProcedureReference pr
                || pr.ProcedureReference.ProcedureReference?.Name == null || pr.Parameters.Any(p => p.IsOutput || p.ParameterValue is DefaultLiteral))
                throw Translator.Unsupported(spec);
            var name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            var args = pr.Parameters.Select(p => new Argument(p.Variable?.Name, Evaluate(p.ParameterValue, f).Value, false, false)).ToList();
            CallProc(name, args, o, f, rpc: false);
        }

        /// <summary>sp_executesql: the statement runs in its own scope with the declared parameters.</summary>
        void ExecuteSql(string stmt, string? decl, List<Argument> args, List<Outcome> o)
        {
            var declared = ParseParams(decl);
            var mods = Parse(stmt, decl ?? "", declared);
            bool saved = noCount;
            try
            {
                foreach (var m in mods)
                {
                    var f = new Frame(m);
                    foreach (var (n, t) in declared) f.Vals[n] = null;
                    int pos = 0;
                    foreach (var a in args)
                    {
                        var (n, t) = string.IsNullOrEmpty(a.Name)
                            ? (pos < declared.Count ? declared[pos++]
                                : throw new SqlError(8144, "Procedure or function has too many arguments specified."))
                            : declared.FirstOrDefault(d =>
                                d.Name.Equals(a.Name.StartsWith('@') ? a.Name : "@" + a.Name, StringComparison.OrdinalIgnoreCase));
                        if (n == null) throw new SqlError(8145, $"{a.Name} is not a parameter for procedure sp_executesql.");
                        f.Vals[n] = a.UseDefault ? null : CoerceArg(a.Value, t);
                    }
                    // Arguments for parameters declared OUTPUT are never written back after the
                    // run, whereas SQL Server returns their final values from sp_executesql.
                    RunModule(m, f, o);
                }
            }
            finally { noCount = saved; }
        }

        /// <summary>A parameter value converted to its declared type; one that can't convert is error 8114.</summary>
        static object? CoerceArg(object? v, SqlType t)
        {
            try { return Types.Coerce(v, t); }
            catch (SqlError) { throw new SqlError(8114, $"Error converting data type nvarchar to {Types.Format(t)}."); }
        }

        /// <summary>Parses an sp_executesql parameter list such as "@uid nvarchar(4000),@x int OUTPUT".</summary>
        static List<(string Name, SqlType Type)> ParseParams(string? decl)
        {
            var list = new List<(string, SqlType)>();
            if (string.IsNullOrWhiteSpace(decl)) return list;
            int depth = 0, start = 0;
            var parts = new List<string>();
            for (int i = 0; i < decl.Length; i++)
            {
                if (decl[i] == '(') depth++;
                else if (decl[i] == ')') depth--;
                else if (decl[i] == ',' && depth == 0)
                {
                    parts.Add(decl[start..i]);
                    start = i + 1;
                }
            }
            parts.Add(decl[start..]);
            foreach (var raw in parts)
            {
                var p = raw.Trim();
                if (p.Length == 0) continue;
                int sp = p.IndexOfAny([' ', '\t', '\r', '\n']);
                if (sp < 0) throw new SqlError(102, $"Incorrect syntax near '{p}'.");
                var name = p[..sp];
                var type = p[sp..].Trim();
                foreach (var kw in new[] { " OUTPUT", " OUT", " READONLY" })
                    if (type.EndsWith(kw, StringComparison.OrdinalIgnoreCase)) type = type[..^kw.Length].Trim();
                if (type.StartsWith("AS ", StringComparison.OrdinalIgnoreCase)) type = type[3..].Trim();
                int eq = type.IndexOf('=');
                if (eq >= 0) type = type[..eq].Trim();
                list.Add((name, Types.Parse(type)));
            }
            return list;
        }

        // ---------------- DDL ----------------

        void CreateTable(CreateTableStatement ct, Frame f)
        {
            // Only the last part of the name is kept, so dbo.T and another schema's T name the
            // same table here.
            var name = ct.SchemaObjectName.BaseIdentifier.Value;
            // Temporary #tables are refused here, while SQL Server creates them in tempdb.
            if (name.StartsWith('#')) throw Translator.Unsupported(ct);
            if (catalog.Find(name) != null || ObjectExists(name))
                throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
            var def = ct.Definition;
            var tr = NewTranslator(f);
            string ColId(ColumnWithSortOrder c) => c.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var pkCols = def.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey)
                .SelectMany(u => u.Columns.Select(ColId)).ToList();
            foreach (var c in def.ColumnDefinitions)
                if (c.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey)) pkCols.Add(c.ColumnIdentifier.Value);
            var identity = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null)?.ColumnIdentifier.Value;
            bool identityIsPk = identity != null && pkCols.Count == 1 && pkCols[0].Equals(identity, StringComparison.OrdinalIgnoreCase);
            var parts = new List<string>();
            var cols = new List<TableColumn>();
            foreach (var c in def.ColumnDefinitions)
            {
                if (c.DataType == null) throw Translator.Unsupported(c);
                var cn = c.ColumnIdentifier.Value;
                var t = Types.FromReference(c.DataType);
                bool isPk = pkCols.Any(p => p.Equals(cn, StringComparison.OrdinalIgnoreCase));
                bool nullable = c.Constraints.OfType<NullableConstraintDefinition>().LastOrDefault()?.Nullable
                    ?? !(isPk || c.IdentityOptions != null);
                bool ident = c.IdentityOptions != null;
                cols.Add(new TableColumn(cn, t, nullable, ident));
                if (ident)
                {
                    // The seed and increment of IDENTITY are not used: SQLite numbers rows from 1
                    // upward, while SQL Server starts at the seed and steps by the increment. The
                    // identity column always becomes the row key, so a table-level primary key on
                    // other columns is emitted only as UNIQUE.
                    parts.Add($"{Translator.Quote(cn)} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                    continue;
                }
                var sb = new System.Text.StringBuilder($"{Translator.Quote(cn)} {Types.SqliteDecl(t)}");
                if (!nullable) sb.Append(" NOT NULL");
                if (c.DefaultConstraint != null) sb.Append(" DEFAULT (").Append(tr.DefaultExpr(c.DefaultConstraint.Expression, t)).Append(')');
                if (c.Constraints.OfType<UniqueConstraintDefinition>().Any(u => !u.IsPrimaryKey)) sb.Append(" UNIQUE");
                parts.Add(sb.ToString());
            }
            // Only PRIMARY KEY and UNIQUE constraints reach SQLite; FOREIGN KEY and CHECK
            // constraints are dropped without error, whereas SQL Server enforces them.
            foreach (var u in def.TableConstraints.OfType<UniqueConstraintDefinition>())
            {
                var list = string.Join(", ", u.Columns.Select(c => Translator.Quote(ColId(c))));
                if (u.IsPrimaryKey && identityIsPk) continue;
                parts.Add((u.IsPrimaryKey && identity == null ? "PRIMARY KEY (" : "UNIQUE (") + list + ")");
            }
            if (identity == null && pkCols.Count > 0 && !def.TableConstraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey))
                parts.Add("PRIMARY KEY (" + string.Join(", ", pkCols.Select(Translator.Quote)) + ")");
            ExecuteRaw("SAVEPOINT standin_ddl");
            try
            {
                ExecuteRaw($"CREATE TABLE {Translator.Quote(name)} ({string.Join(", ", parts)})");
                ExecuteCatalogSql($"INSERT INTO {Catalog.ObjectsTable} (name, type) VALUES (@n, 'U')", name);
                for (int i = 0; i < cols.Count; i++)
                    ExecuteCatalogSql(
                        $"INSERT INTO {Catalog.ColumnsTable} (tbl, ord, name, type, nullable, ident) VALUES (@t, @o, @n, @ty, @nu, @id)",
                        name, (long)i + 1, cols[i].Name, Types.Format(cols[i].Type), cols[i].Nullable ? 1L : 0L, cols[i].Identity ? 1L : 0L);
                ExecuteRaw("RELEASE standin_ddl");
            }
            catch
            {
                ExecuteRaw("ROLLBACK TO standin_ddl");
                ExecuteRaw("RELEASE standin_ddl");
                throw;
            }
            RefreshCatalog();
        }

        bool ObjectExists(string name)
        {
            using var c = connection.CreateCommand();
            c.CommandText = $"SELECT count(*) FROM {Catalog.ObjectsTable} WHERE name = @n";
            c.Parameters.AddWithValue("@n", name);
            return (long)c.ExecuteScalar()! > 0;
        }

        void CreateIndex(CreateIndexStatement ci)
        {
            var t = catalog.Find(ci.OnName.BaseIdentifier.Value)
                ?? throw new SqlError(1088,
                    $"Cannot find the object \"{ci.OnName.BaseIdentifier.Value}\" because it does not exist or you do not have permissions.");
            var cols = ci.Columns.Select(c =>
            {
                var cn = c.Column.MultiPartIdentifier.Identifiers[^1].Value;
                if (t.Find(cn) == null) throw new SqlError(1911, $"Column name '{cn}' does not exist in the target table or view.");
                return Translator.Quote(cn) + (c.SortOrder == SortOrder.Descending ? " DESC" : "");
            });
            var where = ci.FilterPredicate != null ? " WHERE " + new Translator(catalog, _ => null).IndexFilter(ci.FilterPredicate, t) : "";
            var unique = ci.Unique ? "UNIQUE " : "";
            // SQLite index names share one namespace across the database, so reusing an index name
            // on two tables fails here, while SQL Server only needs it unique per table. INCLUDE
            // columns are not carried over.
            ExecuteRaw($"CREATE {unique}INDEX {Translator.Quote(ci.Name.Value)} ON {Translator.Quote(t.Name)} ({string.Join(", ", cols)}){where}");
            RefreshCatalog();
        }
    }
}
