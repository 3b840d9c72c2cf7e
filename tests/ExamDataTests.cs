/*
 * Checks the update page's exam-data actions (paper list, student list, test results and upload
 * finishing) by inserting papers and answer sheets into the current, _HISTORY and _DELETE tables,
 * calling the action and parsing its JSON reply. Json turns the reply into XML through the
 * framework's JSON reader and checks success before handing back the data element, and Fields
 * flattens chosen children into a "|"-joined string for comparison. Gzipped paper and result files
 * written under Data are tracked in files and deleted in Dispose, which xUnit calls after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

[Collection("site")]
public class ExamDataTests : IDisposable
{
    const string Page = "/plugin/update.aspx?action=", T = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Three days before today at 09:00; timestamps are built from it and formatted with T to match
    /// the reply's strings.
    /// </summary>
    static readonly DateTime Day = DateTime.Today.AddDays(-3).AddHours(9);
    readonly SiteFixture site;
    readonly List<string> files = new List<string>();

    public ExamDataTests(SiteFixture site)
    {
        this.site = site;
    }

    public void Dispose()
    {
        files.ForEach(File.Delete);
    }

    [Fact]
    public void GetPaperListListsPapersWithAnswersUntilFinishPaperUpload()
    {
        // The customer number is replaced so the list's second field is CUST4 whatever row was
        // there before.
        site.Sql("delete from CONFIG where NAME='CustomerNumber'");
        site.Sql("insert into CONFIG (NAME,VALUE) values ('CustomerNumber',@v)", ("v", "CUST4"));
        Paper("", 4001, "<PAPER/>", 100, 0, 0);
        site.Sql("insert into TESTARRANGE (PAPERID,TESTBEGINTIME,TESTENDTIME) values (4001,@b,@e)", ("b", Day), ("e", Day.AddHours(1)));
        site.Sql("insert into TESTARRANGE (PAPERID,TESTBEGINTIME,TESTENDTIME) values (4001,@b,@e)", ("b", Day.AddDays(-1)), ("e", Day.AddHours(-20)));
        Sheet("", 4001, "stu4a", 80, Day);
        Paper("_DELETE", 4002, null, 50, 1);
        Sheet("_DELETE", 4002, "stu4a", 40, Day);
        Paper("", 4003, "<PAPER/>", 10, 0, -1);
        Sheet("", 4003, "stu4a", 5, Day);
        Paper("", 4004, "<PAPER/>", 10, 0, 0);
        Paper("", 4007, "<PAPER/>", 10);
        Sheet("", 4007, "stu4a", 5, Day);
        Dictionary<string, string> list = PaperList();
        // With two arrangements the begin is the earliest begin (Day minus one day) and the end
        // the latest end (Day plus one hour).
        Assert.Equal("PSN4001|CUST4|" + Day.AddDays(-1).ToString(T) + "|" + Day.AddHours(1).ToString(T) + "|0|100", list["4001"]);
        // The deleted paper has no arrangement or setting; its begin and end are both expected as
        // Day, with test mode 1 and full score 50.
        Assert.Equal("PSN4002|CUST4|" + Day.ToString(T) + "|" + Day.ToString(T) + "|1|50", list["4002"]);
        // 4003 has test mode -1 and 4004 has no answer sheet; neither is expected in the list.
        Assert.False(list.ContainsKey("4003") || list.ContainsKey("4004"));
        Assert.EndsWith("|0|10", list["4007"]);
        Finish(4001, "PSN4001");
        // After FinishPaperUpload an upload record holds the sn and the two counts from the query,
        // and the paper leaves the list.
        Assert.Equal("PSN4001|1|3", string.Join("|", site.Rows("select PAPERSN,STUDENTCOUNT,STUDENTPROBLEMCOUNT from PAPERANALYSEUPLOADRECORD where PAPERID=4001").Rows[0].ItemArray));
        Assert.False(PaperList().ContainsKey("4001"));
    }

    [Fact]
    public void UploadRecordWithoutSnIsDroppedAndANewerAnswerListsAgain()
    {
        Paper("_DELETE", 4005, null, 20);
        Sheet("_DELETE", 4005, "stu4a", 10, Day);
        Paper("", 4006, "<PAPER/>", 20, 0, 0);
        Sheet("", 4006, "stu4a", 10, Day);
        // 4006 is finished with an empty sn.
        Finish(4005, "PSN4005");
        Finish(4006, "");
        // 4005 leaves the list but 4006 stays, and no upload record is kept for it.
        Assert.Equal(new[] { false, true }, new[] { "4005", "4006" }.Select(PaperList().ContainsKey));
        Assert.Equal(0, Convert.ToInt32(site.Scalar("select count(*) from PAPERANALYSEUPLOADRECORD where PAPERID=4006")));
        // An answer dated a day after the upload puts 4005 back in the list.
        Sheet("_DELETE", 4005, "stu4b", 10, DateTime.Now.AddDays(1));
        Assert.True(PaperList().ContainsKey("4005"));
    }

    [Fact]
    public void GetPaperStudentListGivesEachStudentOnceWithTheBestScore()
    {
        Paper("", 4010, Xml(P(4011, 5)), 100, 0, 0);
        // Each tuple is (table suffix, user, score); the submit time is Day plus score minutes.
        foreach (var (table, user, score) in new[] { ("", "a", 60), ("_HISTORY", "a", 80), ("_DELETE", "a", 70), ("", "b", 50), ("_HISTORY", "b", 40), ("_DELETE", "b", 90), ("_HISTORY", "c", 30), ("_DELETE", "d", 20) })
        {
            Sheet(table, 4010, "stu4" + user, score, Day.AddMinutes(score));
        }
        // The first entry is the sn; then each student once with the best of their three tables: a
        // max(60,80,70)=80, b max(50,40,90)=90, c history only 30, d deleted only 20.
        Assert.Equal(new[] { "PSN4010", "stu4a|80", "stu4b|90", "stu4c|30", "stu4d|20" }, Students(4010));
    }

    [Fact]
    public void GetTestResultsScoresEachProblemOfASharedPaper()
    {
        // The GROUP element has no MARK and is not expected as a result row; 4021 and 4022 carry
        // marks 5 and 10.
        Paper("", 4020, Xml("<P PID=\"4020\" GROUP=\"1\"><MAIN>g</MAIN></P>", P(4021, 5), P(4022, 10)), 15, 0, 0);
        Problem(4021, 4022);
        Sheet("", 4020, "stu4e", 13, Day);
        // stu4e's sheet has no RESULTS; the expected rows come from this file, named after paper,
        // student and submit time.
        DataFile("Answers", "4020_stu4e_" + Day.ToString("yyyyMMddHHmmss") + ".gresults", R((4021, 3), (4022, 10)));
        Sheet("", 4020, "stu4f", 0, Day);
        Sheet("", 4020, "stu4j", 1, Day, "{\"4021\":1}");
        Assert.Equal(new[] { Row(4021, 5, 3), Row(4022, 10, 10) }, Results(4020, "stu4e"));
        // stu4f has neither results nor a file, and stu4j's results are not PRESULT XML; both are
        // expected to give no rows.
        Assert.Empty(Results(4020, "stu4f"));
        Assert.Empty(Results(4020, "stu4j"));
    }

    [Fact]
    public void GetTestResultsReadsThePrivatePaperOfTheBestAnswer()
    {
        // Test mode 1 here, and each sheet carries its own gzipped private paper.
        Paper("", 4030, Xml(P(4031, 5), P(4032, 5), P(4033, 5)), 15, 0, 1);
        Problem(4031, 4032);
        site.Sql("insert into USERINFO (USERID,NAME,PWD) values (4030,'stu4g','x')");
        Sheet("", 4030, "stu4g", 4, Day, R((4032, 4)), Xml(P(4032, 5)));
        Sheet("", 4030, "stu4h", 1, Day, R((4031, 1)), Xml(P(4031, 5)));
        Sheet("_HISTORY", 4030, "stu4h", 7, Day.AddHours(-1), R((4031, 2), (4033, 5)), Xml(P(4031, 2), P(4033, 5)));
        Assert.Equal(new[] { Row(4032, 5, 4) }, Results(4030, "stu4g"));
        // stu4h's best sheet is the history one with score 7, so its private paper's mark 2
        // replaces the shared 5; 4033 has no PROBLEM row, so its SN and hash are both expected as
        // the MD5 hex of its MAIN text m4033.
        Assert.Equal(new[] { Row(4031, 2, 2), Hex("m4033") + "|" + Hex("m4033") + "|5|5" }, Results(4030, "stu4h"));
    }

    [Fact]
    public void DeletedPaperIsReadFromItsDataFiles()
    {
        // The deleted row has no PROBLEMS, so the paper comes from Data/Papers/4040.gpaper and the
        // answers from a file named without a submit time.
        Paper("_DELETE", 4040, null, 5);
        Problem(4041);
        DataFile("Papers", "4040.gpaper", Xml(P(4041, 5)));
        Sheet("_DELETE", 4040, "stu4i", 4, Day);
        DataFile("Answers", "4040_stu4i.gresults", R((4041, 4)));
        Assert.Equal(new[] { Row(4041, 5, 4) }, Results(4040, "stu4i"));
        Assert.Equal(new[] { "PSN4040", "stu4i|4" }, Students(4040));
        // 4045 keeps its problems in the row and its results in the sheet, so no files are needed.
        Paper("_DELETE", 4045, Xml(P(4046, 5)), 5);
        Problem(4046);
        Sheet("_DELETE", 4045, "stu4k", 3, Day, R((4046, 3)));
        Assert.Equal(new[] { Row(4046, 5, 3) }, Results(4045, "stu4k"));
    }

    /// <summary>
    /// Inserts into PAPER plus the suffix with SN and PAPERSN both PSN+id; a TESTSETTING row is
    /// added only when mode is given.
    /// </summary>
    void Paper(string table, int id, string problems, double total, int hide = 0, int? mode = null)
    {
        site.Sql("insert into PAPER" + table + " (PAPERID,SN,PAPERSN,LASTUPDATED,PROBLEMS,HIDEFLAG,TOTALSCORE) values (@id,@sn,@sn,@d,@x,@h,@t)",
            ("id", id), ("sn", "PSN" + id), ("d", Day), ("x", problems), ("h", hide), ("t", total));
        if (mode != null)
        {
            site.Sql("insert into TESTSETTING (PAPERID,TESTMODE) values (@id,@m)", ("id", id), ("m", mode));
        }
    }

    void Sheet(string table, int id, string user, double score, DateTime date, string results = null, string own = null)
    {
        // own is gzipped into PRIVATEPAPER; null leaves that column null.
        site.Sql("insert into ANSWERSHEET" + table + " (PAPERID,STUDENTID,SCORE,DATESUBMITTED,RESULTS,PRIVATEPAPER) values (@id,@u,@s,@d,@r,@pp)",
            ("id", id), ("u", user), ("s", score), ("d", date), ("r", results), ("pp", own == null ? null : Gz(own)));
    }

    void Problem(params int[] ids)
    {
        foreach (int id in ids)
        {
            // Every problem gets course 4000, SN "SN"+id and the raw MD5 of "h"+id as HASH, which
            // Row expects back as hex.
            site.Sql("insert into PROBLEM (PROBLEMID,COURSEID,SN,HASH) values (@id,4000,@sn,@h)", ("id", id), ("sn", "SN" + id), ("h", Md5("h" + id)));
        }
    }

    void DataFile(string folder, string name, string text)
    {
        string dir = Path.Combine(site.Repo, "Data", folder);
        Directory.CreateDirectory(dir);
        // The path is recorded before writing, so Dispose deletes it even if the write throws.
        files.Add(Path.Combine(dir, name));
        File.WriteAllBytes(files.Last(), Gz(text));
    }

    void Finish(int id, string sn)
    {
        // Every call reports studentcount 1 and problemcount 3; the reply must name the paper id.
        Assert.Contains("paperid:" + id, site.Get(Page + "FinishPaperUpload&paperid=" + id + "&papersn=" + sn + "&studentcount=1&problemcount=3").Body);
    }

    Dictionary<string, string> PaperList()
    {
        // Keys are paper ids; a duplicate id in the reply would make ToDictionary throw.
        return Json(Page + "GetPaperList").Elements().ToDictionary(p => p.Element("paperid").Value, p => Fields(p, "sn", "customernumber", "testbegintime", "testendtime", "testmode", "fullscore"));
    }

    IEnumerable<string> Students(int id)
    {
        XElement data = Json(Page + "GetPaperStudentList&paperid=" + id);
        // data.Parent is the whole reply, whose sn field sits beside data; students are sorted so
        // the reply's order does not matter.
        return new[] { data.Parent.Element("sn").Value }.Concat(data.Elements().Select(s => Fields(s, "UserName", "MaxScore")).OrderBy(s => s));
    }

    IEnumerable<string> Results(int id, string user)
    {
        return Json(Page + "GetTestResults&paperid=" + id + "&studentname=" + user).Elements().Select(r => Fields(r, "ProblemSN", "ProblemHash", "FullScore", "GetScore")).ToList();
    }

    XElement Json(string path)
    {
        string body = site.Get(path).Body;
        Assert.StartsWith("{", body);
        // The JSON reader maps each key to an element of that name and each array entry to an item
        // element, so Elements() on data yields the records.
        XElement j = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(body), XmlDictionaryReaderQuotas.Max));
        Assert.Equal("true", j.Element("success").Value);
        return j.Element("data");
    }

    static string Fields(XElement e, params string[] names)
    {
        // A missing field gives a null element and a NullReferenceException, failing the test.
        return string.Join("|", names.Select(n => e.Element(n).Value));
    }

    static string Row(int id, int full, int get)
    {
        return "SN" + id + "|" + Hex("h" + id) + "|" + full + "|" + get;
    }

    static string P(int id, double mark)
    {
        return "<P PID=\"" + id + "\" MARK=\"" + mark + "\"><MAIN>m" + id + "</MAIN></P>";
    }

    static string Xml(params string[] problems)
    {
        return "<PAPER>" + string.Concat(problems) + "</PAPER>";
    }

    static string R(params (int Id, int Score)[] rs)
    {
        return "<PRESULT>" + string.Concat(rs.Select(r => "<PR PID=\"" + r.Id + "\"><RESULT SCORE=\"" + r.Score + "\" SCORED=\"1\"/></PR>")) + "</PRESULT>";
    }

    static byte[] Md5(string text)
    {
        return MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    static string Hex(string text)
    {
        // BitConverter writes uppercase pairs joined by '-', which are removed to give 32 hex
        // characters.
        return BitConverter.ToString(Md5(text)).Replace("-", "");
    }

    static byte[] Gz(string text)
    {
        MemoryStream ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark; disposing the writer closes the
        // GZipStream, which writes its final block before ToArray.
        using (StreamWriter w = new StreamWriter(new GZipStream(ms, CompressionMode.Compress), new UTF8Encoding(false)))
        {
            w.Write(text);
        }
        return ms.ToArray();
    }
}
