// Stand-in for SQL Server: splits T-SQL text into tokens and a batch into statements.
using System.Text;

namespace SqlServerStandIn;

/// <summary>Kinds of T-SQL tokens.</summary>
internal enum Tk { Ident, Quoted, String, Number, Binary, Variable, Op }

/// <summary>One token; Value is the unescaped name, string content, hex digits or operator.</summary>
internal sealed record Token(Tk Kind, string Text, string Value, int Start, int End)
{
    public bool Is(string keyword) => Kind == Tk.Ident && Value.Equals(keyword, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == Tk.Op && Value == op;
    public bool IsName => Kind is Tk.Ident or Tk.Quoted;
    public override string ToString() => Text;
}

/// <summary>The tokenizer and the statement splitter.</summary>
internal static class Lexer
{
    /// <summary>Reads the tokens of a text; comments and white space are dropped.</summary>
    public static List<Token> Tokenize(string sql, bool quotedIdentifier)
    {
        var list = new List<Token>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                continue;
            }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                if (depth > 0) throw new SqlServerError(113, "Missing end comment mark '*/'.");
                continue;
            }
            int start = i;
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var value = ReadQuoted(sql, ref i, '\'', '\'');
                list.Add(new Token(Tk.String, sql[start..i], value, start, i));
            }
            else if (c == '[')
            {
                var value = ReadQuoted(sql, ref i, '[', ']');
                list.Add(new Token(Tk.Quoted, sql[start..i], value, start, i));
            }
            else if (c == '"')
            {
                var value = ReadQuoted(sql, ref i, '"', '"');
                list.Add(new Token(quotedIdentifier ? Tk.Quoted : Tk.String, sql[start..i], value, start, i));
            }
            else if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
            {
                i += 2;
                while (i < n && Uri.IsHexDigit(sql[i])) i++;
                list.Add(new Token(Tk.Binary, sql[start..i], sql[(start + 2)..i], start, i));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '+' or '-'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(sql[i])) i++;
                }
                list.Add(new Token(Tk.Number, sql[start..i], sql[start..i], start, i));
            }
            else if (c == '@')
            {
                i++;
                while (i < n && IsWordChar(sql[i])) i++;
                list.Add(new Token(Tk.Variable, sql[start..i], sql[start..i], start, i));
            }
            else if (IsWordChar(c))
            {
                while (i < n && IsWordChar(sql[i])) i++;
                list.Add(new Token(Tk.Ident, sql[start..i], sql[start..i], start, i));
            }
            else
            {
                var two = i + 1 < n ? sql.Substring(i, 2) : "";
                // Only these pairs join; %=, &=, |= and ^= come out as two tokens in this stub,
                // unlike SQL Server, where they are compound assignment operators.
                var op = two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "+=" or "-=" or "*=" or "/=" or "::" ? two : c.ToString();
                i += op.Length;
                list.Add(new Token(Tk.Op, op, op, start, i));
            }
        }
        return list;
    }

    /// <summary>
    /// A leading $ makes a word here, so a money constant such as $12.50 comes out as the name $12
    /// and the number .50, unlike SQL Server, which reads one money literal.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$' or '@';

    private static string ReadQuoted(string sql, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        int start = i;
        i++;
        while (true)
        {
            if (i >= sql.Length)
            {
                var text = sql[start..];
                throw open == '\''
                    ? new SqlServerError(105, $"Unclosed quotation mark after the character string '{text.TrimStart('N', 'n', '\'')}'.")
                    : new SqlServerError(103, $"The identifier that starts with '{text[..Math.Min(text.Length, 128)]}' is too long or not closed.");
            }
            if (sql[i] == close)
            {
                if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++;
                return sb.ToString();
            }
            sb.Append(sql[i++]);
        }
    }

    /// <summary>The index of the parenthesis that closes the one at open.</summary>
    public static int Match(List<Token> t, int open, int end)
    {
        int depth = 0;
        for (int i = open; i < end; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")") && --depth == 0) return i;
        }
        throw new SqlServerError(102, $"Incorrect syntax near '{t[Math.Min(end, t.Count) - 1].Text}'.");
    }

    /// <summary>Ranges of top-level items separated by commas within [start, end).</summary>
    public static List<(int Start, int End)> SplitCommas(List<Token> t, int start, int end)
    {
        var list = new List<(int, int)>();
        int depth = 0, from = start;
        for (int i = start; i < end; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")")) depth--;
            else if (depth == 0 && t[i].IsOp(",")) { list.Add((from, i)); from = i + 1; }
        }
        if (end > from) list.Add((from, end));
        return list;
    }

    private static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "USE", "SET", "EXEC", "EXECUTE",
        "IF", "ELSE", "BEGIN", "END", "DECLARE", "PRINT", "TRUNCATE", "RETURN", "COMMIT", "ROLLBACK", "GRANT", "DENY",
        "REVOKE", "WHILE", "RAISERROR", "THROW", "DBCC", "BACKUP", "RESTORE", "GOTO", "WAITFOR", "SAVE", "OPEN", "CLOSE",
        "FETCH", "DEALLOCATE", "KILL", "CHECKPOINT", "BULK", "READTEXT", "WRITETEXT", "UPDATETEXT", "SETUSER", "SHUTDOWN"
    };

    /// <summary>
    /// Splits a batch into statements at semicolons and at the keywords that start a statement
    /// (batches often have no semicolons). IF, ELSE, BEGIN and END come out as statements of their
    /// own (IF with its condition), so that the caller can build the control flow.
    /// </summary>
    public static List<(int Start, int End)> SplitStatements(List<Token> t)
    {
        var list = new List<(int, int)>();
        int depth = 0, from = 0, caseDepth = 0;
        bool sawSelect = false, sawSet = false;
        void Flush(int at)
        {
            if (at > from) list.Add((from, at));
            from = at;
            caseDepth = 0;
            sawSelect = sawSet = false;
        }
        for (int i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            if (tok.IsOp("(")) { depth++; continue; }
            if (tok.IsOp(")")) { depth--; continue; }
            if (depth > 0) continue;
            if (tok.IsOp(";")) { Flush(i); from = i + 1; continue; }
            if (tok.Kind != Tk.Ident) continue;
            if (tok.Is("CASE")) { caseDepth++; continue; }
            if (!Starters.Contains(tok.Value)) continue;
            var first = from < i ? t[from] : null;
            var prev = i > from ? t[i - 1] : null;
            var word = tok.Value.ToUpperInvariant();
            bool continues = first != null && word switch
            {
                "END" => caseDepth > 0,
                "ELSE" => caseDepth > 0,
                "SELECT" => prev!.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")
                            || (first.Is("INSERT") && !sawSelect),
                "SET" => (first.Is("UPDATE") && !sawSet) || prev!.Is("DELETE") || prev.Is("UPDATE") || first.Is("ALTER"),
                "DELETE" or "UPDATE" => prev!.Is("ON"),
                "DROP" or "ALTER" => first.Is("ALTER"),
                "IF" => first.Is("DROP") || first.Is("ALTER"),
                "EXEC" or "EXECUTE" => first.Is("INSERT"),
                _ => false
            };
            if (word == "END" && caseDepth > 0) caseDepth--;
            if (!continues && first != null)
            {
                // A one-word control statement stands alone: ELSE, BEGIN (not BEGIN TRAN) and END.
                Flush(i);
            }
            if (word == "SELECT") sawSelect = true;
            if (word == "SET") sawSet = true;
            if (!continues && (word is "ELSE" or "END" || (word == "BEGIN" && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("TRY") || t[i + 1].Is("CATCH") || t[i + 1].Is("DISTRIBUTED"))))))
                Flush(i + 1);
        }
        Flush(t.Count);
        return list;
    }
}
