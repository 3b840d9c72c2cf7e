using System.Net;
using Xunit;

[Collection("site")]
public class CommandListTests
{
    readonly SiteFixture site;

    public CommandListTests(SiteFixture site)
    {
        this.site = site;
    }

    [Fact]
    public void NoActionPrintsTheCommandList()
    {
        var (status, body) = site.Get("/plugin/update.aspx");
        Assert.Equal(200, status);
        Assert.Contains("Command List", body);
        Assert.Contains("/plugin/update.aspx?action=update", body);
    }

    [Fact]
    public void JobsRefuseAnyoneButAnAdministrator()
    {
        site.Sql("delete from USERINFO where USERID=9100\ninsert into USERINFO (USERID, NAME, PWD) values (9100, 'stu9', 'x')\ninsert into USERROLE (USERID, ROLEID) values (9100, 1)");
        CookieContainer student = new CookieContainer();
        site.Get("http://127.0.0.1:8090/signin.aspx?name=stu9", student);
        foreach (CookieContainer cookies in new[] { new CookieContainer(), student })
        {
            Assert.Equal(403, site.Get("/plugin/update.aspx?action=FinishPaperUpload&paperid=9100&papersn=P9100&studentcount=1&problemcount=1", cookies).Status);
        }
        Assert.Equal(0, System.Convert.ToInt32(site.Scalar("select count(*) from PAPERANALYSEUPLOADRECORD where PAPERID=9100")));
    }
}
