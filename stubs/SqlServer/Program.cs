// Stands in for SQL Server: speaks TDS on 127.0.0.1:1433 to System.Data.SqlClient (SqlBulkCopy included)
// and keeps each database in a SQLite file DATADIR/<name>.db.
// Usage: mono SqlServer.exe DATADIR [DBNAME=script.sql ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    static class Program
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, SqliteConnection> Dbs = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        static readonly DateTime Base = new DateTime(1900, 1, 1);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string dataDir;

        static int Main(string[] args)
        {
            dataDir = args[0];
            Directory.CreateDirectory(dataDir);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                string db = args[i].Substring(0, eq), file = args[i].Substring(eq + 1);
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    try
                    {
                        Batch(Db(db), batch, new Dictionary<string, object>(), new Reply(), 0xFD);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("SqlServer: " + file + ": " + ex.Message + "\n" + batch);
                        return 1;
                    }
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SqlServer listening on 127.0.0.1:1433");
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static SqliteConnection Db(string name)
        {
            SqliteConnection c;
            if (!Dbs.TryGetValue(name, out c))
            {
                c = new SqliteConnection("Data Source=" + Path.Combine(dataDir, name + ".db"));
                c.Open();
                Dbs[name] = c;
            }
            return c;
        }

        static void Serve(TcpClient client)
        {
            string db = "master", bulk = null;
            client.NoDelay = true;
            using (client)
            {
                NetworkStream s = client.GetStream();
                byte type;
                byte[] m;
                try
                {
                    while ((m = Read(s, out type)) != null)
                    {
                        var r = new Reply();
                        if (type == 0x12)
                        {
                            // The prelogin reply is a fixed byte sequence whatever the client asks
                            // for. SQL Server's reply instead reflects its own version and
                            // settings and the client's request.
                            r.W.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            db = Login(m, r);
                        }
                        else if (type == 0x06)
                        {
                            // An attention is answered with a DONE carrying the attention flag,
                            // and nothing is cancelled because each request has already run to
                            // completion. SQL Server instead stops the running request.
                            r.Done(0x20, 0, 0, 0xFD);
                        }
                        else
                        {
                            // One lock serializes every request from every connection, whereas SQL
                            // Server runs sessions concurrently.
                            lock (Gate)
                            {
                                bulk = Request(Db(db), type, m, r, bulk);
                            }
                        }
                        r.Send(s);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SqlServer: connection closed: " + ex.Message);
                }
            }
        }

        static byte[] Read(Stream s, out byte type)
        {
            var ms = new MemoryStream();
            var h = new byte[8];
            while (true)
            {
                if (!Fill(s, h))
                {
                    type = 0;
                    return null;
                }
                type = h[0];
                var b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(s, b))
                {
                    return null;
                }
                ms.Write(b, 0, b.Length);
                if ((h[1] & 1) != 0)
                {
                    return ms.ToArray();
                }
            }
        }

        static bool Fill(Stream s, byte[] b)
        {
            for (int o = 0, n; o < b.Length; o += n)
            {
                if ((n = s.Read(b, o, b.Length - o)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        static string Login(byte[] m, Reply r)
        {
            // Only the database name is taken from the login packet. User name and password are
            // never checked, so every login succeeds, whereas SQL Server rejects bad credentials.
            int ib = BitConverter.ToUInt16(m, 68), cch = BitConverter.ToUInt16(m, 70);
            string db = cch > 0 ? Encoding.Unicode.GetString(m, ib, cch * 2) : "master";
            var e = new Reply();
            e.W.Write((byte)1);
            e.BVar(db);
            e.BVar("");
            r.Token(0xE3, e);
            e = new Reply();
            e.W.Write(new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
            r.Token(0xE3, e);
            e = new Reply();
            e.W.Write((byte)4);
            e.BVar("4096");
            e.BVar("4096");
            r.Token(0xE3, e);
            e = new Reply();
            e.W.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            e.BVar("SqlServer");
            e.W.Write(new byte[] { 14, 0, 0, 0 });
            r.Token(0xAD, e);
            r.Done(0, 0, 0, 0xFD);
            return db;
        }

        // SQL batch (1), RPC sp_executesql (3) or BULK LOAD (7); returns the table named by "insert bulk", if any.
        static string Request(SqliteConnection c, byte type, byte[] m, Reply r, string bulk)
        {
            bool proc = type == 3;
            byte final = proc ? (byte)0xFE : (byte)0xFD;
            string next = null;
            try
            {
                if (type == 7)
                {
                    Load(c, m, r, bulk);
                }
                else if (type == 1 || proc)
                {
                    int p = BitConverter.ToInt32(m, 0);
                    var ps = new Dictionary<string, object>();
                    string sql = proc ? Rpc(m, p, ps) : Encoding.Unicode.GetString(m, p, m.Length - p);
                    Match b = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
                    Match f = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (b.Success)
                    {
                        next = Name(b.Groups[1].Value);
                    }
                    else if (f.Success)
                    {
                        string t = Name(f.Groups[1].Value).Replace("'", "''");
                        // For SqlBulkCopy's metadata query, @@trancount is always reported as 0,
                        // followed by an empty select of the table and one row per column holding
                        // only its position and name. SQL Server reports the actual transaction
                        // count.
                        Select(new SqliteCommand("select 0", c), r, 0xFD);
                        Select(new SqliteCommand("select * from [" + t + "] limit 0", c), r, 0xFD);
                        Select(new SqliteCommand("select cid, name, null, null from pragma_table_info('" + t + "')", c), r, 0xFD);
                    }
                    else
                    {
                        Batch(c, sql, ps, r, proc ? (byte)0xFF : (byte)0xFD);
                    }
                }
                else
                {
                    // Message types other than SQL batch, RPC and bulk load are refused with an
                    // error.
                    throw new NotSupportedException("TDS message type " + type);
                }
                if (proc)
                {
                    r.W.Write((byte)0x79);
                    r.W.Write(0);
                }
                r.Done(0, 0, 0, final);
            }
            catch (Exception ex)
            {
                // Every error is sent as number 50000 with one fixed severity, carrying SQLite's
                // message after its first line. SQL Server instead sends its own error numbers and
                // severities.
                r.Error(ex is SqliteException ? ex.Message.Substring(ex.Message.IndexOf('\n') + 1).Trim() : ex.Message);
                r.Done(2, 0, 0, final);
            }
            return next;
        }

        static string Name(string s)
        {
            return s.Trim().Substring(s.Trim().LastIndexOf('.') + 1).Trim('[', ']', '"');
        }

        static string Rpc(byte[] m, int p, Dictionary<string, object> ps)
        {
            // The procedure name or ID is skipped. The first parameter is run as SQL, the second
            // (the declaration list) is ignored and the rest are bound by name, so every RPC is
            // treated as sp_executesql regardless of which procedure was named.
            int nl = BitConverter.ToUInt16(m, p);
            p += nl == 0xFFFF ? 6 : 4 + nl * 2;
            string sql = null;
            for (int i = 0; p < m.Length; i++)
            {
                int k = m[p];
                string name = Encoding.Unicode.GetString(m, p + 1, k * 2).ToLowerInvariant();
                p += 2 + k * 2;
                object v = Value(m, ref p, TypeInfo(m, ref p));
                if (i == 0)
                {
                    sql = (string)v;
                }
                else if (i > 1)
                {
                    ps[name] = v;
                }
            }
            return sql;
        }

        static void Load(SqliteConnection c, byte[] m, Reply r, string table)
        {
            // Bulk rows are inserted one INSERT at a time inside one SQLite transaction. Only the
            // table name is used from the preceding insert bulk command, so its column list and
            // options are ignored, whereas SQL Server applies them.
            if (table == null || m[0] != 0x81)
            {
                throw new InvalidOperationException("BULK LOAD without insert bulk");
            }
            int p = 3, n = BitConverter.ToUInt16(m, 1), count = 0;
            var types = new Ti[n];
            var cols = new string[n];
            var names = new string[n];
            for (int i = 0; i < n; i++)
            {
                p += 6;
                types[i] = TypeInfo(m, ref p);
                cols[i] = "[" + Encoding.Unicode.GetString(m, p + 1, m[p] * 2) + "]";
                names[i] = "@p" + i;
                p += 1 + m[p] * 2;
            }
            using (SqliteTransaction tx = c.BeginTransaction())
            using (var cmd = new SqliteCommand("insert into [" + table + "] (" + string.Join(",", cols) + ") values (" + string.Join(",", names) + ")", c, tx))
            {
                for (; m[p] == 0xD1; count++)
                {
                    p++;
                    cmd.Parameters.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        cmd.Parameters.Add(new SqliteParameter(names[i], Value(m, ref p, types[i])));
                    }
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            r.Done(0x11, 0xC3, count, 0xFD);
        }

        static void Batch(SqliteConnection c, string sql, Dictionary<string, object> ps, Reply r, byte done)
        {
            foreach (List<Tok> s in TSql.Split(TSql.Lex(sql)))
            {
                Exec(c, s, ps, r, done);
            }
        }

        static void Exec(SqliteConnection c, List<Tok> s, Dictionary<string, object> ps, Reply r, byte done)
        {
            string w = s[0].L;
            if (w == "if")
            {
                int body = TSql.IfBody(s), at = s[1].L == "not" ? 2 : 1;
                if (body < 0 || body == s.Count)
                {
                    throw new NotSupportedException("if without exists (...) statement");
                }
                using (SqliteCommand cmd = Cmd(c, "select " + TSql.Translate(s.GetRange(at, body - at)), ps))
                {
                    if ((Convert.ToInt64(cmd.ExecuteScalar()) != 0) == (at == 1))
                    {
                        Exec(c, s.GetRange(body, s.Count - body), ps, r, done);
                    }
                }
                return;
            }
            using (SqliteCommand cmd = Cmd(c, TSql.Translate(s), ps))
            {
                if (w == "select")
                {
                    Select(cmd, r, done);
                }
                else
                {
                    int n = cmd.ExecuteNonQuery(), code = w == "insert" ? 0xC3 : w == "delete" ? 0xC4 : w == "update" ? 0xC5 : 0;
                    r.Done(code != 0 ? 0x11 : 0x01, code, code != 0 ? n : 0, done);
                }
            }
        }

        static SqliteCommand Cmd(SqliteConnection c, string sql, Dictionary<string, object> ps)
        {
            var cmd = new SqliteCommand(sql, c);
            foreach (KeyValuePair<string, object> kv in ps)
            {
                cmd.Parameters.Add(new SqliteParameter(kv.Key, kv.Value));
            }
            return cmd;
        }

        // One result set: COLMETADATA, ROWs, DONE; each column's type from its declared type, else from its first value.
        static void Select(SqliteCommand cmd, Reply r, byte done)
        {
            var rows = new List<object[]>();
            string[] names, decl;
            using (SqliteDataReader rd = cmd.ExecuteReader())
            {
                bool any = rd.Read();
                names = new string[rd.FieldCount];
                decl = new string[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = rd.GetName(i);
                    decl[i] = rd.GetDataTypeName(i).ToLowerInvariant();
                }
                for (; any; any = rd.Read())
                {
                    var row = new object[names.Length];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            var kind = new char[names.Length];
            BinaryWriter w = r.W;
            w.Write((byte)0x81);
            w.Write((ushort)kind.Length);
            for (int i = 0; i < kind.Length; i++)
            {
                object v = null;
                bool big = false;
                foreach (object[] row in rows)
                {
                    v = v ?? row[i];
                    big |= row[i] is long && ((long)row[i] > int.MaxValue || (long)row[i] < int.MinValue);
                }
                kind[i] = Kind(decl[i], v);
                kind[i] = kind[i] == 'I' && big ? 'L' : kind[i];
                w.Write(0);
                w.Write((ushort)1);
                w.Write(kind[i] == 'I' || kind[i] == 'L' ? (byte)0x26 : kind[i] == 'F' ? (byte)0x6D : kind[i] == 'B' ? (byte)0x68 : kind[i] == 'D' ? (byte)0x6F : kind[i] == 'X' ? (byte)0xA5 : (byte)0xE7);
                if (kind[i] == 'X' || kind[i] == 'S')
                {
                    w.Write((ushort)0xFFFF);
                }
                else
                {
                    w.Write(kind[i] == 'I' ? (byte)4 : kind[i] == 'B' ? (byte)1 : (byte)8);
                }
                if (kind[i] == 'S')
                {
                    w.Write(new byte[] { 9, 4, 0xD0, 0, 0x34 });
                }
                r.BVar(names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kind.Length; i++)
                {
                    Write(w, kind[i], row[i]);
                }
            }
            r.Done(0x11, 0xC1, rows.Count, done);
        }

        static char Kind(string d, object v)
        {
            if (d.Contains("int"))
            {
                return 'I';
            }
            if (d.StartsWith("float") || d.StartsWith("real") || d.StartsWith("dec") || d.StartsWith("num") || d.Contains("money"))
            {
                return 'F';
            }
            if (d == "bit")
            {
                return 'B';
            }
            if (d.Contains("date"))
            {
                return 'D';
            }
            if (d.Contains("binary") || d == "image")
            {
                return 'X';
            }
            if (d.Contains("char") || d.Contains("text"))
            {
                return 'S';
            }
            return v is long || v is int ? 'I' : v is double ? 'F' : v is byte[] ? 'X' : 'S';
        }

        static void Write(BinaryWriter w, char k, object v)
        {
            if (k == 'X' || k == 'S')
            {
                if (v == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] b = k == 'X' && v is byte[] ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                w.Write((ulong)b.Length);
                if (b.Length > 0)
                {
                    w.Write(b.Length);
                    w.Write(b);
                }
                w.Write(0);
            }
            else if (v == null)
            {
                w.Write((byte)0);
            }
            else if (k == 'I')
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(v, Inv));
            }
            else if (k == 'L')
            {
                w.Write((byte)8);
                w.Write(Convert.ToInt64(v, Inv));
            }
            else if (k == 'F')
            {
                w.Write((byte)8);
                w.Write(Convert.ToDouble(v, Inv));
            }
            else if (k == 'B')
            {
                w.Write((byte)1);
                w.Write(Convert.ToBoolean(v, Inv) ? (byte)1 : (byte)0);
            }
            else
            {
                DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, Inv), Inv);
                long t = (long)Math.Round(d.TimeOfDay.Ticks * 3e-5);
                w.Write((byte)8);
                w.Write((d.Date - Base).Days + (t >= 25920000 ? 1 : 0));
                w.Write((uint)(t % 25920000));
            }
        }

        sealed class Ti
        {
            public byte T;
            public int Len;
            public byte Scale;
        }

        static Ti TypeInfo(byte[] m, ref int p)
        {
            var t = new Ti { T = m[p++] };
            if (t.T == 0x26 || t.T == 0x6D || t.T == 0x68 || t.T == 0x6F)
            {
                t.Len = m[p++];
            }
            else if (t.T == 0x6A || t.T == 0x6C)
            {
                t.Scale = m[p + 2];
                p += 3;
            }
            else if (t.T == 0xE7 || t.T == 0xA5)
            {
                t.Len = BitConverter.ToUInt16(m, p);
                p += t.T == 0xE7 ? 7 : 2;
            }
            else if (t.T == 0x63)
            {
                p += 9;
            }
            else
            {
                throw new NotSupportedException("TDS type 0x" + t.T.ToString("X2"));
            }
            return t;
        }

        // A parameter or bulk value as SQLite stores it: long, double, string (dates as text), byte[] or DBNull.
        static object Value(byte[] m, ref int p, Ti t)
        {
            if (t.T == 0xE7 || t.T == 0xA5 || t.T == 0x63)
            {
                byte[] b = null;
                if (t.Len == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(m, p);
                    p += 8;
                    if (total != ulong.MaxValue)
                    {
                        var ms = new MemoryStream();
                        for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n)
                        {
                            p += 4;
                            ms.Write(m, p, n);
                        }
                        p += 4;
                        b = ms.ToArray();
                    }
                }
                else
                {
                    int n = t.T == 0x63 ? BitConverter.ToInt32(m, p) : BitConverter.ToUInt16(m, p);
                    p += t.T == 0x63 ? 4 : 2;
                    if (n != -1 && n != 0xFFFF)
                    {
                        b = new byte[n];
                        Buffer.BlockCopy(m, p, b, 0, n);
                        p += n;
                    }
                }
                return b == null ? DBNull.Value : t.T == 0xA5 ? (object)b : Encoding.Unicode.GetString(b);
            }
            int len = m[p++], at = p;
            p += len;
            if (len == 0)
            {
                return DBNull.Value;
            }
            if (t.T == 0x26)
            {
                return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
            }
            if (t.T == 0x6D)
            {
                return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
            }
            if (t.T == 0x68)
            {
                return (long)m[at];
            }
            if (t.T == 0x6F)
            {
                return Text(Base.AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) / 0.3)));
            }
            // Decimal and numeric values become double, so digits beyond double precision are
            // lost, whereas SQL Server keeps them exact.
            return (double)new decimal(BitConverter.ToInt32(m, at + 1), len > 5 ? BitConverter.ToInt32(m, at + 5) : 0, len > 9 ? BitConverter.ToInt32(m, at + 9) : 0, m[at] == 0, t.Scale);
        }

        internal static string Text(DateTime d)
        {
            return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", Inv);
        }

        // getdate(): now, to SQL Server's datetime precision (1/300 s) and kept as text like a DATETIMN parameter.
        internal static string Now()
        {
            DateTime d = DateTime.Now;
            return Text(d.Date.AddMilliseconds(Math.Round(Math.Round(d.TimeOfDay.Ticks * 3e-5) / 0.3)));
        }
    }

    sealed class Reply
    {
        readonly MemoryStream ms = new MemoryStream();
        public readonly BinaryWriter W;

        public Reply()
        {
            W = new BinaryWriter(ms);
        }

        public void BVar(string s)
        {
            W.Write((byte)s.Length);
            W.Write(Encoding.Unicode.GetBytes(s));
        }

        public void Token(byte token, Reply body)
        {
            byte[] b = body.ms.ToArray();
            W.Write(token);
            W.Write((ushort)b.Length);
            W.Write(b);
        }

        // DONE (0xFD), DONEINPROC (0xFF) or DONEPROC (0xFE); status 0x01 more, 0x02 error, 0x10 count, 0x20 attention.
        public void Done(int status, int cmd, long count, byte token)
        {
            W.Write(token);
            W.Write((ushort)status);
            W.Write((ushort)cmd);
            W.Write(count);
        }

        public void Error(string message)
        {
            var e = new Reply();
            e.W.Write(50000);
            e.W.Write(new byte[] { 1, 16 });
            e.W.Write((ushort)message.Length);
            e.W.Write(Encoding.Unicode.GetBytes(message));
            e.BVar("SqlServer");
            e.BVar("");
            e.W.Write(1);
            Token(0xAA, e);
        }

        public void Send(Stream s)
        {
            byte[] b = ms.ToArray();
            for (int o = 0, id = 1; o < b.Length; o += 4088, id++)
            {
                int n = Math.Min(4088, b.Length - o);
                s.Write(new byte[] { 4, (byte)(o + n == b.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
                s.Write(b, o, n);
            }
        }
    }
}
