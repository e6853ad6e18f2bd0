// Stand-in for SQL Server: INSERT, DELETE and bulk loads, with identity values,
// defaults, NOT NULL and the unique keys answered with the server's errors.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class SqliteEngine
{
    /// <inheritdoc />
    public void BulkInsert(Session session, string table, IReadOnlyList<string> columns, IReadOnlyList<object?[]> rows)
    {
        var b = new Batch(session, states.GetOrCreateValue(session), table, Lexer.Tokenize(table, true), [], _ => { });
        Locked(() =>
        {
            var db = CurrentDb(b);
            var meta = ResolveTable(b, db, b.T);
            return InsertRows(db, meta, columns.ToList(), rows, bulk: true);
        });
    }

    private StatementResult? Insert(Batch b, int s, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        int i = s + 1;
        if (i < e && t[i].Is("INTO")) i++;
        int nameStart = i;
        new Translator(t, db, new HashSet<string>(), (x, y) => null).Chain(ref i, e);
        var table = ResolveTable(b, db, t, nameStart, i);
        var names = new List<string>();
        if (i < e && t[i].IsOp("(") && !(i + 1 < e && (t[i + 1].Is("SELECT") || t[i + 1].IsOp("("))))
        {
            var close = Lexer.Match(t, i, e);
            foreach (var (cs, ce) in Lexer.SplitCommas(t, i + 1, close))
            {
                if (ce - cs != 1 || !t[cs].IsName) throw Translator.Syntax(t[cs]);
                names.Add(t[cs].Value);
            }
            i = close + 1;
        }
        var rows = new List<object?[]>();
        if (i < e && t[i].Is("VALUES"))
        {
            var tr = NewTranslator(b, db);
            foreach (var (rs, re) in Lexer.SplitCommas(t, i + 1, e))
            {
                if (!t[rs].IsOp("(") || Lexer.Match(t, rs, re) != re - 1) throw Translator.Syntax(t[rs]);
                var exprs = Lexer.SplitCommas(t, rs + 1, re - 1);
                var sql = "SELECT " + string.Join(", ", exprs.Select(x => tr.Range(x.Start, x.End)));
                using var cmd = db.Cmd(sql);
                Bind(cmd, sql, b.Params);
                using var r = cmd.ExecuteReader();
                r.Read();
                var row = new object?[exprs.Count];
                for (int k = 0; k < row.Length; k++)
                    row[k] = r.IsDBNull(k) ? null : r.GetValue(k);
                rows.Add(row);
            }
        }
        else if (i < e && (t[i].Is("SELECT") || t[i].IsOp("(")))
        {
            var tr = NewTranslator(b, db);
            var sql = tr.Range(i, e);
            if (tr.UsesStorage) db.RefreshStorage();
            rows.AddRange(db.Rows(sql, b.Params.Where(p => sql.Contains(p.Key)).Select(p => (p.Key, (object?)p.Value)).ToArray()));
        }
        else throw Translator.Syntax(t[Math.Min(i, e - 1)]);
        if (b.State.FmtOnly) return null;
        if (names.Count == 0)
        {
            names = table.Columns.Where(c => !c.Computed && !c.Identity).Select(c => c.Name).ToList();
            if (rows.Any(r => r.Length != names.Count))
                throw new SqlServerError(213, "Column name or number of supplied values does not match table definition.");
        }
        foreach (var r in rows.Where(r => r.Length != names.Count))
            throw r.Length < names.Count
                ? new SqlServerError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15)
                : new SqlServerError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15);
        var triggers = TriggersOf(db, table.ObjectId);
        CheckTriggers(triggers, "INSERT");
        if (!triggers.Any(x => x.Events.Contains("INSERT"))) return Count(b, InsertRows(db, table, names, rows, bulk: false));
        return Count(b, db.InTransaction(() =>
        {
            var before = db.Scalar($"SELECT IFNULL(MAX(rowid), 0) FROM {table.Store}") as long? ?? 0;
            var count = InsertRows(db, table, names, rows, bulk: false);
            FireInsertTriggers(db, table, before, triggers);
            return count;
        }));
    }

    private static StatementResult Count(Batch b, long count) => b.State.NoCount ? new StatementResult() : new StatementResult(RowCount: count);

    /// <summary>
    /// Stores rows in a table, all or none: identity values generated (or, in a bulk load that lists
    /// the identity column, kept and the generator moved past them), defaults for the columns not
    /// given, NOT NULL and unique keys checked.
    /// </summary>
    private int InsertRows(Db db, TableMeta table, List<string> names, IEnumerable<object?[]> rows, bool bulk)
    {
        var given = new List<ColumnMeta>();
        foreach (var name in names)
        {
            var col = table.Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlServerError(207, $"Invalid column name '{name}'.");
            if (given.Contains(col)) throw new SqlServerError(264, $"The column name '{col.Name}' is specified more than once in the SET clause or column list of an INSERT. A column cannot be assigned more than one value in the same clause. Modify the clause to make sure that a column is updated only once.");
            if (col.Computed) throw new SqlServerError(271, $"The column \"{col.Name}\" cannot be modified because it is either a computed column or is the result of a UNION operator.");
            // Outside a bulk load, an explicit identity value always gives error 544 here,
            // whatever IDENTITY_INSERT says. SQL Server accepts such a value once IDENTITY_INSERT
            // is ON. In a bulk load this stub always keeps the given value, while SQL Server keeps
            // it only under the KeepIdentity option.
            if (col.Identity && !bulk)
                throw new SqlServerError(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
            given.Add(col);
        }
        var stored = table.Columns.Where(c => !c.Computed).ToList();
        var identity = stored.FirstOrDefault(c => c.Identity);
        var lastValue = identity == null ? null : db.Scalar("SELECT last_value FROM \"sys.identity_columns\" WHERE object_id = $i", ("$i", table.ObjectId)) as long?;
        var current = identity == null ? 0 : lastValue ?? identity.Seed - identity.Increment;
        var defaults = new Dictionary<int, object>();
        object DefaultOf(ColumnMeta c)
        {
            if (c.Default == null) return DBNull.Value;
            if (defaults.TryGetValue(c.Id, out var v)) return v;
            var tokens = Lexer.Tokenize(c.Default, true);
            var sql = "SELECT " + new Translator(tokens, db, new HashSet<string>(), (s, n) => FindObject(db, s, n)).Range(0, tokens.Count);
            v = c.Type.ToStorage(db.Scalar(sql), c.Name);
            if (!c.Default.Contains("newid", StringComparison.OrdinalIgnoreCase)) defaults[c.Id] = v;
            return v;
        }
        var sqlInsert = $"INSERT INTO {table.Store} ({string.Join(", ", stored.Select(c => Db.Q(c.Name)))}) VALUES ({string.Join(", ", stored.Select((_, k) => "$v" + k))})";
        return db.InTransaction(() =>
        {
            using var cmd = db.Cmd(sqlInsert);
            var ps = stored.Select((_, k) => cmd.Parameters.Add("$v" + k, SqliteType.Text)).ToArray();
            var values = new object[stored.Count];
            int count = 0;
            foreach (var row in rows)
            {
                Array.Fill(values, DBNull.Value);
                var set = new bool[stored.Count];
                for (int k = 0; k < given.Count && k < row.Length; k++)
                {
                    var col = given[k];
                    var at = stored.IndexOf(col);
                    var v = row[k];
                    if (bulk && v == null && col.Default != null) continue;
                    var value = col.Type.ToStorage(v, col.Name);
                    CheckLength(db, table, col, value, bulk, k);
                    values[at] = value;
                    set[at] = true;
                }
                for (int k = 0; k < stored.Count; k++)
                {
                    var col = stored[k];
                    if (col.Identity)
                    {
                        if (set[k])
                        {
                            var v = (long)values[k];
                            current = col.Increment > 0 ? Math.Max(current, v) : Math.Min(current, v);
                        }
                        else
                        {
                            current += col.Increment;
                            values[k] = current;
                        }
                        continue;
                    }
                    if (!set[k]) values[k] = DefaultOf(col);
                    if (values[k] == DBNull.Value && !col.Nullable)
                        throw new SqlServerError(515, $"Cannot insert the value NULL into column '{col.Name}', table '{db.Name}.{table.FullName}'; column does not allow nulls. INSERT fails.", 16, 2);
                }
                for (int k = 0; k < values.Length; k++)
                {
                    ps[k].SqliteType = values[k] switch { long => SqliteType.Integer, double => SqliteType.Real, byte[] => SqliteType.Blob, _ => SqliteType.Text };
                    ps[k].Value = values[k];
                }
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
                {
                    throw UniqueError(db, table, ex) ?? MapError(ex);
                }
                count++;
            }
            if (identity != null && (count > 0 || lastValue != null) && current != (lastValue ?? identity.Seed - identity.Increment))
                db.Exec("UPDATE \"sys.identity_columns\" SET last_value = $v WHERE object_id = $i", ("$v", current), ("$i", table.ObjectId));
            return count;
        });
    }

    private static void CheckLength(Db db, TableMeta table, ColumnMeta col, object value, bool bulk, int ordinal)
    {
        var max = col.Type.MaxLength;
        if (max <= 0 || !(col.Type.IsText || col.Type.IsBinary) || col.Type.IsLob) return;
        var length = value switch { string s => col.Type.IsUnicode ? s.Length * 2 : s.Length, byte[] bytes => bytes.Length, _ => 0 };
        if (length <= max) return;
        if (bulk) throw new SqlServerError(4815, $"Received an invalid column length from the bcp client for colid {ordinal + 1}.");
        var text = value is string str ? str : Convert.ToHexString((byte[])value);
        throw new SqlServerError(2628, $"String or binary data would be truncated in table '{db.Name}.{table.FullName}', column '{col.Name}'. Truncated value: '{text[..Math.Min(text.Length, col.Type.IsUnicode ? max / 2 : max)]}'.", 16, 1);
    }

    /// <summary>The server's error for a broken primary key, unique constraint or unique index.</summary>
    private static SqlServerError? UniqueError(Db db, TableMeta table, SqliteException ex)
    {
        var m = ex.Message;
        var at = m.IndexOf("constraint failed: ", StringComparison.Ordinal);
        if (at < 0 || !m.Contains("UNIQUE", StringComparison.Ordinal)) return null;
        var prefix = table.Schema + "." + table.Name + ".";
        var cols = m[(at + "constraint failed: ".Length)..].TrimEnd('.', '\'').Split(", ")
            .Select(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? c[prefix.Length..] : c).ToList();
        var ids = cols.Select(c => table.Columns.FirstOrDefault(x => x.Name.Equals(c, StringComparison.OrdinalIgnoreCase))?.Id ?? -1).ToHashSet();
        foreach (var index in db.UniqueIndexes(table.ObjectId))
        {
            if (!index.Columns.ToHashSet().SetEquals(ids)) continue;
            // These messages end after the object name. SQL Server appends "The duplicate key
            // value is (...)." to both.
            return index.Constraint
                ? new SqlServerError(2627, $"Violation of {(index.Primary ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{index.Name}'. Cannot insert duplicate key in object '{table.FullName}'.", 14, 1)
                : new SqlServerError(2601, $"Cannot insert duplicate key row in object '{table.FullName}' with unique index '{index.Name}'.", 14, 1);
        }
        return null;
    }

    private StatementResult? Delete(Batch b, int s, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        int i = s + 1;
        if (i < e && t[i].Is("FROM")) i++;
        int nameStart = i;
        new Translator(t, db, new HashSet<string>(), (x, y) => null).Chain(ref i, e);
        var table = ResolveTable(b, db, t, nameStart, i);
        // Only a single table with an optional WHERE is accepted here, and anything else is a
        // syntax error. SQL Server also takes TOP, OUTPUT and a second FROM with joins.
        if (i < e && !t[i].Is("WHERE")) throw Translator.Syntax(t[i]);
        CheckTriggers(TriggersOf(db, table.ObjectId), "DELETE");
        var sql = $"DELETE FROM {table.Store} AS {Db.Q(table.Name)}";
        if (i < e) sql += " WHERE " + NewTranslator(b, db).Range(i + 1, e);
        if (b.State.FmtOnly) return null;
        return Count(b, db.InTransaction(() =>
        {
            using var cmd = db.Cmd(sql);
            Bind(cmd, sql, b.Params);
            return cmd.ExecuteNonQuery();
        }));
    }
}
