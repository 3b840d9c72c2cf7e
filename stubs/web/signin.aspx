<%-- Stand-in for the exam server's sign-in: signs in the given name with a forms cookie. --%>
<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        FormsAuthentication.SetAuthCookie(Request["name"], false);
        Response.Write("signed in: " + Request["name"]);
    }
</script>
