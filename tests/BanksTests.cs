/*
 * Runs the update page's bank jobs against the xUnit "site" collection fixture: each test seeds
 * rows through site.Sql or site.Exec, calls an action over HTTP and reads the tables back to check
 * the outcome. The HandleOldCourse job reads its cloud list from banks.bin, so the helper at the
 * end writes a test list into that file for one request and restores the shipped bytes afterwards.
 * Course, Cloud and Pairs build the seed rows, the JSON entries and the compact "a:b" strings the
 * assertions compare.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[Collection("site")]
public class BanksTests
{
    readonly SiteFixture site;

    public BanksTests(SiteFixture site)
    {
        this.site = site;
    }

    [Fact]
    public void HandleBanksNumbersRevisionsWithinEachCode()
    {
        DateTime day = new DateTime(2024, 3, 1);
        // Each row is (code, days after day for LASTUPDATED, DELETEFLAG); every row starts at
        // REVISION 9, so a row the job leaves alone stays visible.
        var rows = new (string Code, int Days, object Deleted)[] { ("7001B", 3, null), ("7001A", 1, 0), ("7001C", 2, null), ("7002A", 5, null), ("7001X", 0, 1) };
        foreach (var r in rows)
        {
            site.Exec("NatureBanks", "insert into COURSE_LIST(NAME,COURSECODE,LASTUPDATED,REVISION,DELETEFLAG) values(@name,@code,@updated,9,@deleted)",
                new (string, object)[] { ("name", "Bank i7 " + r.Code), ("code", r.Code), ("updated", day.AddDays(r.Days)), ("deleted", r.Deleted) }, c => c.ExecuteNonQuery());
        }

        Assert.Equal(200, site.Get("/plugin/update.aspx?action=HandleBanks").Status);

        DataTable table = site.Exec("NatureBanks", "select COURSECODE,REVISION from COURSE_LIST where COURSECODE like '700%'", new (string, object)[0], c =>
        {
            DataTable t = new DataTable();
            t.Load(c.ExecuteReader());
            return t;
        });
        // Rows sharing the 7001 prefix are expected to be numbered by LASTUPDATED: A (+1 day) gets
        // 0, C (+2) gets 1, B (+3) gets 2; 7002A alone gets 0, and 7001X, with DELETEFLAG 1, keeps
        // its 9.
        foreach (var (code, revision) in new[] { ("7001A", 0), ("7001C", 1), ("7001B", 2), ("7002A", 0), ("7001X", 9) })
        {
            // table.Select filters the loaded rows by code, and [0] needs at least one row per
            // code from the like '700%' query.
            Assert.Equal(revision, Convert.ToInt32(table.Select("COURSECODE='" + code + "'")[0]["REVISION"]));
        }
    }

    [Fact]
    public void HandleOldCourseReportsNewerBanksAndMovesUsersToTheNewestCourse()
    {
        // Two local courses share the 7201 prefix at revisions 1 and 2, and the cloud entry
        // carries 7201003 at revision 3, so the job is expected to report it as updatable.
        Course(7201, "Course i7 old", "7201001", 1);
        Course(7202, "Course i7 new", "7201002", 2);
        site.Sql("insert into COURSESUSERS(COURSEID,USERID) values(7201,7001),(7201,7002),(7202,7002)");
        site.Sql("insert into COURSESGROUPS(COURSEID,GROUPID) values(7201,7001),(7201,7002),(7202,7002)");
        site.Sql("insert into PAPERCOURSE(PAPERID,COURSEID) values(7001,7201),(7002,7201),(7002,7202)");

        string body = HandleOldCourse("[" + Cloud("Bank i7 newer", "7201003", 3, "SN7201003", "2024-03-01 00:00:00") + "]");

        Assert.Contains("题库7201003可更新！版本：3", body);
        // Course 7202 is the newest local course: user 7001, only on 7201, is moved there, while
        // user 7002, already on 7202, keeps its 7201 row too; groups follow the same pattern.
        Assert.Equal("7001:7202,7002:7201,7002:7202", Pairs("select USERID,COURSEID from COURSESUSERS where COURSEID in (7201,7202) order by USERID,COURSEID"));
        Assert.Equal("7001:7202,7002:7201,7002:7202", Pairs("select GROUPID,COURSEID from COURSESGROUPS where COURSEID in (7201,7202) order by GROUPID,COURSEID"));
        // Papers, unlike users and groups, end up only on 7202: paper 7002 loses its 7201 row
        // instead of keeping it.
        Assert.Equal("7001:7202,7002:7202", Pairs("select PAPERID,COURSEID from PAPERCOURSE where COURSEID in (7201,7202) order by PAPERID"));
        // COURSE_MAP is expected to hold exactly one old-to-new pair for these two courses.
        Assert.Equal("7201:7202", Pairs("select OLDCOURSEID,NEWCOURSEID from COURSE_MAP where OLDCOURSEID in (7201,7202) or NEWCOURSEID in (7201,7202)"));
    }

    // Names match: within three days of the cloud's maxUpdated the course takes code, revision and SN (and is then up to date), else the code alone.
    [Theory]
    [InlineData(7301, 2.5, "7301001", 2, "SN7301")]
    [InlineData(7302, 3.5, "7302001", 0, "LOCAL")]
    public void HandleOldCourseRenamesACourseOfTheSameName(int id, double days, string code, int revision, string sn)
    {
        // The two PROBLEM rows sit days and nine days before this time; with days 2.5 the newer
        // one falls inside three days, with 3.5 neither does.
        DateTime maxUpdated = new DateTime(2024, 3, 10, 8, 0, 0);
        Course(id, "Course i7 " + id, "", 0);
        site.Sql("update COURSE set SN='LOCAL' where COURSEID=@id", ("id", id));
        site.Sql("insert into CONTENT(CONTENTID,COURSEID,LEVEL) values(@id,@id,0)", ("id", id));
        site.Sql("insert into PROBLEM(PROBLEMID,COURSEID,PARENTID,LASTUPDATED) values(@id,@id,0,@updated)", ("id", id), ("updated", maxUpdated.AddDays(-days)));
        site.Sql("insert into PROBLEM(PROBLEMID,COURSEID,PARENTID,LASTUPDATED) values(@id,@id,0,@updated)", ("id", id + 100), ("updated", maxUpdated.AddDays(-9)));
        site.Sql("insert into PROBLEMSCONTENTS(PROBLEMID,CONTENTID) values(@id,@id),(@id+100,@id)", ("id", id));
        // The page's first pass reads the cached course list: a run over the shipped empty list reloads it with this course.
        site.Get("/plugin/update.aspx?action=HandleOldCourse");

        // The first cloud entry has another name but the same code, so only the second, matched by
        // name, is expected to apply; its revision 2 appears in the notice when the course stays
        // at 0.
        string body = HandleOldCourse("[" + Cloud("Course i7 other", code, 1, "SNX", "2024-01-01 00:00:00") + ","
            + Cloud("Course i7 " + id, code, 2, "SN" + id, maxUpdated.ToString("yyyy-MM-dd HH:mm:ss")) + "]");

        DataRow row = site.Rows("select COURSECODE,REVISION,SN from COURSE where COURSEID=@id", ("id", id)).Rows[0];
        Assert.Equal(code, row["COURSECODE"]);
        Assert.Equal(revision, Convert.ToInt32(row["REVISION"]));
        Assert.Equal(sn, row["SN"]);
        Assert.Equal(revision == 0, body.Contains("题库" + code + "可更新！版本：2"));
    }

    void Course(int id, string name, string code, int revision)
    {
        site.Sql("insert into COURSE(COURSEID,NAME,COURSECODE,REVISION,CREATEID) values(@id,@name,@code,@revision,0)", ("id", id), ("name", name), ("code", code), ("revision", revision));
    }

    /// <summary>
    /// Builds one cloud entry by plain concatenation, so names and codes must not contain quotes or
    /// backslashes; lastupdated is fixed and only maxUpdated varies.
    /// </summary>
    static string Cloud(string name, string code, int revision, string sn, string maxUpdated)
    {
        return "{\"name\":\"" + name + "\",\"coursecode\":\"" + code + "\",\"revision\":" + revision + ",\"sn\":\"" + sn
            + "\",\"lastupdated\":\"2024-03-01 00:00:00\",\"maxUpdated\":\"" + maxUpdated + "\"}";
    }

    string Pairs(string sql)
    {
        // Joins the first two columns of each row as "a:b", comma-separated, in the query's own
        // order.
        return string.Join(",", site.Rows(sql).Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]));
    }

    // Writes banks.bin (GZip of the JSON, bytes 0-9 swapped with 10-19), runs the job, puts the shipped file back.
    string HandleOldCourse(string json)
    {
        string path = Path.Combine(site.Repo, "src", "plugin", "banks", "banks.bin");
        byte[] shipped = File.ReadAllBytes(path);
        MemoryStream ms = new MemoryStream();
        using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
        {
            byte[] text = Encoding.UTF8.GetBytes(json);
            zip.Write(text, 0, text.Length);
        }
        // Disposing the GZipStream wrote its final block and closed ms; ToArray still works on a
        // closed MemoryStream.
        byte[] bin = ms.ToArray();
        for (int i = 0; i < 10; i++)
        {
            (bin[i], bin[i + 10]) = (bin[i + 10], bin[i]);
        }
        // The finally block puts the shipped banks.bin back even when the request or the status
        // check fails, so later tests see the original list.
        try
        {
            File.WriteAllBytes(path, bin);
            var (status, body) = site.Get("/plugin/update.aspx?action=HandleOldCourse");
            Assert.Equal(200, status);
            return body;
        }
        finally
        {
            File.WriteAllBytes(path, shipped);
        }
    }
}
