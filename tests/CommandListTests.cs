/*
 * Checks that the update page, called with no action, answers 200 with a command list linking the
 * update action.
 */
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
}
