// Stand-in for outside code that no registry serves: part of the SqlDatabase stand-in (Enterprise Library
// Data Access Block over SQL Server), written from its callers in src/. It turns the T-SQL forms that the
// product's SQL strings use into PostgreSQL 15.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    /// <summary>
    /// A token rewriter, not a parser. Literals, comments and "quoted" names pass unchanged, and SQL already
    /// written for PostgreSQL comes out as it went in (so a rewritten text may be rewritten again).
    /// Forms handled, as the product's strings use them:
    ///   [name], [dbo.name], dbo.name          -> name ("name" if name is a PostgreSQL reserved word)
    ///   SELECT [DISTINCT] TOP n ...           -> SELECT [DISTINCT] ... LIMIT n (at the end of that select)
    ///   DELETE t WHERE / INSERT t (...)       -> DELETE FROM t WHERE / INSERT INTO t (...)
    ///   statements not ended by ';'           -> ';' between them
    ///   DECLARE @t TABLE (...), @t            -> a temporary table tv_t dropped at commit, tv_t
    ///   uniqueidentifier, datetime, bit, nvarchar(n|max) in a table variable -> uuid, timestamp, boolean, varchar(n)|text
    ///   ISNULL(a, b)                          -> COALESCE(a, b)
    ///   bit column = 0|1                      -> column::int = 0|1 (works for a boolean or an integer column)
    ///   SUBSTRING(...) = 'literal'            -> rtrim(SUBSTRING(...)) = 'literal' (T-SQL '=' ignores trailing blanks)
    /// </summary>
    internal static class TSqlRewriter
    {
        /// <summary>Columns that are bit in SQL Server and that the product's SQL compares with 0 or 1.</summary>
        private static readonly HashSet<string> BitColumns = Words("infrangible");

        private static readonly HashSet<string> StatementStarts = Words("select insert update delete declare");

        private static readonly HashSet<string> NotBeforeSelect = Words("union all except intersect for as");

        private static readonly HashSet<string> NotBeforeDml = Words("on or after before of for do instead ,");

        /// <summary>
        /// A bracketed name found in this list is lowered and double-quoted, so [User] becomes
        /// "user". Other bracketed names lose their brackets and are folded to lower case by
        /// PostgreSQL. SQL Server keeps [name] as written in both cases.
        /// </summary>
        private static readonly HashSet<string> Reserved = Words(
            "all analyse analyze and any array as asc asymmetric authorization binary both case cast check collate "
            + "collation column concurrently constraint create cross current_catalog current_date current_role "
            + "current_schema current_time current_timestamp current_user default deferrable desc distinct do else "
            + "end except false fetch for foreign freeze from full grant group having ilike in initially inner "
            + "intersect into is isnull join lateral leading left like limit localtime localtimestamp natural not "
            + "notnull null offset on only or order outer overlaps placing primary references returning right select "
            + "session_user similar some symmetric table tablesample then to trailing true union unique user using "
            + "variadic verbose when where window with");

        private static readonly Regex BracketName = new Regex(@"\G\[([\p{L}_][\p{L}\p{N}_$.]*)\]");

        private static readonly Regex DollarTag = new Regex(@"\G\$([\p{L}_][\p{L}\p{N}_]*)?\$");

        private enum Kind
        {
            Space,
            Comment,
            Literal,
            Quoted,
            Bracket,
            Word,
            Symbol
        }

        private struct Token
        {
            public readonly Kind Kind;
            public readonly string Text;

            public Token(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            /// <summary>Lower-case text of a word or a symbol; empty for the rest.</summary>
            public string Key
            {
                get { return Kind == Kind.Word || Kind == Kind.Symbol ? Text.ToLowerInvariant() : string.Empty; }
            }
        }

        /// <summary>
        /// Enterprise Library's SqlDatabase hands command text to SQL Server as written. In this
        /// stub every command text is rewritten here first, and any T-SQL outside the forms listed
        /// above reaches PostgreSQL unchanged.
        /// </summary>
        public static string Rewrite(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }

            List<Token> t = Tokenize(sql);
            int n = t.Count;
            string[] text = new string[n];          // replacement text of a token; null keeps it
            StringBuilder[] after = new StringBuilder[n];
            int[] depth = new int[n];               // parenthesis level a token stands at; ( and ) count as outside
            int level = 0;
            for (int i = 0; i < n; i++)
            {
                if (IsSymbol(t[i], ")"))
                {
                    level--;
                }
                depth[i] = level;
                if (IsSymbol(t[i], "("))
                {
                    level++;
                }
            }

            // DECLARE @t TABLE (...) -> a temporary table; its column types in PostgreSQL.
            Dictionary<string, string> tableVariables = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                int name = Next(t, i), table = Next(t, name), open = Next(t, table);
                if (t[i].Key != "declare" || name >= n || !t[name].Text.StartsWith("@") || table >= n
                    || t[table].Key != "table" || open >= n || !IsSymbol(t[open], "("))
                {
                    continue;
                }
                string temp = "tv_" + t[name].Text.Substring(1);
                tableVariables[t[name].Key] = temp;
                // SQL Server keeps a table variable only for its batch. Here it becomes a
                // temporary table in the session. Any leftover table of that name is dropped
                // first, and ON COMMIT DROP removes the new one at the end of the transaction.
                text[i] = "DROP TABLE IF EXISTS pg_temp." + temp + "; CREATE TEMP TABLE";
                text[table] = string.Empty;
                int close = Close(t, depth, open);
                Append(after, close, " ON COMMIT DROP");
                for (int k = open + 1; k < close; k++)
                {
                    MapType(t, text, k);
                }
            }

            // Statements one after another without ';'.
            bool[] starts = new bool[n];
            bool[] dml = new bool[n];
            string first = null;
            bool sawSelect = false, sawValues = false;
            for (int i = 0; i < n; i++)
            {
                if (depth[i] != 0 || (t[i].Kind != Kind.Word && !IsSymbol(t[i], ";")))
                {
                    continue;
                }
                string word = t[i].Key;
                if (word == ";")
                {
                    first = null;
                    continue;
                }
                int prev = Prev(t, i);
                string before = prev < 0 ? string.Empty : t[prev].Key;
                bool statement;
                if (word == "select")
                {
                    statement = !NotBeforeSelect.Contains(before) && !(first == "insert" && !sawSelect && !sawValues);
                }
                else if (word == "insert" || word == "update" || word == "delete")
                {
                    statement = !NotBeforeDml.Contains(before);
                }
                else
                {
                    statement = word == "declare";
                }

                if (first == null || (statement && StatementStarts.Contains(first)))
                {
                    starts[i] = first != null;
                    dml[i] = statement;
                    first = word;
                    sawSelect = false;
                    sawValues = false;
                }
                sawSelect |= word == "select";
                sawValues |= word == "values";
            }

            for (int i = 0; i < n; i++)
            {
                Token token = t[i];
                int next = Next(t, i);
                string nextKey = next < n ? t[next].Key : string.Empty;

                if (token.Key == "top" && next < n && IsTopStart(t, Prev(t, i))
                    && (char.IsDigit(t[next].Text[0]) || IsSymbol(t[next], "(")))
                {
                    // SELECT TOP n ... -> SELECT ... LIMIT n, before the ')' or the statement end closing that select.
                    int last = next;
                    string count = t[next].Text;
                    if (IsSymbol(t[next], "("))
                    {
                        last = Close(t, depth, next);
                        count = Join(t, next + 1, last);
                    }
                    for (int k = i; k <= last; k++)
                    {
                        text[k] = t[k].Kind == Kind.Space ? text[k] : string.Empty;
                    }
                    int end = last + 1;
                    while (end < n && depth[end] >= depth[i]
                        && !(depth[end] == depth[i] && (IsSymbol(t[end], ";") || starts[end])))
                    {
                        end++;
                    }
                    Append(after, Prev(t, end), " LIMIT " + count.Trim());
                }
                else if (token.Key == "isnull" && nextKey == "(")
                {
                    text[i] = "COALESCE";
                }
                else if (token.Key == "substring" && nextKey == "(")
                {
                    int close = Close(t, depth, next);
                    int op = Next(t, close), value = Next(t, op);
                    if (value < n && IsSymbol(t[op], "=") && t[value].Kind == Kind.Literal)
                    {
                        // T-SQL '=' ignores trailing blanks on both sides. This stub trims only
                        // the SUBSTRING result, and only when it is compared with a literal, so
                        // every other comparison keeps PostgreSQL's handling of trailing blanks.
                        text[i] = "rtrim(" + token.Text;
                        Append(after, close, ")");
                    }
                }
                else if (dml[i] && token.Key == "delete" && nextKey != "from")
                {
                    text[i] = token.Text + " FROM";
                }
                else if (dml[i] && token.Key == "insert" && nextKey != "into")
                {
                    text[i] = token.Text + " INTO";
                }
                else if (tableVariables.ContainsKey(token.Key))
                {
                    text[i] = tableVariables[token.Key];
                }
                else if (token.Key == "dbo" && i + 2 < n && IsSymbol(t[i + 1], ".")
                    && (t[i + 2].Kind == Kind.Word || t[i + 2].Kind == Kind.Bracket))
                {
                    text[i] = string.Empty;
                    text[i + 1] = string.Empty;
                }

                if (token.Kind == Kind.Bracket)
                {
                    string name = token.Text.Substring(1, token.Text.Length - 2);
                    if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
                    {
                        name = name.Substring(4);
                    }
                    text[i] = Reserved.Contains(name.ToLowerInvariant()) ? "\"" + name.ToLowerInvariant() + "\"" : name;
                }

                // SQL Server compares any bit column with 0 or 1 directly. Here only the names in
                // BitColumns get the ::int cast. A boolean column that is missing from that list
                // but compared with 0 or 1 is passed to PostgreSQL as written.
                if (BitColumns.Contains(Name(token)) && (nextKey == "=" || nextKey == "<>" || nextKey == "!="))
                {
                    int value = Next(t, next);
                    if (value < n && (t[value].Text == "0" || t[value].Text == "1"))
                    {
                        Append(after, i, "::int");
                    }
                }
            }

            for (int i = 0; i < n; i++)
            {
                if (starts[i])
                {
                    Append(after, Prev(t, i), ";");
                }
            }

            StringBuilder result = new StringBuilder(sql.Length + 64);
            for (int i = 0; i < n; i++)
            {
                result.Append(text[i] ?? t[i].Text);
                if (after[i] != null)
                {
                    result.Append(after[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// How the SQL spells each name it uses (key: the name in lower case). A name after AS wins,
        /// otherwise the first spelling.
        /// </summary>
        public static IDictionary<string, string> Spellings(string sql)
        {
            Dictionary<string, string> spellings = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(sql))
            {
                return spellings;
            }

            List<Token> t = Tokenize(sql);
            for (int i = 0; i < t.Count; i++)
            {
                string name;
                switch (t[i].Kind)
                {
                    case Kind.Word:
                        name = char.IsLetter(t[i].Text[0]) || t[i].Text[0] == '_' ? t[i].Text : null;
                        break;
                    case Kind.Bracket:
                    case Kind.Quoted:
                        name = t[i].Text.Substring(1, t[i].Text.Length - 2);
                        name = name.Substring(name.LastIndexOf('.') + 1);
                        break;
                    default:
                        name = null;
                        break;
                }
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                int prev = Prev(t, i);
                string key = name.ToLowerInvariant();
                if (!spellings.ContainsKey(key) || (prev >= 0 && t[prev].Key == "as"))
                {
                    spellings[key] = name;
                }
            }
            return spellings;
        }

        private static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                int start = i;
                char c = sql[i];
                Kind kind;
                Match match;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                    {
                        i++;
                    }
                    kind = Kind.Space;
                }
                else if (string.CompareOrdinal(sql, i, "--", 0, 2) == 0)
                {
                    i = sql.IndexOf('\n', i);
                    i = i < 0 ? sql.Length : i;
                    kind = Kind.Comment;
                }
                else if (string.CompareOrdinal(sql, i, "/*", 0, 2) == 0)
                {
                    i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = i < 0 ? sql.Length : i + 2;
                    kind = Kind.Comment;
                }
                else if (c == '\'' || c == '"')
                {
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == c && (i + 1 == sql.Length || sql[i + 1] != c))
                        {
                            i++;
                            break;
                        }
                        i += sql[i] == c ? 2 : 1;
                    }
                    kind = c == '\'' ? Kind.Literal : Kind.Quoted;
                }
                else if (c == '$' && (match = DollarTag.Match(sql, i)).Success)
                {
                    i = sql.IndexOf(match.Value, i + match.Length, StringComparison.Ordinal);
                    i = i < 0 ? sql.Length : i + match.Length;
                    kind = Kind.Literal;
                }
                else if (c == '[' && (i == 0 || (!IsWordChar(sql[i - 1]) && sql[i - 1] != ']' && sql[i - 1] != ')'))
                    && (match = BracketName.Match(sql, i)).Success)
                {
                    i += match.Length;
                    kind = Kind.Bracket;
                }
                else if (IsWordChar(c))
                {
                    while (i < sql.Length && IsWordChar(sql[i]))
                    {
                        i++;
                    }
                    kind = Kind.Word;
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : string.Empty;
                    i += two == "::" || two == "<>" || two == "!=" || two == "<=" || two == ">=" ? 2 : 1;
                    kind = Kind.Symbol;
                }
                tokens.Add(new Token(kind, sql.Substring(start, i - start)));
            }
            return tokens;
        }

        /// <summary>Column types of a table variable in PostgreSQL.</summary>
        private static void MapType(List<Token> t, string[] text, int i)
        {
            switch (t[i].Key)
            {
                case "uniqueidentifier":
                    text[i] = "uuid";
                    break;
                case "datetime":
                    text[i] = "timestamp";
                    break;
                case "bit":
                    text[i] = "boolean";
                    break;
                case "nvarchar":
                case "varchar":
                    int open = Next(t, i), size = Next(t, open);
                    if (size < t.Count && IsSymbol(t[open], "(") && t[size].Key == "max")
                    {
                        text[i] = "text";
                        for (int k = open; k <= Next(t, size); k++)
                        {
                            text[k] = string.Empty;
                        }
                    }
                    else
                    {
                        text[i] = "varchar";
                    }
                    break;
            }
        }

        private static bool IsTopStart(List<Token> t, int prev)
        {
            return prev >= 0 && (t[prev].Key == "select" || t[prev].Key == "distinct" || t[prev].Key == "all");
        }

        /// <summary>Lower-case name of a word or a [name] without its dbo. prefix; empty for other tokens.</summary>
        private static string Name(Token token)
        {
            string name = token.Kind == Kind.Word ? token.Key
                : token.Kind == Kind.Bracket ? token.Text.Substring(1, token.Text.Length - 2).ToLowerInvariant()
                : string.Empty;
            return name.StartsWith("dbo.", StringComparison.Ordinal) ? name.Substring(4) : name;
        }

        /// <summary>Index of the ')' that closes the '(' at index open (or the last token).</summary>
        private static int Close(List<Token> t, int[] depth, int open)
        {
            for (int k = open + 1; k < t.Count; k++)
            {
                if (depth[k] == depth[open] && IsSymbol(t[k], ")"))
                {
                    return k;
                }
            }
            return t.Count - 1;
        }

        private static int Next(List<Token> t, int i)
        {
            do
            {
                i++;
            }
            while (i < t.Count && (t[i].Kind == Kind.Space || t[i].Kind == Kind.Comment));
            return i;
        }

        private static int Prev(List<Token> t, int i)
        {
            do
            {
                i--;
            }
            while (i >= 0 && (t[i].Kind == Kind.Space || t[i].Kind == Kind.Comment));
            return i;
        }

        private static string Join(List<Token> t, int from, int to)
        {
            StringBuilder builder = new StringBuilder();
            for (int k = from; k < to; k++)
            {
                builder.Append(t[k].Text);
            }
            return builder.ToString();
        }

        private static void Append(StringBuilder[] after, int i, string value)
        {
            if (i < 0)
            {
                return;
            }
            if (after[i] == null)
            {
                after[i] = new StringBuilder();
            }
            after[i].Append(value);
        }

        private static bool IsSymbol(Token token, string symbol)
        {
            return token.Kind == Kind.Symbol && token.Text == symbol;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        private static HashSet<string> Words(string words)
        {
            return new HashSet<string>(words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
