// SQL Server stand-in for tests/dev: a small T-SQL tokenizer and the loose rewrites that let SQLite run simple T-SQL.
using System.Text;

namespace Stubs.SqlServer;

enum Tk { Space, Comment, Word, Quoted, String, Variable, Number, Symbol }

readonly record struct Token(Tk Kind, string Text)
{
    public bool IsName => Kind is Tk.Word or Tk.Quoted;

    /// <summary>The identifier without its [brackets] or "quotes".</summary>
    public string Name => Kind != Tk.Quoted ? Text
        : Text[0] == '[' ? Text[1..^1].Replace("]]", "]") : Text[1..^1].Replace("\"\"", "\"");

    public bool Is(string word) => Kind == Tk.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string s) => Kind == Tk.Symbol && Text == s;
}

static class SqlText
{
    public static List<Token> Tokenize(string s)
    {
        var list = new List<Token>();
        int i = 0, n = s.Length;
        char At(int k) => k < n ? s[k] : '\0';
        while (i < n)
        {
            int start = i;
            char c = s[i];
            Tk kind;
            if (char.IsWhiteSpace(c)) { while (i < n && char.IsWhiteSpace(s[i])) i++; kind = Tk.Space; }
            else if (c == '-' && At(i + 1) == '-') { while (i < n && s[i] != '\n') i++; kind = Tk.Comment; }
            else if (c == '/' && At(i + 1) == '*')
            {
                int depth = 0; // T-SQL block comments nest
                do
                {
                    if (s[i] == '/' && At(i + 1) == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && At(i + 1) == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                kind = Tk.Comment;
            }
            else if (c == '\'' || (c is 'N' or 'n' && At(i + 1) == '\'')) { i = Close(s, c == '\'' ? i + 1 : i + 2, '\''); kind = Tk.String; }
            else if (c == '[') { i = Close(s, i + 1, ']'); kind = Tk.Quoted; }
            else if (c == '"') { i = Close(s, i + 1, '"'); kind = Tk.Quoted; }
            else if (c == '@') { i++; while (i < n && (IsWordChar(s[i]) || s[i] == '@')) i++; kind = Tk.Variable; }
            else if (char.IsDigit(c)) { while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++; kind = Tk.Number; }
            else if (IsWordChar(c)) { while (i < n && IsWordChar(s[i])) i++; kind = Tk.Word; }
            else { i++; kind = Tk.Symbol; }
            list.Add(new Token(kind, s[start..i]));
        }
        return list;
    }

    // Index just past the closing quote; a doubled quote is an escaped one.
    static int Close(string s, int i, char quote)
    {
        while (i < s.Length)
        {
            if (s[i++] != quote) continue;
            if (i < s.Length && s[i] == quote) { i++; continue; }
            break;
        }
        // When no closing quote is found, the string or name runs to the end of the text and
        // becomes one token, whereas SQL Server rejects an unclosed quotation mark with an error.
        return i;
    }

    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$';

    /// <summary>Tokens without whitespace and comments.</summary>
    public static List<Token> Significant(IEnumerable<Token> tokens) =>
        tokens.Where(t => t.Kind is not (Tk.Space or Tk.Comment)).ToList();

    /// <summary>Reads a dotted name (a.b, [a].[b], Db..T) starting at sig[i]; leaves i past it.</summary>
    public static List<string> ReadName(List<Token> sig, ref int i)
    {
        var parts = new List<string> { sig[i++].Name };
        while (i < sig.Count && sig[i].IsSymbol("."))
        {
            if (i + 1 < sig.Count && sig[i + 1].IsName) { parts.Add(sig[i + 1].Name); i += 2; }
            else if (i + 1 < sig.Count && sig[i + 1].IsSymbol(".")) { parts.Add(""); i++; }
            else break;
        }
        return parts;
    }

    /// <summary>The parts of a name given as text ('dbo.x', '[dbo].[x]', 'x'), or null.</summary>
    public static List<string>? ParseName(string text)
    {
        var sig = Significant(Tokenize(text));
        int i = 0;
        if (sig.Count == 0 || !sig[0].IsName) return null;
        var parts = ReadName(sig, ref i);
        return i == sig.Count && parts.Count <= 4 ? parts : null;
    }

    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Splits a batch at semicolons; comments become spaces, empty statements are dropped.</summary>
    public static List<List<Token>> Statements(string batch)
    {
        var all = new List<List<Token>>();
        var current = new List<Token>();
        foreach (var t in Tokenize(batch))
        {
            // Only semicolons end a statement here, whereas SQL Server also takes statements
            // written one after another with no semicolon between them; such statements stay
            // together in one token list.
            if (t.IsSymbol(";")) { all.Add(current); current = new(); }
            else current.Add(t.Kind == Tk.Comment ? new Token(Tk.Space, " ") : t);
        }
        all.Add(current);
        return all.Where(s => s.Any(t => t.Kind != Tk.Space)).ToList();
    }

    /// <summary>
    /// Rewrites one T-SQL statement loosely for SQLite: N'' strings, @@globals, ISNULL, TOP n,
    /// (MAX) lengths, INT IDENTITY, CLUSTERED and schema names after REFERENCES in CREATE TABLE.
    /// </summary>
    public static string ToSqlite(List<Token> t, Func<string, string?> global)
    {
        var sb = new StringBuilder();
        string? limit = null;
        Token previous = default;
        int depth = 0;
        int Next(int k) { k++; while (k < t.Count && t[k].Kind == Tk.Space) k++; return k; }
        bool NextIs(int k, string text) { k = Next(k); return k < t.Count && t[k].Text.Equals(text, StringComparison.OrdinalIgnoreCase); }
        for (int i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            if (tok.IsSymbol("(")) depth++;
            if (tok.IsSymbol(")")) depth--;

            if (tok.Kind == Tk.String && tok.Text[0] != '\'') sb.Append(tok.Text, 1, tok.Text.Length - 1);
            else if (tok.Kind == Tk.Variable && tok.Text.StartsWith("@@")) sb.Append(global(tok.Text) ?? tok.Text);
            else if (tok.Is("ISNULL") && NextIs(i, "(")) sb.Append("IFNULL");
            else if ((tok.Is("INT") || tok.Is("BIGINT")) && NextIs(i, "IDENTITY")) sb.Append("INTEGER"); // a rowid: numbers itself
            else if (tok.Is("CLUSTERED") || tok.Is("NONCLUSTERED")) { }
            else if (tok.Is("IDENTITY"))
            {
                if (NextIs(i, "(")) while (i < t.Count && !t[i].IsSymbol(")")) i++;
            }
            else if (tok.IsSymbol("(") && NextIs(i, "MAX") && NextIs(Next(i), ")")) { i = Next(Next(i)); depth--; }
            else if (tok.Is("REFERENCES") && Next(i) + 1 < t.Count && t[Next(i)].IsName && t[Next(i) + 1].IsSymbol("."))
            {
                sb.Append("REFERENCES ");
                i = Next(i) + 1; // drop the schema: SQLite's foreign keys name a table of the same database
            }
            else if (tok.Is("TOP") && limit == null && depth == 0 && (previous.Is("SELECT") || previous.Is("DISTINCT")))
            {
                int k = Next(i);
                bool paren = k < t.Count && t[k].IsSymbol("(");
                if (paren) k = Next(k);
                // Only a plain number after TOP, bare or in parentheses, becomes a LIMIT clause.
                // TOP (@n) or any other expression is passed through unchanged, whereas SQL Server
                // accepts such expressions.
                if (k >= t.Count || t[k].Kind != Tk.Number) { sb.Append(tok.Text); }
                else
                {
                    limit = t[k].Text;
                    i = paren ? Next(k) : k;
                }
            }
            else sb.Append(tok.Text);
            if (tok.Kind != Tk.Space) previous = tok;
        }
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
        return sb.ToString();
    }
}
