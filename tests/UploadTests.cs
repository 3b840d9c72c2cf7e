/*
 * Tests the update page's actions that push exam data to the bank server and pull problem features
 * back. Seed builds a paper with its problems, features, test setting and answer sheets. The page
 * is then called, and the outcome is read from PAPERANALYSEUPLOADRECORD and PROBLEMSFEATURES. It
 * is also read from the bank folder in the run folder, which holds one .jsonl file per server
 * action. The first constructor inserts the courses every test uses and restarts the site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[Collection("site")]
public class UploadTests
{
    /// <summary>
    /// Static, so it spans every instance xUnit creates for this class; only the first constructor
    /// seeds.
    /// </summary>
    static bool coursesSeeded;
    readonly SiteFixture site;

    public UploadTests(SiteFixture site)
    {
        this.site = site;
        if (!coursesSeeded)
        {
            // The site caches the course list: add this class's courses, then restart it so that it reads them.
            foreach ((int ID, string Code, int CreateID) c in new[] { (5000, "0007A5up", 0), (5200, "0007B5rf", 0), (5250, "0007C5own", 5000), (5300, "0007D5sf", 0) })
            {
                site.Sql("insert into COURSE (COURSEID, NAME, COURSECODE, SN, LOCKED, CREATEID) values (@id, @code, @code, @sn, 0, @by)", ("id", c.ID), ("code", c.Code), ("sn", "C" + c.ID), ("by", c.CreateID));
            }
            site.Restart();
            coursesSeeded = true;
        }
    }

    static byte[] Hash(int problemID)
    {
        using (MD5 md5 = MD5.Create())
        {
            // Hash of "Q" plus the id, the same text as the problem's MAIN; it is stored binary in
            // HASH, and Hex gives the PROBLEMHASH form.
            return md5.ComputeHash(Encoding.UTF8.GetBytes("Q" + problemID));
        }
    }

    static string Hex(int problemID)
    {
        return BitConverter.ToString(Hash(problemID)).Replace("-", "");
    }

    // Problems id+1.. of course id, worth 2, with features 3 and 4 at 0; paper id (SN Pid) answered by students u{id}_{s} scoring scores[s][k].
    void Seed(int id, double[][] scores, bool deleted = false)
    {
        // deleted writes the paper and its sheets to the _DELETE tables and gives it no
        // TESTSETTING row.
        string paper = "<PAPER>", tab = deleted ? "_DELETE" : "";
        // The first student's score count sets how many problems are made; each sheet's results
        // cover only its own array.
        for (int k = 1; k <= scores[0].Length; k++)
        {
            string p = "<P PID=\"" + (id + k) + "\" TYPE=\"1\" MARK=\"2\" GROUP=\"0\"><MAIN>Q" + (id + k) + "</MAIN></P>";
            paper += p;
            site.Sql("insert into PROBLEM (PROBLEMID, COURSEID, PARENTID, SN, HASH, PROBLEMHASH, DETAILS) values (@id, @c, 0, @sn, @hash, @hex, @p)",
                ("id", id + k), ("c", id), ("sn", "S" + (id + k)), ("hash", Hash(id + k)), ("hex", Hex(id + k)), ("p", p));
            site.Sql("insert into PROBLEMSFEATURES (PROBLEMID, FEATUREID, VALUE) values (@id, 3, 0), (@id, 4, 0)", ("id", id + k));
        }
        site.Sql("insert into PAPER" + tab + " (PAPERID, SN, PAPERSN, NAME, PROBLEMS, HIDEFLAG, TOTALSCORE) values (@id, @sn, @sn, @sn, @p, 0, 100)",
            ("id", id), ("sn", "P" + id), ("p", paper + "</PAPER>"));
        if (!deleted)
        {
            site.Sql("insert into TESTSETTING (PAPERID, TESTMODE) values (@id, 0)", ("id", id));
        }
        for (int s = 0; s < scores.Length; s++)
        {
            // Score k goes to problem id+k+1, since Select counts from 0 while problem ids start
            // at id+1.
            string results = string.Concat(scores[s].Select((v, k) => "<PR PID=\"" + (id + k + 1) + "\" TYPE=\"1\"><RESULT SCORE=\"" + v + "\" SCORED=\"1\"/></PR>"));
            // SCORE is the sheet's sum; for example, scores 1 and 2 give 3.
            site.Sql("insert into ANSWERSHEET" + tab + " (PAPERID, STUDENTID, RESULTS, SCORE, DATESUBMITTED) values (@id, @name, @r, @score, @date)",
                ("id", id), ("name", "u" + id + "_" + s), ("r", "<PRESULT>" + results + "</PRESULT>"), ("score", scores[s].Sum()), ("date", new DateTime(2024, 5, 1)));
        }
    }

    string Store(string action)
    {
        // A missing file means that action has not been called yet, read as empty text.
        string file = Path.Combine(site.RunDir, "bank", action + ".jsonl");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    object Record(int paperID, string column)
    {
        // Returns null when no record row exists.
        return site.Scalar("select " + column + " from PAPERANALYSEUPLOADRECORD where PAPERID=@id", ("id", paperID));
    }

    double Feature(int problemID, int featureID)
    {
        return Convert.ToDouble(site.Scalar("select VALUE from PROBLEMSFEATURES where PROBLEMID=@id and FEATUREID=@f", ("id", problemID), ("f", featureID)));
    }

    [Fact]
    public void UploadSendsThePaperToTheBankServerAndRecordsIt()
    {
        Seed(5000, new[] { new double[] { 2, 0 }, new double[] { 1, 2 } });
        Assert.Equal(200, site.Get("/plugin/update.aspx?action=upload&paperID=5000").Status);
        // Two students times two problems gives STUDENTPROBLEMCOUNT 4.
        Assert.Equal("P5000", Record(5000, "PAPERSN"));
        Assert.Equal(2, Convert.ToInt32(Record(5000, "STUDENTCOUNT")));
        Assert.Equal(4, Convert.ToInt32(Record(5000, "STUDENTPROBLEMCOUNT")));
        // Exactly one line of the record log names paper 5000 with its SN.
        Assert.Single(Store("SavePaperAnalyseRecord").Split('\n'), l => l.Contains("\"paperid\":5000,\"sn\":\"P5000\""));
        Assert.Matches("\"UserName\":\"u5000_1\"[^}]*\"CommitTime\":\"[^\"]*2024", Store("SaveExamStudents"));
        // Student 1 scored 1 of 2 marks on problem 5001; the course fields come from course 5000's
        // seeded SN and code.
        Assert.Contains("{\"PaperSN\":\"P5000\",\"UserName\":\"u5000_1\",\"ProblemSN\":\"S5001\",\"ProblemHash\":\"" + Hex(5001)
            + "\",\"BasicType\":\"1\",\"CourseSN\":\"C5000\",\"CourseCode\":\"0007A5up\",\"FullScore\":\"2\",\"GetScore\":\"1\"}", Store("SaveExamResults"));
    }

    [Fact]
    public void UploadInTestModeTakesEachStudentsOwnProblemsAndSkipsResultsThatAreNotXml()
    {
        Seed(5400, new[] { new double[] { 2, 2 }, new double[] { 1, 1 }, new double[] { 0, 0 } });
        // Test mode, plus a USERINFO row for u5400_0 only.
        site.Sql("update TESTSETTING set TESTMODE=1 where PAPERID=5400\ninsert into USERINFO (USERID, NAME, PWD) values (5400, 'u5400_0', 'x')");
        site.Sql("update ANSWERSHEET set RESULTS='<PRESULT><PR PID=\"5402\" TYPE=\"1\"><RESULT SCORE=\"1\" SCORED=\"1\"/></PR></PRESULT>' where STUDENTID='u5400_1'");
        site.Sql("update ANSWERSHEET set RESULTS='{\"5401\":0}' where STUDENTID='u5400_2'");
        Assert.Equal(200, site.Get("/plugin/update.aspx?action=upload&paperID=5400").Status);
        Assert.Equal(3, Convert.ToInt32(Record(5400, "STUDENTCOUNT")));
        // 2 problems for u5400_0, plus 1 for u5400_1, whose results name only 5402, plus 0 for
        // u5400_2, whose JSON results are skipped; all three still count as students.
        Assert.Equal(3, Convert.ToInt32(Record(5400, "STUDENTPROBLEMCOUNT")));
    }

    [Fact]
    public void UploadExamDataUploadsOnlyPapersWithoutARecord()
    {
        Seed(5100, new[] { new double[] { 2 } });
        Seed(5110, new[] { new double[] { 2 } });
        Seed(5120, new[] { new double[] { 1 } }, true);
        DateTime uploaded = new DateTime(2024, 6, 1);
        // 5110 already has a record with counts 7 and a fixed time; it must be left untouched and
        // not sent again.
        site.Sql("insert into PAPERANALYSEUPLOADRECORD (PAPERID, PAPERSN, STUDENTCOUNT, STUDENTPROBLEMCOUNT, LASTUPLOADTIME) values (5110, 'P5110', 7, 7, @t)", ("t", uploaded));
        Assert.Equal(200, site.Get("/plugin/update.aspx?action=UploadExamData").Status);
        Assert.Equal(1, Convert.ToInt32(Record(5100, "STUDENTCOUNT")));
        // The deleted paper 5120 is uploaded too, read from the _DELETE tables.
        Assert.Equal(1, Convert.ToInt32(Record(5120, "STUDENTCOUNT")));
        Assert.Contains("\"UserName\":\"u5120_0\",\"ProblemSN\":\"S5121\"", Store("SaveExamResults"));
        Assert.Equal(uploaded, Convert.ToDateTime(Record(5110, "LASTUPLOADTIME")));
        Assert.DoesNotContain("P5110", Store("SavePaperAnalyseRecord"));
    }

    [Fact]
    public void RefreshFeaturesSetsTheFeaturesTheBankServerComputed()
    {
        Seed(5200, new[] { new double[] { 2, 2, 2, 2 }, new double[] { 0, 1, 2, 2 } });
        site.Sql("update PROBLEM set COURSEID=5250 where PROBLEMID=5204");
        site.Get("/plugin/update.aspx?action=upload&paperID=5200");
        Assert.Equal(200, site.Get("/plugin/update.aspx?action=refreshfeatures").Status);
        // Pairs of features 3 and 4 for 5201 to 5204; the two students scored 2 and 0, 2 and 1,
        // then 2 and 2 on the first three, and 5204, moved to course 5250, keeps its seeded zeros.
        Assert.Equal(new[] { 0.5, 0.5, 0.75, 0.5, 0.99, 1, 0, 0 }, new[] { 5201, 5202, 5203, 5204 }.SelectMany(p => new[] { Feature(p, 3), Feature(p, 4) }));
    }

    [Fact]
    public void SaveFeaturesSetsTheFeaturesAndRejectsDataThatIsNotJson()
    {
        Seed(5300, new[] { new double[] { 0 } });
        // Base64 of a JSON object naming the course code and one problem hash with its two
        // features.
        string json = "{\"coursecode\":\"0007D5sf\",\"data\":[{\"problemhash\":\"" + Hex(5301) + "\",\"TotalUserCount\":3,\"feature3\":0.1234,\"feature4\":0.25}]}";
        string url = "/plugin/update.aspx?action=SaveFeatures";
        Assert.Contains("{\"success\":true}", site.Post(url, new Dictionary<string, string> { { "data", Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) } }).Body);
        // 0.1234 is read back as 0.123.
        Assert.Equal(new[] { 0.123, 0.25 }, new[] { Feature(5301, 3), Feature(5301, 4) });
        Assert.Equal(5301, Convert.ToInt32(site.Scalar("select problemid from CLOUD_PROBLEMFEATURES where coursecode='0007D5sf'")));
        string bad = site.Post(url, new Dictionary<string, string> { { "data", Convert.ToBase64String(Encoding.UTF8.GetBytes("features: none")) } }).Body;
        Assert.Contains("{\"success\":false,\"msg\":\"", bad);
        // The rejected post leaves feature 3 at the value from the first post.
        Assert.Equal(0.123, Feature(5301, 3));
    }
}
