/*
 * Exercises the update page's maintenance actions as the shared administrator. Each test seeds
 * rows in NatureDB or files under src, calls an action through Action, and reads the outcome back
 * through Value or the file system. Files and folders created through Put or Made are listed in
 * made, and Dispose removes them after every test. Value flattens a result set to one string:
 * columns are joined by "/" and rows by spaces. That way, expectations are short strings such as
 * "5/1 1.5/1".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[Collection("site")]
public class UpdateTests : IDisposable
{
    readonly SiteFixture site;
    readonly string src;
    /// <summary>
    /// Paths created during one test, in the order Made found them: the target itself, then each
    /// missing parent.
    /// </summary>
    readonly List<string> made = new List<string>();

    public UpdateTests(SiteFixture site)
    {
        this.site = site;
        src = Path.Combine(site.Repo, "src");
    }

    public void Dispose()
    {
        // Folders go first and recursively, taking their files with them; the file pass then
        // deletes only files that still exist.
        foreach (string p in made.Where(Directory.Exists))
        {
            Directory.Delete(p, true);
        }
        made.Where(File.Exists).ToList().ForEach(File.Delete);
    }

    // Notes path and the folders missing for it, for Dispose to delete.
    string Made(string path)
    {
        // Walks up until an existing folder is reached, listing the path and each missing
        // ancestor; for src/a/b/f.sql with only src present, that is f.sql, b, then a.
        for (string d = path; !Directory.Exists(d); d = Path.GetDirectoryName(d))
        {
            made.Add(d);
        }
        return path;
    }

    string Put(string rel, string text)
    {
        string path = Made(Path.Combine(src, rel));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    static string Md5(string s)
    {
        // Uppercase hex of the UTF-8 MD5 with the dashes removed, 32 characters.
        return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
    }

    string Value(string sql, params (string, object)[] ps)
    {
        // Null columns render as empty strings, and no rows give "", which IndexPath relies on.
        return string.Join(" ", site.Rows(sql, ps).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)));
    }

    string Config(string name)
    {
        return Value("select VALUE from CONFIG where NAME=@n", ("n", name));
    }

    string Action(string query)
    {
        return site.Get("/plugin/update.aspx?action=" + query).Body;
    }

    [Fact]
    public void UpdateUpgradesRunsScriptsImportsLicencesClearsFilesAndAnswersSqliteErrors()
    {
        // A script naming a missing table makes the update answer with the SQLite error and
        // without the version message; the file is deleted before the real run.
        string bad = Put("plugin/sql/i6bad.sql", "insert into NOSUCHTABLE6 (A) values (1)\nGO\n");
        string body = Action("update");
        Assert.Contains("no such table: NOSUCHTABLE6", body);
        Assert.DoesNotContain("升级到", body);
        File.Delete(bad);
        // Removing these config rows and the COURSE_MAP table lets the next update be seen
        // recreating them.
        site.Sql("delete from CONFIG where NAME in ('ServerPath', 'DBVersion', 'PluginName')\ndrop table COURSE_MAP");
        // L6a exists beforehand with old data, so the licence import must overwrite it as well as
        // add L6b.
        site.Sql("insert into LICENSESTORE values ('L6a', 'old6')");
        // The script splits two inserts with GO lines, one padded with spaces; all five files must
        // be gone after the update.
        string[] gone = { Put("plugin/sql/i6.sql", "insert into CONFIG values ('I6a', 'a')\nGO\ninsert into CONFIG values ('I6b', 'b')\n go \n"),
            Put("plugin/sql/i6.nlc", "<LICENSES><LICENSE ID='L6a'>data6a</LICENSE><LICENSE ID='L6b'>data6b</LICENSE></LICENSES>"),
            Put("Reg/UserReg.aspx", "x"), Put("static/js/jquery/jquery-1.8.3.min.js", "x"), Put("plugin/LoginMELBEMEX.aspx", "x") };
        Assert.Contains("升级到 2.0.15", Action("update"));
        // ServerPath is compared without its trailing slash.
        Assert.Equal(src, Config("ServerPath").TrimEnd('/'));
        Assert.Equal("2.0.15", Config("DBVersion"));
        Assert.Equal("1", Value("select count(*) from sysobjects where name='COURSE_MAP'"));
        Assert.Equal("a b", Value("select VALUE from CONFIG where NAME in ('I6a', 'I6b') order by NAME"));
        Assert.Equal("L6a/data6a L6b/data6b", Value("select * from LICENSESTORE where LICENSEID like 'L6%' order by LICENSEID"));
        Assert.DoesNotContain(gone, File.Exists);
    }

    void Problem(int id, int course, int parent, string main, string subs = "")
    {
        // A null main gives empty DETAILS. PROBLEMHASH starts as H plus the id, so a changed hash
        // shows the action recomputed it.
        string details = main == null ? "" : "<P PID='" + id + "'><MAIN>" + main + "</MAIN>" + subs + "</P>";
        site.Sql("insert into PROBLEM (PROBLEMID, COURSEID, PARENTID, DETAILS, PROBLEMHASH) values (@id, @c, @p, @d, @h)",
            ("id", id), ("c", course), ("p", parent), ("d", details), ("h", "H" + id));
    }

    [Fact]
    public void Update20GivesCourseSnsAndProblemAndGroupHashes()
    {
        site.Sql("insert into COURSE (COURSEID, NAME, SN) values (6000, 'c6000', null), (6001, 'c6001', 'SN6001')");
        Problem(6000, 6000, 0, "m6", "<SUB>a</SUB><SUB>b</SUB>");
        Problem(6010, 6000, 0, "g6");
        Problem(6011, 6000, 6010, "s1");
        Problem(6012, 6000, 6010, "s2");
        Assert.Contains("题库处理完毕", Action("update20"));
        Assert.Matches("^[0-9A-Za-z-]+ SN6001$", Value("select SN from COURSE where COURSEID in (6000, 6001) order by COURSEID"));
        // A plain problem hashes MAIN followed by its SUB texts (m6ab); a group hashes its own
        // MAIN followed by the hashes of 6011 and 6012; a child hashes its MAIN alone.
        string m = Md5("m6ab"), s1 = Md5("s1"), g = Md5("g6" + s1 + Md5("s2"));
        Assert.Equal(m + " " + g + " " + s1, Value("select PROBLEMHASH from PROBLEM where PROBLEMID in (6000, 6010, 6011) order by PROBLEMID"));
        // HASH is binary and must hold the same MD5 bytes that PROBLEMHASH holds as hex, for both
        // the plain problem and the group.
        Assert.Equal(m + g, string.Concat(site.Rows("select HASH from PROBLEM where PROBLEMID in (6000, 6010) order by PROBLEMID").Rows.Cast<DataRow>()
            .Select(r => BitConverter.ToString((byte[])r[0]).Replace("-", ""))));
    }

    [Fact]
    public void UpdateUserinfoHashesPlainPasswordsOnly()
    {
        // One password is plain text and one is already an MD5 hex; only the plain one may be
        // hashed, so kept6 must not be hashed a second time.
        site.Sql("insert into USERINFO values (6000, 'u6000', 'secret6'), (6001, 'u6001', @p)", ("p", Md5("kept6")));
        Assert.Contains("处理完毕", Action("UpdateUserinfo"));
        Assert.Equal(Md5("secret6") + " " + Md5("kept6"), Value("select PWD from USERINFO where USERID in (6000, 6001) order by USERID"));
    }

    // Paper and problems id, id+1; unscored rows; the first student's RESULTS are results (if not null), the others' score 5 and 1.5.
    void Exam(int paper, string results, params int[] users)
    {
        // Paper marks are 5 and 3; full scores the two problems 5 and 1.5, both marked as scored.
        site.Sql("insert into PAPER (PAPERID, NAME, PROBLEMS) values (@p, 'p6', @x)", ("p", paper),
            ("x", string.Format("<PAPER><P PID='{0}' MARK='5'/><P PID='{1}' MARK='3'/></PAPER>", paper, paper + 1)));
        string full = string.Format("<PRESULT><PR PID='{0}'><RESULT SCORE='5' SCORED='1'/></PR><PR PID='{1}'><RESULT SCORE='1.5' SCORED='1'/></PR></PRESULT>", paper, paper + 1);
        foreach (int u in users)
        {
            // ANSWERSHEET.STUDENTID holds the user name s plus the id, while TESTRESULTS uses the
            // numeric id.
            site.Sql("insert into USERINFO values (@u, @n, 'x')\ninsert into ANSWERSHEET (PAPERID, STUDENTID, RESULTS) values (@p, @n, @r)\n"
                + "insert into TESTRESULTS values (@p, @u, @p, null, 0), (@p, @u, @p + 1, null, null)",
                ("u", u), ("n", "s" + u), ("p", paper), ("r", u == users[0] ? results ?? full : full));
        }
    }

    [Fact]
    public void HandleResultsScoresFromResultsAndSkipsStudentWithoutThem()
    {
        Exam(6100, null, 6100);
        Action("HandleResults");
        Assert.Equal("5/1 1.5/1", Value("select SCORE, SCORED from TESTRESULTS where STUDENTUSERID=6100 order by PROBLEMID"));
        // An empty string rather than null, so the first student really has empty RESULTS; the
        // action must report that student and still score 6201.
        Exam(6200, "", 6200, 6201);
        try
        {
            Assert.Contains("处理PaperID：6200，StudentUserID：6200，学生没有答案。", Action("HandleResults"));
            Assert.Equal("5/1 1.5/1", Value("select SCORE, SCORED from TESTRESULTS where STUDENTUSERID=6201 order by PROBLEMID"));
        }
        finally
        {
            // The cleanup runs even when an assert fails, removing the rows built around the empty
            // answer sheet.
            site.Sql("delete from TESTRESULTS where PAPERID=6200");
        }
    }

    // The page's fallback saves IndexPath src/Data\Indexes: src/Data/Indexes under MONO_IOMAP=all.
    string IndexPath()
    {
        string path = Config("IndexPath");
        // Value returns "" when no IndexPath row exists, which selects the fallback folder.
        return (path == "" ? Path.Combine(site.Repo, "Data", "Indexes") : path).Replace('\\', '/');
    }

    void AssertIndex(int course, params int[] problems)
    {
        // Each index line is the PROBLEMHASH, a tab and the problem id, in the order passed to
        // AssertIndex.
        Assert.Equal(problems.Select(p => "H" + p + "\t" + p), File.ReadAllLines(Path.Combine(IndexPath(), "course_" + course + ".idx")));
    }

    [Fact]
    public void RebuildIndexesOfEveryCourseThenOfOneAfresh()
    {
        site.Sql("insert into COURSE (COURSEID, NAME) values (6300, 'i6'), (6301, 'i6')");
        Problem(6300, 6300, 0, null);
        Problem(6301, 6300, 0, null);
        Problem(6302, 6301, 0, null);
        // Registering a child path records whichever Indexes folders did not already exist, so
        // Dispose removes what the rebuild creates there.
        Made(Path.Combine(site.Repo, "Data", "Indexes", "x"));
        Made(Path.Combine(src, "Data", "Indexes", "x"));
        try
        {
            site.Restart(); // the site caches the course list: restart it so that it reads these courses
            Assert.Contains("重建索引完毕", Action("RebuildIndexes&rebuild=true"));
            AssertIndex(6300, 6300, 6301);
            AssertIndex(6301, 6302);
            // Taken before the single-course rebuild, so the check below sees whether that run
            // removed the other course's index.
            string stale = Path.Combine(IndexPath(), "course_6301.idx");
            Assert.Contains("重建索引完毕", Action("RebuildIndexes&rebuild=true&courseID=6300"));
            AssertIndex(6300, 6300, 6301);
            Assert.False(File.Exists(stale));
            // Same check, with IndexPath read again after the rebuild.
            Assert.False(File.Exists(Path.Combine(IndexPath(), "course_6301.idx")));
        }
        finally
        {
            // Removing the row restores the fallback folder for later tests.
            site.Sql("delete from CONFIG where NAME='IndexPath'");
        }
    }
}
