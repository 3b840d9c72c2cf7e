// Stands in for SQL Server's T-SQL: splits a batch into statements and turns the T-SQL forms this project sends into SQLite.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServer
{
    sealed class Tok
    {
        public string S;
        public bool Nl;

        public string L
        {
            get { return S.ToLowerInvariant(); }
        }
    }

    static class TSql
    {
        static readonly HashSet<string> Starters = new HashSet<string> { "select", "insert", "update", "delete", "create", "alter", "drop", "if" };
        static readonly HashSet<string> Joins = new HashSet<string> { "inner", "left", "right", "full", "cross", "join", "on", "where" };

        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            bool nl = true;
            for (int i = 0, j; i < s.Length; i = j)
            {
                char c = s[i];
                j = i + 1;
                if (char.IsWhiteSpace(c))
                {
                    nl |= c == '\n';
                    continue;
                }
                if (c == '-' && j < s.Length && s[j] == '-')
                {
                    j = s.IndexOf('\n', i) < 0 ? s.Length : s.IndexOf('\n', i);
                    continue;
                }
                if (c == '/' && j < s.Length && s[j] == '*')
                {
                    j = s.IndexOf("*/", j) < 0 ? s.Length : s.IndexOf("*/", j) + 2;
                    continue;
                }
                if (c == '\'')
                {
                    while (j < s.Length && (s[j] != '\'' || (j + 1 < s.Length && s[j + 1] == '\'' && ++j > 0)))
                    {
                        j++;
                    }
                    j = Math.Min(j + 1, s.Length);
                }
                else if (c == '[' || c == '"')
                {
                    j = s.IndexOf(c == '[' ? ']' : '"', j) < 0 ? s.Length : s.IndexOf(c == '[' ? ']' : '"', j) + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$' || (s[j] == '.' && char.IsDigit(c))))
                    {
                        j++;
                    }
                }
                else if (j < s.Length && "<>=!".IndexOf(c) >= 0 && "<>=".IndexOf(s[j]) >= 0)
                {
                    j++;
                }
                r.Add(new Tok { S = s.Substring(i, j - i), Nl = nl });
                nl = false;
            }
            return r;
        }

        // Statements end at ';' or where a line starts a new statement outside parentheses.
        public static List<List<Tok>> Split(List<Tok> t)
        {
            var r = new List<List<Tok>>();
            var cur = new List<Tok>();
            int d = 0;
            foreach (Tok k in t)
            {
                string l = k.L;
                if (d == 0 && cur.Count > 0 && (l == ";" || (k.Nl && Starters.Contains(l) && !Continues(cur, l))))
                {
                    r.Add(cur);
                    cur = new List<Tok>();
                }
                if (d == 0 && l == ";")
                {
                    continue;
                }
                cur.Add(k);
                d += l == "(" ? 1 : l == ")" ? -1 : 0;
            }
            if (cur.Count > 0)
            {
                r.Add(cur);
            }
            return r;
        }

        static bool Continues(List<Tok> cur, string l)
        {
            if (cur[0].L == "if" && IfBody(cur) == cur.Count)
            {
                return true;
            }
            string p = cur[cur.Count - 1].L;
            return l == "select" && (p == "union" || p == "all" || p == "except" || p == "intersect" || (cur[0].L == "insert" && !cur.Exists(x => x.L == "values" || x.L == "select")));
        }

        // "if [not] exists (...) statement": the index where the statement starts, -1 when it is not that form.
        public static int IfBody(List<Tok> s)
        {
            int i = s.Count > 1 && s[1].L == "not" ? 2 : 1, d = 0;
            if (i >= s.Count || s[i].L != "exists")
            {
                return -1;
            }
            for (i++; i < s.Count; i++)
            {
                if (s[i].S == "(")
                {
                    d++;
                }
                else if (s[i].S == ")" && --d == 0)
                {
                    return i + 1;
                }
            }
            return -1;
        }

        public static string Translate(List<Tok> src)
        {
            var t = src.ConvertAll(k => new Tok { S = k.S });
            for (int i = 0; i < t.Count; i++)
            {
                string l = t[i].L, next = i + 1 < t.Count ? t[i + 1].S : "";
                if (l.StartsWith("@") && !l.StartsWith("@@"))
                {
                    t[i].S = l;
                }
                else if (l == "isnull" && next == "(")
                {
                    t[i].S = "ifnull";
                }
                else if (l == "getdate" && next == "(")
                {
                    t[i].S = "'" + Program.Now() + "'";
                    t.RemoveRange(i + 1, 2);
                }
                else if (l == "sysobjects")
                {
                    // Only a case-insensitive name column of sqlite_master is offered, unlike SQL
                    // Server's sysobjects, which also has columns such as id and xtype.
                    t[i].S = "(select name collate nocase as name from sqlite_master)";
                }
                else if (l == "(" && i + 2 < t.Count && t[i + 1].L == "max" && t[i + 2].S == ")")
                {
                    t.RemoveRange(i--, 3);
                }
                else if (l == "identity" && next == "(" && i > 0)
                {
                    // The seed and increment inside identity(seed,increment) are dropped, so the
                    // column counts from 1 in steps of 1 as SQLite's autoincrement does, unlike
                    // SQL Server, which starts at the seed and steps by the increment.
                    Identity(t, i--);
                }
                else if (l == "top" && i > 0 && (t[i - 1].L == "select" || t[i - 1].L == "distinct"))
                {
                    // Only TOP right after select or distinct is rewritten; SQL Server also
                    // accepts TOP in insert, update and delete, which here pass through unchanged.
                    Top(t, i--);
                }
            }
            return t[0].L == "update" ? Update(t) : Join(t, 0, t.Count);
        }

        // "X int identity(1,1) [primary key]" → "X integer primary key autoincrement" (SQLite counts only on its rowid column).
        static void Identity(List<Tok> t, int i)
        {
            t[i - 1].S = "integer primary key autoincrement";
            t.RemoveRange(i, t.FindIndex(i, k => k.S == ")") - i + 1);
            for (int j = i, d = 0; j + 1 < t.Count && d >= 0 && !(d == 0 && t[j].S == ","); j++)
            {
                d += t[j].S == "(" ? 1 : t[j].S == ")" ? -1 : 0;
                if (d == 0 && t[j].L == "primary" && t[j + 1].L == "key")
                {
                    t.RemoveRange(j--, 2);
                }
            }
        }

        // "select top N ..." → "select ... limit N" at the end of its query.
        static void Top(List<Tok> t, int i)
        {
            bool paren = t[i + 1].S == "(";
            string n = t[i + (paren ? 2 : 1)].S;
            t.RemoveRange(i, paren ? 4 : 2);
            int j = i;
            for (int d = 0; j < t.Count && (t[j].S != ")" || d-- > 0); j++)
            {
                d += t[j].S == "(" ? 1 : 0;
            }
            t.Insert(j, new Tok { S = "limit " + n });
        }

        // "update T set ... from T a [join X x on c1 ...] [where c]" → "update T as a set ... [from X x ...] where [(c1) and] (c)".
        static string Update(List<Tok> t)
        {
            int set = At0(t, "set", 0), from = At0(t, "from", set), where = At0(t, "where", from);
            if (from < 0 || Bare(t[from + 1].S) != Bare(t[1].S))
            {
                return Join(t, 0, t.Count);
            }
            int end = where < 0 ? t.Count : where, p = from + 2;
            p += p < end && t[p].L == "as" ? 1 : 0;
            string alias = p < end && !Joins.Contains(t[p].L) ? t[p++].S : null;
            var sb = new StringBuilder("update " + t[1].S + (alias != null ? " as " + alias : "") + " " + Join(t, set, from));
            string cond = where < 0 ? null : "(" + Join(t, where + 1, t.Count) + ")";
            if (p < end)
            {
                p = At0(t, "join", p);
                int on = At0(t, "on", p), q = on + 1;
                for (int d = 0; q < end && (d > 0 || !Joins.Contains(t[q].L)); q++)
                {
                    d += t[q].S == "(" ? 1 : t[q].S == ")" ? -1 : 0;
                }
                sb.Append(" from " + Join(t, p + 1, on) + " " + Join(t, q, end));
                cond = "(" + Join(t, on + 1, q) + ")" + (cond != null ? " and " + cond : "");
            }
            return sb + (cond != null ? " where " + cond : "");
        }

        static int At0(List<Tok> t, string word, int start)
        {
            for (int i = 0, d = 0; start >= 0 && i < t.Count; i++)
            {
                d += t[i].S == "(" ? 1 : t[i].S == ")" ? -1 : 0;
                if (i >= start && d == 0 && t[i].L == word)
                {
                    return i;
                }
            }
            return -1;
        }

        static string Bare(string s)
        {
            return s.Trim('[', ']').ToLowerInvariant();
        }

        static string Join(List<Tok> t, int a, int b)
        {
            var sb = new StringBuilder();
            for (int i = a; i < b; i++)
            {
                string c = t[i].S, prev = i > a ? t[i - 1].S : "(";
                bool word = char.IsLetterOrDigit(prev[0]) || prev[0] == '_' || prev[0] == '[';
                sb.Append(c == "." || c == "," || c == ")" || prev == "." || prev == "(" || (c == "(" && word) ? "" : " ").Append(c);
            }
            return sb.ToString();
        }
    }
}
