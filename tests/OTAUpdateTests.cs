/*
 * Checks the update page's guards from outside, with no valid daily code. Each test seeds its own
 * two accounts, signs in with a private cookie jar, calls an action and asserts a 403 and that the
 * expected side effects are absent. PostForbiddenZip holds the shared upload steps. Before
 * posting, it records the update folder's contents and the log size, so its checks and the
 * returned log text cover only what this request changed. Which guard refused a request is told by
 * which message that log text contains.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

// The page's checks: every job needs a signed-in administrator (role 0); OTAUpdate also the day's code. The day's code is never computed here, so every OTAUpdate is refused.
[Collection("site")]
public class OTAUpdateTests
{
    /// <summary>
    /// Both messages are matched as exact substrings of the log text the request appended.
    /// </summary>
    const string NotAdmin = "非法请求，非管理员！";
    const string CodeMismatch = "校验码不一致，非法请求！";
    readonly SiteFixture site;

    public OTAUpdateTests(SiteFixture site)
    {
        this.site = site;
        // The constructor runs before every test, so deleting first keeps repeated runs from
        // piling up rows for ids 8001 and 8002.
        site.Sql("delete from USERINFO where USERID in (8001, 8002)");
        site.Sql("delete from USERROLE where USERID in (8001, 8002)");
        // ota8student gets role 1, so it can sign in but fails the role check.
        foreach ((int id, string name, int role) in new[] { (8001, "ota8admin", 0), (8002, "ota8student", 1) })
        {
            site.Sql("insert into USERINFO (USERID, NAME, PWD) values (@id, @name, @pwd)", ("id", id), ("name", name), ("pwd", "pwd8"));
            site.Sql("insert into USERROLE (USERID, ROLEID) values (@id, @role)", ("id", id), ("role", role));
        }
    }

    [Fact]
    public void JobsRefuseAnyoneButAnAdministrator()
    {
        CookieContainer student = new CookieContainer();
        site.Get("http://127.0.0.1:8090/signin.aspx?name=ota8student", student);
        // First an empty jar that never signed in, then the student's jar; both must be refused.
        foreach (CookieContainer cookies in new[] { new CookieContainer(), student })
        {
            Assert.Equal(403, site.Get("/plugin/update.aspx?action=FinishPaperUpload&paperid=8100&papersn=P8100&studentcount=1&problemcount=1", cookies).Status);
        }
        // A refused FinishPaperUpload must not have written an upload record for paper 8100.
        Assert.Equal(0, System.Convert.ToInt32(site.Scalar("select count(*) from PAPERANALYSEUPLOADRECORD where PAPERID=8100")));
    }

    [Fact]
    public void WithoutSignInIsForbiddenAndUnpacksNothing()
    {
        string log = PostForbiddenZip(null);
        Assert.Contains(NotAdmin, log);
        // The absence of CodeMismatch shows the role check stopped the request before any code
        // comparison.
        Assert.DoesNotContain(CodeMismatch, log);
    }

    [Fact]
    public void SignedInUserWithoutRole0IsForbidden()
    {
        string log = PostForbiddenZip("ota8student");
        Assert.Contains(NotAdmin, log);
        Assert.DoesNotContain(CodeMismatch, log);
    }

    [Fact]
    public void AdministratorWithWrongCodeIsForbidden()
    {
        string log = PostForbiddenZip("ota8admin");
        // The admin passes the role check, so this refusal must come from the code comparison,
        // logged with the page's prefix.
        Assert.Contains("update.aspx>otaupdate: " + CodeMismatch, log);
        Assert.DoesNotContain(NotAdmin, log);
    }

    // Signs in user (none when null) with its own cookies, POSTs a .zip with a wrong code, asserts 403 and that nothing was unpacked or copied; returns the log lines it added.
    string PostForbiddenZip(string user)
    {
        CookieContainer cookies = new CookieContainer();
        if (user != null)
        {
            Assert.Equal(200, site.Get("http://127.0.0.1:8090/signin.aspx?name=" + user, cookies).Status);
        }
        string ota = Path.Combine(site.Repo, "src", "plugin", "OTAUpdate");
        string logFile = Path.Combine(site.Repo, "src", "App_Data", "Nature.log");
        // Every file and folder under the update folder, compared after the POST to show nothing
        // was unpacked there.
        string[] before = Entries(ota);
        // The returned log text starts at this offset; a missing log counts as 0.
        long logLength = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
        string boundary = "----ota8boundary";
        // Hand-built multipart body: one part named file carrying the zip, framed by the boundary
        // that the Content-Type header names.
        byte[] body = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"ota8.zip\"\r\nContent-Type: application/zip\r\n\r\n")
            .Concat(Zip()).Concat(Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n")).ToArray();

        var (status, _) = site.Post("/plugin/update.aspx?action=OTAUpdate&code=not-the-code-8", body, "multipart/form-data; boundary=" + boundary, cookies);

        Assert.Equal(403, status);
        Assert.Equal(before, Entries(ota));
        // ota8.txt is the zip's only entry, so its absence from src shows the archive was not
        // extracted into the site.
        Assert.False(File.Exists(Path.Combine(site.Repo, "src", "ota8.txt")));
        byte[] logBytes = File.ReadAllBytes(logFile);
        return Encoding.UTF8.GetString(logBytes, (int)logLength, logBytes.Length - (int)logLength);
    }

    static string[] Entries(string folder)
    {
        // A missing folder yields an empty array, so before and after still compare equal when the
        // folder never exists.
        return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories) : new string[0];
    }

    static byte[] Zip()
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // leaveOpen keeps the stream usable after the archive is disposed, and disposing the
            // archive first completes the zip that ToArray returns.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("ota8.txt").Open()))
            {
                writer.Write("ota 8");
            }
            return stream.ToArray();
        }
    }
}
