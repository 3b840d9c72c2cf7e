<%-- Stand-in for the cloud bank server: keeps uploaded exam data as JSON lines in App_Data and answers GetFeatures from it. --%>
<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Globalization" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Text" %>
<%@ Import Namespace="System.Web.Script.Serialization" %>
<script runat="server">
    static readonly object fileLock = new object();
    static readonly string[] saveActions = { "SavePaperAnalyseRecord", "SaveExamStudents", "SaveExamResults" };
    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    protected override void Render(HtmlTextWriter writer)
    {
        string action = Request["action"];
        Response.ContentType = "application/json";
        if (action == "GetFeatures")
        {
            writer.Write(json.Serialize(new Dictionary<string, object> { { "success", true }, { "data", GetFeatures(Request["coursecode"]) } }));
        }
        else if (saveActions.Contains(action))
        {
            Dictionary<string, object> record = new Dictionary<string, object>();
            foreach (string key in Request.Form.AllKeys.Where(k => k != "action"))
            {
                record[key] = key == "data" ? json.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(Request.Form[key]))) : Request.Form[key];
            }
            lock (fileLock)
            {
                Directory.CreateDirectory(Server.MapPath("~/App_Data"));
                File.AppendAllText(DataFile(action), json.Serialize(record) + "\n");
            }
            writer.Write("{\"success\":true}");
        }
        else
        {
            writer.Write("{\"success\":false,\"message\":\"unknown action\"}");
        }
    }

    string DataFile(string action)
    {
        return Server.MapPath("~/App_Data/" + action + ".jsonl");
    }

    static double Number(object value)
    {
        double d;
        return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    List<Dictionary<string, object>> GetFeatures(string coursecode)
    {
        string file = DataFile("SaveExamResults");
        string[] lines;
        lock (fileLock)
        {
            lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }
        var rows = lines.Where(l => l.Length > 0)
            .SelectMany(l => ((object[])((Dictionary<string, object>)json.DeserializeObject(l))["data"]).Cast<Dictionary<string, object>>())
            .Where(r => Convert.ToString(r["CourseCode"]) == coursecode);
        return rows.GroupBy(r => Convert.ToString(r["ProblemHash"])).Select(g =>
        {
            double full = g.Sum(r => Number(r["FullScore"]));
            return new Dictionary<string, object>
            {
                { "problemhash", g.Key },
                { "TotalUserCount", g.Select(r => Convert.ToString(r["UserName"])).Distinct().Count() },
                { "feature3", full > 0 ? g.Sum(r => Number(r["GetScore"])) / full : 0 },
                { "feature4", (double)g.Count(r => Number(r["GetScore"]) >= Number(r["FullScore"])) / g.Count() }
            };
        }).ToList();
    }
</script>
