using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using Nature.Model;

namespace Nature.BLL
{
    public static class TestController
    {
        public static Dictionary<int, ProblemCache> LoadPaper(int paperID, string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            Dictionary<int, ProblemCache> problems = new Dictionary<int, ProblemCache>();
            foreach (XmlElement node in doc.SelectNodes("//P"))
            {
                ProblemCache p = new ProblemCache();
                p.ProblemID = Convert.ToInt32(node.GetAttribute("PID"));
                p.Type = ToInt(node.GetAttribute("TYPE"));
                p.Mark = string.IsNullOrEmpty(node.GetAttribute("MARK")) ? 0 : double.Parse(node.GetAttribute("MARK"), CultureInfo.InvariantCulture);
                p.IsGroup = node.GetAttribute("GROUP") == "1";
                XmlElement main = node["MAIN"];
                p.Main = main == null ? "" : main.InnerText;
                p.Subs = new List<string>();
                foreach (XmlNode sub in node.SelectNodes("SUB"))
                {
                    p.Subs.Add(sub.InnerText);
                }
                problems[p.ProblemID] = p;
            }
            return problems;
        }

        public static string BuildAnswerSheet(int paperID)
        {
            StringBuilder sb = new StringBuilder("<PRESULT>");
            Dictionary<int, ProblemCache> problems = CacheManager.GetCache_PaperProblems(paperID);
            if (problems != null)
            {
                foreach (ProblemCache p in problems.Values)
                {
                    if (!p.IsGroup)
                    {
                        sb.Append("<PR PID=\"" + p.ProblemID + "\" TYPE=\"" + p.Type + "\"><RESULT SCORE=\"0\" SCORED=\"0\"/></PR>");
                    }
                }
            }
            return sb.Append("</PRESULT>").ToString();
        }

        private static int ToInt(string text)
        {
            return string.IsNullOrEmpty(text) ? 0 : Convert.ToInt32(text);
        }
    }
}
