// Part of a stand-in for Microsoft SQL Server (not the real product): translates T-SQL data
// statements (ScriptDom AST) to SQLite SQL text and infers SQL Server result column types.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>One translated SQLite statement. T-SQL variables become the parameters @v0, @v1, ….</summary>
    sealed class Compiled
    {
        public string Sql = "";
        public List<string> Vars = [];          // lower-case T-SQL names, index i is "@v{i}"
        public List<OutputColumn>? Columns;            // row-returning statements
        public List<string>? Assign;             // SELECT @a = …: target variables
        public string? IdentityTable;            // INSERT into a table with an identity column
        public Catalog? Catalog;
    }

    readonly record struct SqlExpr(string Sql, SqlType? Type, bool IsNull = false);
    sealed record OutputColumn(string Name, SqlExpr Value, string SqlName, bool Nullable = true);

    sealed class Translator(Catalog catalog, Func<string, SqlType?> variableType)
    {
        sealed class SourceTable
        {
            public string Alias = "";
            public List<(string Name, SqlType? Type)> Columns = [];
        }

        sealed class Scope
        {
            public List<SourceTable> Sources = [];
            public Scope? Parent;
            public List<OutputColumn>? Outs;
            public Func<ColumnReferenceExpression, SqlExpr?>? Hook;
        }

        sealed record SqlQuery(string Sql, List<OutputColumn> Columns, bool Ordered, bool Compound);

        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        readonly List<string> usedVariables = [];
        readonly Dictionary<string, List<(string Name, SqlType? Type)>> cteColumns = new(StringComparer.OrdinalIgnoreCase);
        public bool BareColumns; // CREATE INDEX … WHERE: unqualified column names

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        static string QuoteString(string s) => "'" + s.Replace("'", "''") + "'";
        public static SqlError Unsupported(TSqlFragment f) =>
            new(40000, $"The SQL Server stand-in does not support this construct: {f.GetType().Name} near line {f.StartLine}.");

        Compiled Done(string sql, List<OutputColumn>? cols = null) =>
            new() { Sql = sql, Vars = [.. usedVariables], Columns = cols, Catalog = catalog };

        // ---------------- statements ----------------

        public Compiled Select(SelectStatement st)
        {
            if (st.Into != null) throw Unsupported(st.Into);
            var prefix = TranslateCtes(st.WithCtesAndXmlNamespaces);
            if (st.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable))
            {
                var targets = new List<string>();
                var q = TranslateSpecification(qs, null, targets);
                var c = Done(prefix + q.Sql, q.Columns);
                c.Assign = targets;
                return c;
            }
            var r = TranslateQuery(st.QueryExpression, null);
            if (st.QueryExpression.ForClause != null) throw Unsupported(st.QueryExpression.ForClause);
            return Done(prefix + r.Sql, r.Columns);
        }

        string TranslateCtes(WithCtesAndXmlNamespaces? w)
        {
            if (w == null || w.CommonTableExpressions.Count == 0) return "";
            var parts = new List<string>();
            foreach (var cte in w.CommonTableExpressions)
            {
                var q = TranslateQuery(cte.QueryExpression, null);
                var names = cte.Columns.Count > 0 ? cte.Columns.Select(c => c.Value).ToList() : q.Columns.Select(c => c.Name).ToList();
                cteColumns[cte.ExpressionName.Value] = names.Select((n, i) => (n, q.Columns[i].Value.Type)).ToList();
                parts.Add($"{Quote(cte.ExpressionName.Value)}({string.Join(", ", names.Select(Quote))}) AS ({q.Sql})");
            }
            return "WITH " + string.Join(", ", parts) + " ";
        }

        /// <summary>SELECT expr — usedVariables to evaluate scalar expressions and IF conditions.</summary>
        public Compiled Scalar(ScalarExpression e)
        {
            var x = TranslateScalar(e, new Scope());
            return Done("SELECT " + x.Sql, [new OutputColumn("", x, "c")]);
        }

        public Compiled Condition(BooleanExpression b)
        {
            var sql = TranslatePredicate(b, new Scope());
            return Done($"SELECT CASE WHEN {sql} THEN 1 ELSE 0 END", [new OutputColumn("", new SqlExpr("", SqlType.Int), "c")]);
        }

        /// <summary>A column DEFAULT expression, converted to the column's storage form.</summary>
        public string DefaultExpr(ScalarExpression e, SqlType t) => ConvertForColumn(TranslateScalar(e, new Scope()), t);

        public string IndexFilter(BooleanExpression b, TableInfo t)
        {
            BareColumns = true;
            var s = new Scope();
            s.Sources.Add(new SourceTable { Alias = t.Name, Columns = t.Columns.Select(c => (c.Name, (SqlType?)c.Type)).ToList() });
            return TranslatePredicate(b, s);
        }

        TableInfo Table(SchemaObjectName n)
        {
            var name = n.BaseIdentifier.Value;
            return catalog.Find(name) ?? throw new SqlError(208, $"Invalid object name '{string.Join(".", n.Identifiers.Select(i => i.Value))}'.");
        }

        static string ColName(ColumnReferenceExpression c) => c.MultiPartIdentifier.Identifiers[^1].Value;

        TableColumn TableCol(TableInfo t, string col) => t.Find(col) ?? throw new SqlError(207, $"Invalid column name '{col}'.");

        public Compiled Insert(InsertStatement st)
        {
            var spec = st.InsertSpecification;
            if (spec.Target is not NamedTableReference nt) throw Unsupported(spec.Target);
            if (spec.OutputIntoClause != null) throw Unsupported(spec.OutputIntoClause);
            var t = Table(nt.SchemaObject);
            var cols = spec.Columns.Count > 0 ? spec.Columns.Select(c => TableCol(t, ColName(c))).ToList() : t.Columns.Where(c => !c.Identity)
                .ToList();
            string source;
            switch (spec.InsertSource)
            {
                case ValuesInsertSource v when v.IsDefaultValues:
                    source = "DEFAULT VALUES";
                    cols.Clear();
                    break;
                case ValuesInsertSource v:
                    source = "VALUES " + string.Join(", ", v.RowValues.Select(r =>
                    {
                        if (r.ColumnValues.Count != cols.Count)
                            throw new SqlError(r.ColumnValues.Count > cols.Count ? 110 : 109, "There are "
                                + (r.ColumnValues.Count > cols.Count ? "fewer columns in the INSERT statement than values"
                                    : "more columns in the INSERT statement than values")
                                + " specified in the VALUES clause. The number of values in the VALUES clause must match"
                                + " the number of columns specified in the INSERT statement.");
                        return "("
                            + string.Join(", ", r.ColumnValues.Select((e, i) => ConvertForColumn(TranslateScalar(e, new Scope()), cols[i].Type)))
                                + ")";
                    }));
                    break;
                case SelectInsertSource s:
                    {
                        var q = TranslateQuery(s.Select, null);
                        if (q.Columns.Count != cols.Count)
                            throw new SqlError(121, "The select list for the INSERT statement contains "
                                + (q.Columns.Count < cols.Count ? "fewer" : "more")
                                    + " items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                        var wrapped = q.Columns.Select((c, i) =>
                            ConvertForColumn(new SqlExpr("_q." + Quote(c.SqlName), c.Value.Type, c.Value.IsNull), cols[i].Type)).ToList();
                        source = wrapped.Select((w, i) => w == "_q." + Quote(q.Columns[i].SqlName)).All(b => b)
                            ? q.Sql : $"SELECT {string.Join(", ", wrapped)} FROM ({q.Sql}) AS _q";
                        break;
                    }
                default: throw Unsupported(spec.InsertSource);
            }
            var returning = Returning(spec.OutputClause, t, "INSERTED");
            var columnList = cols.Count > 0 ? " (" + string.Join(", ", cols.Select(c => Quote(c.Name))) + ")" : "";
            var c = Done($"INSERT INTO {Quote(t.Name)}{columnList} {source}{returning.Sql}", returning.Columns);
            c.IdentityTable = t.Identity != null ? t.Name : null;
            return c;
        }

        (string Sql, List<OutputColumn>? Columns) Returning(OutputClause? o, TableInfo t, string pseudo, Scope? baseScope = null)
        {
            if (o == null) return ("", null);
            var s = new Scope
            {
                Parent = baseScope,
                Hook = c =>
                {
                    var ids = c.MultiPartIdentifier.Identifiers;
                    if (ids.Count == 2 && ids[0].Value.Equals(pseudo, StringComparison.OrdinalIgnoreCase))
                    {
                        var col = TableCol(t, ids[1].Value);
                        return new SqlExpr(Quote(col.Name), col.Type);
                    }
                    if (ids.Count == 2
                        && (ids[0].Value.Equals("INSERTED", StringComparison.OrdinalIgnoreCase)
                            || ids[0].Value.Equals("DELETED", StringComparison.OrdinalIgnoreCase)))
                        throw Unsupported(c);
                    return null;
                }
            };
            var cols = Elements(o.SelectColumns, s, null);
            return (" RETURNING " + string.Join(", ", cols.Select(c => c.Value.Sql + " AS " + Quote(c.SqlName))), cols);
        }

        public Compiled Update(UpdateStatement st)
        {
            var spec = st.UpdateSpecification;
            if (spec.TopRowFilter != null) throw Unsupported(spec.TopRowFilter);
            if (spec.Target is not NamedTableReference nt) throw Unsupported(spec.Target);
            var prefix = TranslateCtes(st.WithCtesAndXmlNamespaces);
            string targetName = nt.SchemaObject.BaseIdentifier.Value;
            var s = new Scope();
            var where = new List<string>();
            TableInfo t;
            string alias;
            string from = "";
            var items = new List<(TableReference Ref, string Kw, BooleanExpression? On)>();
            if (spec.FromClause != null)
                foreach (var tr in spec.FromClause.TableReferences) Flatten(tr, items, items.Count == 0 ? "" : ",");
            int k = items.FindIndex(i => i.Ref is NamedTableReference n &&
                ((n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value).Equals(targetName, StringComparison.OrdinalIgnoreCase)));
            if (k >= 0)
            {
                var tn = (NamedTableReference)items[k].Ref;
                t = Table(tn.SchemaObject);
                alias = tn.Alias?.Value ?? tn.SchemaObject.BaseIdentifier.Value;
                var moved = new List<BooleanExpression>();
                if (items[k].On != null) moved.Add(items[k].On!);
                if (items[k].Kw is not ("" or "," or "JOIN" or "CROSS JOIN")) throw Unsupported(spec);
                items.RemoveAt(k);
                if (k == 0 && items.Count > 0)
                {
                    if (items[0].Kw is not ("," or "JOIN" or "CROSS JOIN")) throw Unsupported(spec);
                    if (items[0].On != null) moved.Add(items[0].On!);
                    items[0] = (items[0].Ref, "", null);
                }
                s.Sources.Add(new SourceTable { Alias = alias, Columns = t.Columns.Select(c => (c.Name, (SqlType?)c.Type)).ToList() });
                from = FromItems(items, s, moved, where);
            }
            else
            {
                t = Table(nt.SchemaObject);
                alias = nt.Alias?.Value ?? targetName;
                s.Sources.Add(new SourceTable { Alias = alias, Columns = t.Columns.Select(c => (c.Name, (SqlType?)c.Type)).ToList() });
                from = FromItems(items, s, [], where);
            }
            var sets = spec.SetClauses.Select(sc =>
            {
                if (sc is not AssignmentSetClause a || a.Column == null || a.Variable != null) throw Unsupported(sc);
                var col = TableCol(t, ColName(a.Column));
                var x = TranslateScalar(a.NewValue, s);
                if (a.AssignmentKind != AssignmentKind.Equals)
                {
                    var cur = new SqlExpr(Quote(alias) + "." + Quote(col.Name), col.Type);
                    x = Arithmetic(cur, x, a.AssignmentKind switch
                    {
                        AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                        AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
                        _ => throw Unsupported(a)
                    });
                }
                return $"{Quote(col.Name)} = {ConvertForColumn(x, col.Type)}";
            }).ToList();
            if (spec.WhereClause != null) where.Add(TranslatePredicate(spec.WhereClause.SearchCondition, s));
            var returning = Returning(spec.OutputClause, t, "INSERTED", s);
            var sql = $"{prefix}UPDATE {Quote(t.Name)} AS {Quote(alias)} SET {string.Join(", ", sets)}" +
                      (from.Length > 0 ? " FROM " + from : "") + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + returning.Sql;
            return Done(sql, returning.Columns);
        }

        static void Flatten(TableReference tr, List<(TableReference, string, BooleanExpression?)> items, string kw)
        {
            switch (tr)
            {
                case QualifiedJoin j:
                    Flatten(j.FirstTableReference, items, kw);
                    items.Add((j.SecondTableReference, j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN"
                    }, j.SearchCondition));
                    break;
                case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                    Flatten(u.FirstTableReference, items, kw);
                    items.Add((u.SecondTableReference, "CROSS JOIN", null));
                    break;
                default:
                    items.Add((tr, kw, null));
                    break;
            }
        }

        /// <summary>FROM items of UPDATE/DELETE … FROM; inner-join conditions go to WHERE.</summary>
        string FromItems(List<(TableReference Ref, string Kw, BooleanExpression? On)> items, Scope s, List<BooleanExpression> moved,
            List<string> where)
        {
            var sb = new System.Text.StringBuilder();
            var pending = new List<(int Pos, BooleanExpression On)>();
            foreach (var (r, kw, on) in items)
            {
                var sql = TranslateTable(r, s);
                if (sb.Length == 0) sb.Append(sql);
                else if (kw is "LEFT JOIN" or "RIGHT JOIN" or "FULL JOIN")
                {
                    sb.Append($" {kw} {sql} ON ");
                    pending.Add((sb.Length, on!));
                }
                else
                {
                    sb.Append(", ").Append(sql);
                    if (on != null) moved.Add(on);
                }
            }
            // outer-join conditions are translated once all sources are known, then spliced in
            for (int i = pending.Count - 1; i >= 0; i--) sb.Insert(pending[i].Pos, TranslatePredicate(pending[i].On, s));
            foreach (var m in moved) where.Add(TranslatePredicate(m, s));
            return sb.ToString();
        }

        public Compiled Delete(DeleteStatement st)
        {
            var spec = st.DeleteSpecification;
            if (spec.TopRowFilter != null) throw Unsupported(spec.TopRowFilter);
            if (spec.Target is not NamedTableReference nt) throw Unsupported(spec.Target);
            var targetName = nt.SchemaObject.BaseIdentifier.Value;
            var s = new Scope();
            NamedTableReference? inFrom = null;
            string from = "";
            if (spec.FromClause != null)
            {
                // DELETE alias FROM t alias JOIN …: delete the target's rows that the join selects
                foreach (var tr in spec.FromClause.TableReferences) inFrom ??= FindNamed(tr, targetName);
                from = string.Join(", ", spec.FromClause.TableReferences.Select(t => TranslateTable(t, s)));
            }
            var t = Table((inFrom ?? nt).SchemaObject);
            var alias = inFrom?.Alias?.Value ?? inFrom?.SchemaObject.BaseIdentifier.Value ?? nt.Alias?.Value ?? targetName;
            if (inFrom == null)
                s.Sources.Add(new SourceTable { Alias = alias, Columns = t.Columns.Select(c => (c.Name, (SqlType?)c.Type)).ToList() });
            var cond = spec.WhereClause != null ? TranslatePredicate(spec.WhereClause.SearchCondition, s) : null;
            string where;
            if (spec.FromClause != null)
            {
                if (inFrom == null) from = Quote(t.Name) + " AS " + Quote(alias) + (from.Length > 0 ? ", " + from : "");
                where = $" WHERE rowid IN (SELECT {Quote(alias)}.rowid FROM {from}{(cond != null ? " WHERE " + cond : "")})";
                alias = t.Name;
            }
            else where = cond != null ? " WHERE " + cond : "";
            var returning = Returning(spec.OutputClause, t, "DELETED", spec.FromClause == null ? s : null);
            return Done($"DELETE FROM {Quote(t.Name)} AS {Quote(alias)}{where}{returning.Sql}", returning.Columns);
        }

        static NamedTableReference? FindNamed(TableReference tr, string name) => tr switch
        {
            NamedTableReference n when (n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value).Equals(name, StringComparison.OrdinalIgnoreCase) => n,
            QualifiedJoin j => FindNamed(j.FirstTableReference, name) ?? FindNamed(j.SecondTableReference, name),
            UnqualifiedJoin u => FindNamed(u.FirstTableReference, name) ?? FindNamed(u.SecondTableReference, name),
            JoinParenthesisTableReference p => FindNamed(p.Join, name),
            _ => null
        };

        /// <summary>EF Core's MERGE … USING (VALUES …) AS i … WHEN NOT MATCHED THEN INSERT … OUTPUT: one INSERT … RETURNING per row.</summary>
        public static List<Compiled> Merge(MergeStatement st, Func<Translator> make)
        {
            var spec = st.MergeSpecification;
            if (spec.Target is not NamedTableReference nt || spec.TableReference is not InlineDerivedTable src || spec.ActionClauses.Count != 1
                || spec.ActionClauses[0].Condition != MergeCondition.NotMatched || spec.ActionClauses[0].Action is not InsertMergeAction ia
                || ia.Source.RowValues.Count != 1)
                throw Unsupported(st);
            var alias = src.Alias.Value;
            var names = src.Columns.Select(c => c.Value).ToList();
            var list = new List<Compiled>();
            foreach (var row in src.RowValues)
            {
                var tr = make();
                var t = tr.Table(nt.SchemaObject);
                var cols = ia.Columns.Select(c => tr.TableCol(t, ColName(c))).ToList();
                var rowVals = row.ColumnValues.Select(e => tr.TranslateScalar(e, new Scope())).ToList();
                var s = new Scope
                {
                    Hook = c =>
                    {
                        var ids = c.MultiPartIdentifier.Identifiers;
                        if (ids.Count == 2 && ids[0].Value.Equals(alias, StringComparison.OrdinalIgnoreCase))
                        {
                            int i = names.FindIndex(n => n.Equals(ids[1].Value, StringComparison.OrdinalIgnoreCase));
                            return i >= 0 ? rowVals[i] : throw new SqlError(207, $"Invalid column name '{ids[1].Value}'.");
                        }
                        return null;
                    }
                };
                var vals = ia.Source.RowValues[0].ColumnValues.Select((e, i) => tr.ConvertForColumn(tr.TranslateScalar(e, s), cols[i].Type));
                var ret = tr.Returning(spec.OutputClause, t, "INSERTED", s);
                var columnList = string.Join(", ", cols.Select(c => Quote(c.Name)));
                var c = tr.Done($"INSERT INTO {Quote(t.Name)} ({columnList}) VALUES ({string.Join(", ", vals)}){ret.Sql}", ret.Columns);
                c.IdentityTable = t.Identity != null ? t.Name : null;
                list.Add(c);
            }
            return list;
        }

        /// <summary>Converts a value for storage into a column of type t.</summary>
        string ConvertForColumn(SqlExpr x, SqlType t)
        {
            if (x.IsNull || x.Type == t) return x.Sql;
            var k = t.Kind;
            var sk = x.Type?.Kind;
            if (k == SqlKind.Bit)
                return sk is SqlKind.Bit ? x.Sql : sk != null && Types.IsInteger(sk.Value)
                    ? $"(CASE WHEN {x.Sql} IS NULL THEN NULL WHEN {x.Sql} <> 0 THEN 1 ELSE 0 END)" : $"tsql_conv({x.Sql}, 'bit')";
            if (k == SqlKind.UniqueIdentifier) return sk == SqlKind.UniqueIdentifier ? x.Sql : $"tsql_conv({x.Sql}, 'uniqueidentifier')";
            if (Types.IsDate(k))
            {
                bool sameFamily = sk is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime
                    && k is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime;
                return sameFamily || sk == k ? x.Sql : $"tsql_conv({x.Sql}, {QuoteString(Types.Format(t))})";
            }
            if (Types.IsString(k) && sk is SqlKind.Float or SqlKind.Real) return $"tsql_str({x.Sql}, {t.Length})";
            return x.Sql;
        }

        // ---------------- queries ----------------

        SqlQuery TranslateQuery(QueryExpression q, Scope? parent)
        {
            switch (q)
            {
                case QuerySpecification qs: return TranslateSpecification(qs, parent, null);
                case QueryParenthesisExpression p:
                    {
                        var inner = TranslateQuery(p.QueryExpression, parent);
                        if (p.OrderByClause == null && p.OffsetClause == null) return inner;
                        return OrderOuter(inner, p.OrderByClause, p.OffsetClause);
                    }
                case BinaryQueryExpression b:
                    {
                        var l = TranslateQuery(b.FirstQueryExpression, parent);
                        var r = TranslateQuery(b.SecondQueryExpression, parent);
                        if (l.Columns.Count != r.Columns.Count)
                            throw new SqlError(205,
                                "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions"
                                + " in their target lists.");
                        string op = b.BinaryQueryExpressionType switch
                        {
                            BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                            BinaryQueryExpressionType.Except => "EXCEPT",
                            _ => "INTERSECT"
                        };
                        string ls = l.Ordered ? $"SELECT * FROM ({l.Sql})" : l.Sql;
                        string rs = r.Ordered || r.Compound ? $"SELECT * FROM ({r.Sql})" : r.Sql;
                        var cols = l.Columns.Select((c, i) =>
                            c with { Value = new SqlExpr(c.Value.Sql, Types.Unify(c.Value.Type, r.Columns[i].Value.Type), c.Value.IsNull
                                && r.Columns[i].Value.IsNull) }).ToList();
                        var res = new SqlQuery($"{ls} {op} {rs}", cols, false, true);
                        return b.OrderByClause == null && b.OffsetClause == null ? res : OrderOuter(res, b.OrderByClause, b.OffsetClause);
                    }
                default: throw Unsupported(q);
            }
        }

        /// <summary>ORDER BY / OFFSET applied to a compound query: terms refer to its output columns.</summary>
        SqlQuery OrderOuter(SqlQuery inner, OrderByClause? ob, OffsetClause? off)
        {
            var parts = new List<string>();
            if (ob != null)
                foreach (var e in ob.OrderByElements)
                {
                    string term;
                    if (e.Expression is ColumnReferenceExpression c
                        && inner.Columns.FirstOrDefault(o => o.Name.Equals(ColName(c), StringComparison.OrdinalIgnoreCase)) is { } oc)
                        term = Quote(oc.SqlName) + (Types.IsTextual(oc.Value.Type) ? " COLLATE NOCASE" : "");
                    else if (e.Expression is IntegerLiteral il) term = il.Value;
                    else throw new SqlError(104,
                        "ORDER BY items must appear in the select list if the statement contains a UNION, INTERSECT or EXCEPT operator.");
                    parts.Add(term + (e.SortOrder == SortOrder.Descending ? " DESC" : ""));
                }
            var sql = inner.Compound ? inner.Sql : $"SELECT * FROM ({inner.Sql})";
            if (parts.Count > 0) sql += " ORDER BY " + string.Join(", ", parts);
            if (off != null)
            {
                var fetch = TranslateScalar(off.FetchExpression, new Scope()).Sql;
                sql += $" LIMIT {fetch} OFFSET {TranslateScalar(off.OffsetExpression, new Scope()).Sql}";
            }
            return new SqlQuery(sql, inner.Columns, true, inner.Compound);
        }

        SqlQuery TranslateSpecification(QuerySpecification qs, Scope? parent, List<string>? assign)
        {
            var s = new Scope { Parent = parent };
            var from = qs.FromClause != null ? string.Join(", ", qs.FromClause.TableReferences.Select(t => TranslateTable(t, s))) : "";
            var cols = Elements(qs.SelectElements, s, assign);
            var sb = new System.Text.StringBuilder("SELECT ");
            // DISTINCT here, and GROUP BY below, compare text with SQLite's default binary
            // collation, so 'a' and 'A' stay separate rows in this stub, unlike SQL Server under
            // its default case-insensitive collation, which merges them.
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", cols.Select(c => c.Value.Sql + " AS " + Quote(c.SqlName))));
            if (from.Length > 0) sb.Append(" FROM ").Append(from);
            if (qs.WhereClause != null) sb.Append(" WHERE ").Append(TranslatePredicate(qs.WhereClause.SearchCondition, s));
            if (qs.GroupByClause != null)
            {
                var g = qs.GroupByClause.GroupingSpecifications.Select(gs =>
                    gs is ExpressionGroupingSpecification e ? TranslateScalar(e.Expression, s).Sql : throw Unsupported(gs));
                sb.Append(" GROUP BY ").Append(string.Join(", ", g));
            }
            if (qs.HavingClause != null) sb.Append(" HAVING ").Append(TranslatePredicate(qs.HavingClause.SearchCondition, s));
            bool ordered = false;
            if (qs.OrderByClause != null)
            {
                s.Outs = cols;
                var parts = qs.OrderByClause.OrderByElements.Select(e =>
                {
                    string term;
                    if (e.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier?.Identifiers.Count == 1
                        && cols.FirstOrDefault(o => o.Name.Equals(ColName(c), StringComparison.OrdinalIgnoreCase)) is { } oc)
                        term = Quote(oc.SqlName) + (Types.IsTextual(oc.Value.Type) ? " COLLATE NOCASE" : "");
                    else if (e.Expression is IntegerLiteral il) term = il.Value;
                    else
                    {
                        var x = TranslateScalar(e.Expression, s);
                        term = x.Sql + (Types.IsTextual(x.Type) ? " COLLATE NOCASE" : "");
                    }
                    return term + (e.SortOrder == SortOrder.Descending ? " DESC" : "");
                });
                sb.Append(" ORDER BY ").Append(string.Join(", ", parts));
                ordered = true;
            }
            if (qs.TopRowFilter is { } top)
            {
                if (top.WithTies) throw Unsupported(top);
                // TOP … PERCENT adds no LIMIT, so every row comes back in this stub, unlike SQL
                // Server, which returns only that percentage of the rows.
                if (!top.Percent)
                {
                    sb.Append(" LIMIT ").Append(TranslateScalar(top.Expression, s).Sql);
                    ordered = true;
                }
            }
            else if (qs.OffsetClause is { } off)
            {
                sb.Append(" LIMIT ").Append(TranslateScalar(off.FetchExpression, s).Sql).Append(" OFFSET ")
                    .Append(TranslateScalar(off.OffsetExpression, s).Sql);
                ordered = true;
            }
            return new SqlQuery(sb.ToString(), cols, ordered, false);
        }

        List<OutputColumn> Elements(IList<SelectElement> els, Scope s, List<string>? assign)
        {
            var cols = new List<OutputColumn>();
            foreach (var el in els)
            {
                switch (el)
                {
                    case SelectScalarExpression e:
                        {
                            var x = TranslateScalar(e.Expression, s);
                            var name = e.ColumnName?.Value
                                ?? (e.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular ? ColName(cr) : "");
                            cols.Add(new OutputColumn(name, x, ""));
                            break;
                        }
                    case SelectStarExpression st:
                        {
                            var qual = st.Qualifier?.Identifiers[^1].Value;
                            var srcs = s.Sources.Where(x => qual == null || x.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (qual != null && srcs.Count == 0)
                                throw new SqlError(4104, $"The multi-part identifier \"{qual}\" could not be bound.");
                            foreach (var src in srcs)
                                foreach (var (n, t) in src.Columns) cols.Add(new OutputColumn(n, new SqlExpr(ColumnSql(src.Alias, n), t), ""));
                            break;
                        }
                    case SelectSetVariable sv:
                        {
                            if (assign == null || sv.AssignmentKind != AssignmentKind.Equals) throw Unsupported(sv);
                            var vt = variableType(sv.Variable.Name.ToLowerInvariant())
                                ?? throw new SqlError(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".");
                            assign.Add(sv.Variable.Name.ToLowerInvariant());
                            cols.Add(new OutputColumn(sv.Variable.Name, TranslateScalar(sv.Expression, s), ""));
                            break;
                        }
                    default: throw Unsupported(el);
                }
            }
            if (assign != null && assign.Count != cols.Count)
                throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            return cols.Select((c, i) =>
                c with { SqlName = c.Name.Length == 0 || cols.Take(i).Any(o => o.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)) ? $"_c{i}"
                    : c.Name }).ToList();
        }

        string ColumnSql(string alias, string col) => BareColumns ? Quote(col) : Quote(alias) + "." + Quote(col);

        string TranslateTable(TableReference t, Scope s)
        {
            switch (t)
            {
                case NamedTableReference n:
                    {
                        var schema = n.SchemaObject.SchemaIdentifier?.Value;
                        var name = n.SchemaObject.BaseIdentifier.Value;
                        var alias = n.Alias?.Value ?? name;
                        if (schema != null && schema.Equals("sys", StringComparison.OrdinalIgnoreCase))
                            return SystemView(schema, name, alias, s);
                        if (schema == null && cteColumns.TryGetValue(name, out var cc))
                        {
                            s.Sources.Add(new SourceTable { Alias = alias, Columns = cc });
                            return Quote(name) + " AS " + Quote(alias);
                        }
                        var ti = Table(n.SchemaObject);
                        s.Sources.Add(new SourceTable { Alias = alias, Columns = ti.Columns.Select(c => (c.Name, (SqlType?)c.Type)).ToList() });
                        return Quote(ti.Name) + " AS " + Quote(alias);
                    }
                case QueryDerivedTable d:
                    {
                        var q = TranslateQuery(d.QueryExpression, s.Parent);
                        var alias = d.Alias?.Value ?? throw new SqlError(102, "Incorrect syntax: a derived table needs an alias.");
                        var names = d.Columns.Count > 0 ? d.Columns.Select(c => c.Value).ToList() : q.Columns.Select(c => c.Name).ToList();
                        s.Sources.Add(new SourceTable { Alias = alias, Columns = names.Select((nm, i) => (nm, q.Columns[i].Value.Type)).ToList() });
                        bool same = names.Select((nm, i) => nm == q.Columns[i].SqlName).All(b => b);
                        var inner = same ? q.Sql
                            : $"SELECT {string.Join(", ", q.Columns.Select((c, i) => Quote(c.SqlName) + " AS " + Quote(names[i])))} FROM ({q.Sql})";
                        return $"({inner}) AS {Quote(alias)}";
                    }
                case QualifiedJoin j:
                    {
                        var l = TranslateTable(j.FirstTableReference, s);
                        var r = TranslateTable(j.SecondTableReference, s);
                        var kw = j.QualifiedJoinType switch
                        {
                            QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                            QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN"
                        };
                        return $"{l} {kw} {r} ON {TranslatePredicate(j.SearchCondition, s)}";
                    }
                case UnqualifiedJoin u when u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                    return $"{TranslateTable(u.FirstTableReference, s)} CROSS JOIN {TranslateTable(u.SecondTableReference, s)}";
                case JoinParenthesisTableReference p:
                    return "(" + TranslateTable(p.Join, s) + ")";
                case GlobalFunctionTableReference g when g.Name.Value.Equals("string_split", StringComparison.OrdinalIgnoreCase)
                    && g.Parameters.Count == 2:
                    {
                        var a = TranslateScalar(g.Parameters[0], s);
                        var sep = TranslateScalar(g.Parameters[1], s);
                        var alias = g.Alias?.Value ?? "string_split";
                        var vt = Types.StringType(a.Type != null && Types.IsUnicode(a.Type.Kind), a.Type?.Length ?? -1);
                        s.Sources.Add(new SourceTable { Alias = alias, Columns = [("value", vt)] });
                        return $"(SELECT value AS \"value\" FROM json_each(tsql_split({a.Sql}, {sep.Sql}))) AS {Quote(alias)}";
                    }
                case InlineDerivedTable v:
                    {
                        var alias = v.Alias.Value;
                        var rows = v.RowValues.Select(r => r.ColumnValues.Select(e => TranslateScalar(e, new Scope { Parent = s.Parent })).ToList())
                            .ToList();
                        var names = v.Columns.Select(c => c.Value).ToList();
                        var types = names.Select((_, i) => rows.Select(r => r[i].Type).Aggregate((SqlType?)null, Types.Unify)).ToList();
                        s.Sources.Add(new SourceTable { Alias = alias, Columns = names.Select((nm, i) => (nm, types[i])).ToList() });
                        var sel = rows.Select(r => "SELECT " + string.Join(", ", r.Select((x, i) => x.Sql + " AS " + Quote(names[i]))));
                        return $"({string.Join(" UNION ALL ", sel)}) AS {Quote(alias)}";
                    }
                default: throw Unsupported(t);
            }
        }

        string SystemView(string schema, string name, string alias, Scope s)
        {
            var nv = new SqlType(SqlKind.NVarChar, 128);
            // sys.extended_properties is always empty in this stub, unlike SQL Server, which lists
            // the database's extended properties. In sys.objects, is_ms_shipped is always 0.
            var o = Catalog.ObjectsTable;
            (string sql, (string, SqlType?)[] cols) view = (schema.ToLowerInvariant(), name.ToLowerInvariant()) switch
            {
                ("sys", "objects") =>
                    ($"SELECT id AS object_id, name AS name, type AS type, 0 AS is_ms_shipped FROM {o}",
                     [("object_id", SqlType.Int), ("name", nv), ("type", new SqlType(SqlKind.Char, 2)), ("is_ms_shipped", SqlType.Bit)]),
                ("sys", "extended_properties") =>
                    ("SELECT 0 AS class, 0 AS major_id, 0 AS minor_id, '' AS name WHERE 0",
                     [("class", new SqlType(SqlKind.TinyInt)), ("major_id", SqlType.Int), ("minor_id", SqlType.Int), ("name", nv)]),
                ("sys", "identity_columns") =>
                    ($"SELECT o.id AS object_id, c.name AS name FROM {Catalog.ColumnsTable} c "
                     + $"JOIN {o} o ON o.name = c.tbl AND o.type = 'U' WHERE c.ident = 1",
                     [("object_id", SqlType.Int), ("name", nv)]),
                _ => throw new SqlError(208, $"Invalid object name '{schema}.{name}'.")
            };
            s.Sources.Add(new SourceTable { Alias = alias, Columns = [.. view.cols] });
            return $"({view.sql}) AS {Quote(alias)}";
        }

        // ---------------- expressions ----------------

        SqlExpr ColumnRef(ColumnReferenceExpression c, Scope s)
        {
            if (c.ColumnType != ColumnType.Regular || c.MultiPartIdentifier == null) throw Unsupported(c);
            for (var sc = s; sc != null; sc = sc.Parent)
                if (sc.Hook?.Invoke(c) is { } h) return h;
            var ids = c.MultiPartIdentifier.Identifiers;
            string col = ids[^1].Value;
            string? qual = ids.Count >= 2 ? ids[^2].Value : null;
            bool qualSeen = false;
            for (var sc = s; sc != null; sc = sc.Parent)
            {
                (SourceTable SourceTable, string Name, SqlType? Type)? found = null;
                foreach (var src in sc.Sources)
                {
                    if (qual != null && !src.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)) continue;
                    qualSeen = true;
                    foreach (var (n, t) in src.Columns)
                        if (n.Equals(col, StringComparison.OrdinalIgnoreCase))
                        {
                            if (found != null) throw new SqlError(209, $"Ambiguous column name '{col}'.");
                            found = (src, n, t);
                        }
                }
                if (found is { } f) return new SqlExpr(ColumnSql(f.SourceTable.Alias, f.Name), f.Type);
                if (qual != null && qualSeen) break;
            }
            if (qual != null && !qualSeen)
                throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
            throw new SqlError(207, $"Invalid column name '{col}'.");
        }

        SqlExpr VariableSql(string name)
        {
            var k = name.ToLowerInvariant();
            var t = variableType(k) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            int i = usedVariables.IndexOf(k);
            if (i < 0)
            {
                usedVariables.Add(k);
                i = usedVariables.Count - 1;
            }
            return new SqlExpr("@v" + i.ToString(Invariant), t);
        }

        SqlExpr TranslateScalar(ScalarExpression e, Scope s)
        {
            switch (e)
            {
                case ColumnReferenceExpression c: return ColumnRef(c, s);
                case VariableReference v: return VariableSql(v.Name);
                case GlobalVariableExpression g:
                    return g.Name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ? VariableSql("@@rowcount") : throw Unsupported(g);
                case IntegerLiteral i:
                    // A whole-number literal outside the int range is typed bigint in this stub,
                    // unlike SQL Server, which types it as decimal with precision equal to its
                    // digit count; for example, 3000000000 is decimal(10,0) there, which changes
                    // the type of expressions built on it.
                    return new SqlExpr(i.Value, long.TryParse(i.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? SqlType.Int
                        : SqlType.BigInt);
                case NumericLiteral n:
                    {
                        var parts = n.Value.Split('.');
                        int scale = parts.Length > 1 ? parts[1].Length : 0;
                        return new SqlExpr(n.Value,
                            new SqlType(SqlKind.Decimal, 0, (byte)Math.Min(38, n.Value.Replace(".", "").Length), (byte)scale));
                    }
                case RealLiteral r: return new SqlExpr(r.Value, SqlType.Float);
                case MoneyLiteral m: return new SqlExpr(m.Value.TrimStart('$'), new SqlType(SqlKind.Money));
                case StringLiteral str: return new SqlExpr(QuoteString(str.Value), Types.StringType(str.IsNational, str.Value.Length));
                case NullLiteral: return new SqlExpr("NULL", null, true);
                case BinaryLiteral b:
                    {
                        var hex = b.Value[2..];
                        if (hex.Length % 2 == 1) hex = "0" + hex;
                        return new SqlExpr($"x'{hex}'", new SqlType(SqlKind.VarBinary, hex.Length / 2));
                    }
                case UnaryExpression u:
                    {
                        var x = TranslateScalar(u.Expression, s);
                        return u.UnaryExpressionType switch
                        {
                            UnaryExpressionType.Negative => new SqlExpr("(-" + x.Sql + ")", x.Type),
                            UnaryExpressionType.Positive => x,
                            _ => new SqlExpr("(~" + x.Sql + ")", x.Type)
                        };
                    }
                case BinaryExpression b: return Arithmetic(TranslateScalar(b.FirstExpression, s), TranslateScalar(b.SecondExpression, s),
                    b.BinaryExpressionType);
                case ParenthesisExpression p:
                {
                    var x = TranslateScalar(p.Expression, s);
                    return x with { Sql = "(" + x.Sql + ")" };
                }
                case FunctionCall f: return Function(f, s);
                case LeftFunctionCall lf when lf.Parameters.Count == 2:
                    {
                        var a = TranslateScalar(lf.Parameters[0], s);
                        return new SqlExpr($"tsql_left({a.Sql}, {TranslateScalar(lf.Parameters[1], s).Sql})", StringTypeOf(a.Type));
                    }
                case RightFunctionCall rf when rf.Parameters.Count == 2:
                    {
                        var a = TranslateScalar(rf.Parameters[0], s);
                        return new SqlExpr($"tsql_right({a.Sql}, {TranslateScalar(rf.Parameters[1], s).Sql})", StringTypeOf(a.Type));
                    }
                case CastCall c: return Cast(TranslateScalar(c.Parameter, s), c.DataType, c.Parameter);
                case SearchedCaseExpression sc:
                    {
                        var whens = sc.WhenClauses.Select(w => (TranslatePredicate(w.WhenExpression, s), TranslateScalar(w.ThenExpression, s)))
                            .ToList();
                        SqlExpr? el = sc.ElseExpression != null ? TranslateScalar(sc.ElseExpression, s) : null;
                        var t = whens.Select(w => w.Item2.Type).Append(el?.Type).Aggregate((SqlType?)null, Types.Unify);
                        return new SqlExpr("(CASE" + string.Concat(whens.Select(w => $" WHEN {w.Item1} THEN {w.Item2.Sql}"))
                            + (el != null ? " ELSE " + el.Value.Sql : "") + " END)", t);
                    }
                case SimpleCaseExpression sc:
                    {
                        var input = TranslateScalar(sc.InputExpression, s);
                        var whens = sc.WhenClauses.Select(w => (TranslateScalar(w.WhenExpression, s), TranslateScalar(w.ThenExpression, s))).ToList();
                        SqlExpr? el = sc.ElseExpression != null ? TranslateScalar(sc.ElseExpression, s) : null;
                        var t = whens.Select(w => w.Item2.Type).Append(el?.Type).Aggregate((SqlType?)null, Types.Unify);
                        var inSql = Types.IsTextual(input.Type) ? input.Sql + " COLLATE NOCASE" : input.Sql;
                        return new SqlExpr($"(CASE {inSql}" + string.Concat(whens.Select(w => $" WHEN {w.Item1.Sql} THEN {w.Item2.Sql}"))
                            + (el != null ? " ELSE " + el.Value.Sql : "") + " END)", t);
                    }
                case CoalesceExpression co:
                    {
                        var xs = co.Expressions.Select(x => TranslateScalar(x, s)).ToList();
                        return new SqlExpr($"coalesce({string.Join(", ", xs.Select(x => x.Sql))})", xs.Select(x => x.Type)
                            .Aggregate((SqlType?)null, Types.Unify));
                    }
                case ScalarSubquery sq:
                    {
                        var q = TranslateQuery(sq.QueryExpression, s);
                        if (q.Columns.Count != 1)
                            throw new SqlError(116,
                                "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                        // In this stub a subquery that yields several rows gives SQLite's first
                        // row, unlike SQL Server, which fails with error 512. An empty subquery
                        // gives NULL in both.
                        return new SqlExpr("(" + q.Sql + ")", q.Columns[0].Value.Type);
                    }
                default: throw Unsupported(e);
            }
        }

        static SqlType StringTypeOf(SqlType? t) => t != null && Types.IsString(t.Kind) ? t
            : Types.StringType(true, t?.Kind == SqlKind.UniqueIdentifier ? 36 : 4000);

        SqlExpr Arithmetic(SqlExpr l, SqlExpr r, BinaryExpressionType op)
        {
            // Any + with a textual side becomes concatenation in this stub, so '1' + 1 gives '11'
            // here. SQL Server instead converts the string to the higher-precedence numeric type,
            // giving 2, or fails with a conversion error when the text is not a number.
            if (op == BinaryExpressionType.Add && (Types.IsTextual(l.Type) || Types.IsTextual(r.Type)))
            {
                bool uni = l.Type != null && Types.IsUnicode(l.Type.Kind) || r.Type != null && Types.IsUnicode(r.Type.Kind);
                int LengthOf(SqlType? t) => t == null ? 0 : t.Kind == SqlKind.UniqueIdentifier ? 36 : Types.IsString(t.Kind) ? t.Length : 30;
                int a = LengthOf(l.Type), b = LengthOf(r.Type);
                return new SqlExpr($"({l.Sql} || {r.Sql})", Types.StringType(uni, a < 0 || b < 0 ? -1 : a + b));
            }
            // Division or % by zero yields NULL in SQLite, unlike SQL Server, which raises error
            // 8134. The ^ exclusive-OR operator, which SQL Server supports, fails here with error
            // 40000.
            var sym = op switch
            {
                BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*",
                BinaryExpressionType.Divide => "/", BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&",
                BinaryExpressionType.BitwiseOr => "|", _ => throw new SqlError(40000, "The SQL Server stand-in does not support the ^ operator.")
            };
            var t = Types.Unify(l.Type, r.Type);
            if (t?.Kind == SqlKind.Bit) t = SqlType.Int;
            return new SqlExpr($"({l.Sql} {sym} {r.Sql})", t);
        }

        SqlExpr Cast(SqlExpr x, DataTypeReference dt, ScalarExpression src)
        {
            var t = Types.FromReference(dt);
            if (Types.IsString(t.Kind) && dt is SqlDataTypeReference sd && sd.Parameters.Count == 0) t = t with { Length = 30 };
            var sk = x.Type?.Kind;
            if (x.IsNull) return new SqlExpr("NULL", t, true);
            switch (t.Kind)
            {
                case SqlKind.Bit:
                    if (src is IntegerLiteral il) return new SqlExpr(long.Parse(il.Value, Invariant) != 0 ? "1" : "0", t);
                    if (sk == SqlKind.Bit) return x with { Type = t };
                    if (sk != null && Types.IsNumeric(sk.Value))
                        return new SqlExpr($"(CASE WHEN {x.Sql} IS NULL THEN NULL WHEN {x.Sql} <> 0 THEN 1 ELSE 0 END)", t);
                    return new SqlExpr($"tsql_conv({x.Sql}, 'bit')", t);
                case SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt:
                    if (src is BinaryLiteral bl)
                        return new SqlExpr(((long)Types.Coerce(Convert.FromHexString(bl.Value[2..].PadLeft((bl.Value.Length - 2 + 1) / 2 * 2, '0')),
                            SqlType.BigInt)!).ToString(Invariant), t);
                    if (sk != null && Types.IsInteger(sk.Value)) return x with { Type = t };
                    // CAST of text to an integer follows SQLite's rules in this stub: '1.5' gives
                    // 1 and 'abc' gives 0. SQL Server instead raises conversion error 245 for
                    // both.
                    return new SqlExpr($"CAST({x.Sql} AS INTEGER)", t);
                // Float, money and decimal results are held as SQLite REAL, a binary double. They
                // therefore carry floating-point rounding that SQL Server's exact money and
                // decimal types do not. Decimal is rounded to the target scale, but its precision
                // is never checked, so no arithmetic overflow error is raised where SQL Server
                // would raise one.
                case SqlKind.Float or SqlKind.Real or SqlKind.Money:
                    return new SqlExpr($"CAST({x.Sql} AS REAL)", t);
                case SqlKind.Decimal:
                    return new SqlExpr($"round(CAST({x.Sql} AS REAL), {t.Scale})", t);
                case SqlKind.UniqueIdentifier:
                    return sk == SqlKind.UniqueIdentifier ? x with { Type = t } : new SqlExpr($"tsql_conv({x.Sql}, 'uniqueidentifier')", t);
                case SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime or SqlKind.Date or SqlKind.DateTimeOffset:
                    return sk == t.Kind
                        || (sk is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime
                            && t.Kind is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.SmallDateTime)
                        ? x with { Type = t } : new SqlExpr($"tsql_conv({x.Sql}, {QuoteString(Types.Format(t))})", t);
                case SqlKind.VarBinary or SqlKind.Binary:
                    return x with { Type = t };
                default: // strings
                    {
                        string sql = x.Sql;
                        if (sk == SqlKind.UniqueIdentifier) sql = $"upper({sql})";
                        else if (sk is SqlKind.Float or SqlKind.Real) return new SqlExpr($"tsql_str({sql}, {t.Length})", t);
                        else if (sk != null && !Types.IsString(sk.Value)) sql = $"CAST({sql} AS TEXT)";
                        int srcLen = sk == SqlKind.UniqueIdentifier ? 36 : sk != null && Types.IsString(sk.Value) ? x.Type!.Length : 30;
                        if (t.Length > 0 && (srcLen < 0 || srcLen > t.Length)) sql = $"substr({sql}, 1, {t.Length})";
                        return new SqlExpr(sql, t);
                    }
            }
        }

        static string DatePart(ScalarExpression p) => p switch
        {
            ColumnReferenceExpression c => ColName(c),
            IdentifierLiteral i => i.Value,
            StringLiteral sl => sl.Value,
            _ => throw Unsupported(p)
        };

        SqlExpr Function(FunctionCall f, Scope s)
        {
            if (f.CallTarget != null) throw Unsupported(f);
            var name = f.FunctionName.Value.ToLowerInvariant();
            var ps = f.Parameters;
            List<SqlExpr> Args() => ps.Select(p => TranslateScalar(p, s)).ToList();
            string JoinSql(List<SqlExpr> a) => string.Join(", ", a.Select(x => x.Sql));
            string over = "";
            // A ROWS or RANGE frame written inside OVER is dropped, so SQLite's default frame
            // applies, unlike SQL Server, which uses the frame as written.
            if (f.OverClause is { } oc)
            {
                var parts = new List<string>();
                if (oc.Partitions.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", oc.Partitions.Select(p => TranslateScalar(p, s).Sql)));
                if (oc.OrderByClause != null)
                    parts.Add("ORDER BY "
                        + string.Join(", ",
                            oc.OrderByClause.OrderByElements.Select(o => TranslateScalar(o.Expression, s).Sql
                                + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
                over = " OVER (" + string.Join(" ", parts) + ")";
            }
            string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
            switch (name)
            {
                case "count":
                    {
                        if (ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard })
                            return new SqlExpr("count(*)" + over, SqlType.Int);
                        return new SqlExpr($"count({distinct}{JoinSql(Args())}){over}", SqlType.Int);
                    }
                case "sum" or "max" or "min":
                    {
                        var a = Args();
                        var t = a[0].Type;
                        if (name == "sum" && t != null && t.Kind is SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Bit) t = SqlType.Int;
                        if (name == "sum" && t?.Kind == SqlKind.Decimal) t = t with { Precision = 38 };
                        var arg = a[0].Sql + (name is "max" or "min" && Types.IsTextual(t) ? " COLLATE NOCASE" : "");
                        return new SqlExpr($"{name}({distinct}{arg}){over}", t);
                    }
                case "row_number": return new SqlExpr($"row_number(){over}", SqlType.BigInt);
                case "isnull":
                    { // the replacement takes the type of the checked expression, as in SQL Server
                        var a = Args();
                        if (a[0].Type?.Kind != SqlKind.UniqueIdentifier)
                            return new SqlExpr($"ifnull({a[0].Sql}, {a[1].Sql})", a[0].Type ?? a[1].Type);
                        if (ps[1] is StringLiteral lit)
                            Types.Coerce(lit.Value, a[0].Type); // a constant that can't convert fails whether or not it is used
                        return new SqlExpr($"ifnull({a[0].Sql}, {ConvertForColumn(a[1], a[0].Type)})", a[0].Type);
                    }
                case "getdate": return new SqlExpr("getdate()", SqlType.DateTime);
                case "newid": return new SqlExpr("newid()", SqlType.UniqueIdentifier);
                case "len": return new SqlExpr($"len({JoinSql(Args())})", SqlType.Int);
                case "charindex": return new SqlExpr($"charindex({JoinSql(Args())})", SqlType.Int);
                case "reverse" or "lower" or "substring" or "replace":
                    {
                        var a = Args();
                        var sqlFunction = name == "reverse" ? name : "tsql_" + name;
                        return new SqlExpr($"{sqlFunction}({JoinSql(a)})", StringTypeOf(a[0].Type));
                    }
                case "dateadd":
                    {
                        var n = TranslateScalar(ps[1], s);
                        var d = TranslateScalar(ps[2], s);
                        var t = d.Type != null && Types.IsDate(d.Type.Kind) ? d.Type : SqlType.DateTime;
                        return new SqlExpr($"dateadd({QuoteString(DatePart(ps[0]))}, {n.Sql}, {d.Sql})", t);
                    }
                case "datediff":
                    return new SqlExpr($"datediff({QuoteString(DatePart(ps[0]))}, {TranslateScalar(ps[1], s).Sql}, {TranslateScalar(ps[2], s).Sql})",
                        SqlType.Int);
                case "scope_identity": return VariableSql("@@scope_identity");
                case "object_id":
                    {
                        if (ps.Count == 0 || ps[0] is not StringLiteral sl) throw Unsupported(f);
                        var objName = sl.Value.Split('.').Last().Trim('[', ']', '"');
                        var typeFilter = ps.Count > 1 && ps[1] is StringLiteral tl ? $" AND type = {QuoteString(tl.Value.Trim())}" : "";
                        // Only the last part of the name is looked up, so schema and database
                        // prefixes are ignored, and any # name gives NULL. SQL Server, by
                        // contrast, resolves a name such as 'tempdb..#t' to the temporary table's
                        // id.
                        if (objName.StartsWith('#')) return new SqlExpr("NULL", SqlType.Int);
                        return new SqlExpr($"(SELECT id FROM {Catalog.ObjectsTable} WHERE name = {QuoteString(objName)}{typeFilter})", SqlType.Int);
                    }
                // Any other name fails with error 195 in this stub, including real SQL Server
                // built-ins such as avg, abs, upper and concat, which SQL Server evaluates.
                default: throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
            }
        }

        // ---------------- predicates ----------------

        string Compare(SqlExpr l, string op, SqlExpr r)
        {
            string ls = l.Sql, rs = r.Sql;
            var lk = l.Type?.Kind;
            var rk = r.Type?.Kind;
            // SQLite's NOCASE folds only ASCII letters, so non-ASCII letters that differ only in
            // case stay unequal in this stub, unlike SQL Server's case-insensitive collations.
            // Also, only char and nchar sides are right-trimmed here, while SQL Server ignores
            // trailing spaces in comparisons of varchar and nvarchar as well.
            if (Types.IsTextual(l.Type) && Types.IsTextual(r.Type))
            {
                // blank-padded char(n) values compare equal to their unpadded text, as in SQL Server
                if (lk is SqlKind.Char or SqlKind.NChar) ls = $"rtrim({ls})";
                if (rk is SqlKind.Char or SqlKind.NChar) rs = $"rtrim({rs})";
                return $"({ls} {op} {rs} COLLATE NOCASE)";
            }
            // In the numeric branches below, a string compared with a number goes through a SQLite
            // CAST, which reads only a leading numeric prefix. As a result, '12abc' becomes 12 and
            // 'abc' becomes 0 in this stub, unlike SQL Server, which fails with a conversion
            // error.
            if (lk != null && Types.IsDate(lk.Value) && rk != null && Types.IsString(rk.Value))
                rs = $"tsql_conv({rs}, {QuoteString(Types.Format(l.Type!))})";
            else if (rk != null && Types.IsDate(rk.Value) && lk != null && Types.IsString(lk.Value))
                ls = $"tsql_conv({ls}, {QuoteString(Types.Format(r.Type!))})";
            else if (lk != null && Types.IsNumeric(lk.Value) && rk != null && Types.IsString(rk.Value))
                rs = $"CAST({rs} AS {(Types.IsInteger(lk.Value) ? "INTEGER" : "REAL")})";
            else if (rk != null && Types.IsNumeric(rk.Value) && lk != null && Types.IsString(lk.Value))
                ls = $"CAST({ls} AS {(Types.IsInteger(rk.Value) ? "INTEGER" : "REAL")})";
            return $"({ls} {op} {rs})";
        }

        string TranslatePredicate(BooleanExpression b, Scope s)
        {
            switch (b)
            {
                case BooleanComparisonExpression c:
                    {
                        var op = c.ComparisonType switch
                        {
                            BooleanComparisonType.Equals => "=",
                                BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                            BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                            _ => throw Unsupported(c)
                        };
                        return Compare(TranslateScalar(c.FirstExpression, s), op, TranslateScalar(c.SecondExpression, s));
                    }
                case BooleanBinaryExpression bb:
                {
                    var op = bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR";
                    return $"({TranslatePredicate(bb.FirstExpression, s)} {op} {TranslatePredicate(bb.SecondExpression, s)})";
                }
                case BooleanNotExpression n: return $"(NOT {TranslatePredicate(n.Expression, s)})";
                case BooleanParenthesisExpression p: return "(" + TranslatePredicate(p.Expression, s) + ")";
                case BooleanIsNullExpression isn: return $"({TranslateScalar(isn.Expression, s).Sql} IS {(isn.IsNot ? "NOT " : "")}NULL)";
                case BooleanTernaryExpression t:
                    {
                        var a = TranslateScalar(t.FirstExpression, s);
                        var low = Compare(a, ">=", TranslateScalar(t.SecondExpression, s));
                        var sql = $"({low} AND {Compare(a, "<=", TranslateScalar(t.ThirdExpression, s))})";
                        return t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? $"(NOT {sql})" : sql;
                    }
                case LikePredicate lp:
                    {
                        var a = TranslateScalar(lp.FirstExpression, s);
                        var p = TranslateScalar(lp.SecondExpression, s);
                        var esc = lp.EscapeExpression != null ? " ESCAPE " + TranslateScalar(lp.EscapeExpression, s).Sql : "";
                        // SQLite LIKE has no [ ] character-class wildcards, so in this stub a
                        // pattern such as '[a-c]%' matches the bracket text literally, unlike SQL
                        // Server, where it matches any value starting with a, b or c. SQLite LIKE
                        // also ignores case only for ASCII letters.
                        return $"({a.Sql} {(lp.NotDefined ? "NOT " : "")}LIKE {p.Sql}{esc})";
                    }
                case InPredicate ip:
                    {
                        var a = TranslateScalar(ip.Expression, s);
                        var not = ip.NotDefined ? "NOT " : "";
                        bool num = a.Type != null && Types.IsNumeric(a.Type.Kind);
                        var left = Types.IsTextual(a.Type) ? a.Sql + " COLLATE NOCASE" : a.Sql;
                        if (ip.Subquery != null)
                        {
                            var q = TranslateQuery(ip.Subquery.QueryExpression, s);
                            if (q.Columns.Count != 1)
                                throw new SqlError(116,
                                    "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                            var inner = num && Types.IsTextual(q.Columns[0].Value.Type)
                                ? $"SELECT CAST(_q.{Quote(q.Columns[0].SqlName)} AS INTEGER) FROM ({q.Sql}) AS _q" : q.Sql;
                            return $"({left} {not}IN ({inner}))";
                        }
                        var vals = ip.Values.Select(v =>
                        {
                            var x = TranslateScalar(v, s);
                            return num && Types.IsTextual(x.Type) ? $"CAST({x.Sql} AS INTEGER)" : x.Sql;
                        });
                        return $"({left} {not}IN ({string.Join(", ", vals)}))";
                    }
                case ExistsPredicate ex: return $"(EXISTS ({TranslateQuery(ex.Subquery.QueryExpression, s).Sql}))";
                default: throw Unsupported(b);
            }
        }
    }
}
