/*
 * Runs the App_Data/NatureDB.sql script batch by batch, and also provides one-off data migrations.
 * Each migration loads rows into a DataTable and then issues one parameterized update per row. The
 * two problem-hash migrations share LoadDetails, GetMain and SaveHash. The group migration reads
 * the child PROBLEMHASH values that the per-problem pass writes, so it needs that pass to run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Nature.BLL;
using Nature.Common;

namespace Nature.DAL
{
    public static class DBUpdater
    {
        public const string CODE_DB_VERSION = "2.0.15";

        public static void UpgradeDatabase()
        {
            string site = FileUtil.SitePath();
            string[] lines = File.ReadAllLines(Path.Combine(site, "App_Data", "NatureDB.sql"));
            IDBHelper db = DBUtil.GetInstance();
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                // GO is a batch separator understood by client tools, not T-SQL. So the script is
                // cut at lines holding only GO (any case, surrounding spaces allowed), and each
                // piece is sent as its own batch.
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    RunPart(db, sb);
                }
                else
                {
                    sb.AppendLine(line);
                }
            }
            // Runs whatever follows the last GO, or the whole file if it has none.
            RunPart(db, sb);
        }

        private static void RunPart(IDBHelper db, StringBuilder sb)
        {
            // Whitespace-only pieces, such as the one between two consecutive GO lines, are
            // skipped. The builder is cleared either way so the next piece starts empty.
            if (sb.ToString().Trim().Length > 0)
            {
                db.ExecuteNonQuery(sb.ToString());
            }
            sb.Clear();
        }

        public static void Update_1_9_19_EncryptUSERINFO()
        {
            IDBHelper db = DBUtil.GetInstance();
            DataTable users = new DataTable();
            db.Fill(users, "select USERID, PWD from USERINFO where PWD is not null");
            // 32 uppercase hex digits is exactly what Convert2Hexstring makes of an MD5 digest.
            // Passwords already converted are therefore skipped, and the migration can be rerun
            // without hashing a second time.
            Regex hashed = new Regex("^[0-9A-F]{32}$");
            using (MD5 md5 = MD5.Create())
            {
                foreach (DataRow row in users.Rows)
                {
                    string pwd = row["PWD"].ToString();
                    if (hashed.IsMatch(pwd))
                    {
                        continue;
                    }
                    string hash = Nature.Common.Util.Convert2Hexstring(md5.ComputeHash(Encoding.UTF8.GetBytes(pwd)));
                    db.ExecuteNonQuery("update USERINFO set PWD=@pwd where USERID=@userid", db.MakeInParam("pwd", hash), db.MakeInParam("userid", row["USERID"]));
                }
            }
        }

        public static void Upgrade_Course_V20()
        {
            IDBHelper db = DBUtil.GetInstance();
            DataTable courses = new DataTable();
            db.Fill(courses, "select COURSEID from COURSE where SN is null or SN=''");
            foreach (DataRow row in courses.Rows)
            {
                // Format "N" gives 32 hex digits without dashes, uppercased here; each course gets
                // its own new value.
                db.ExecuteNonQuery("update COURSE set SN=@sn where COURSEID=@courseid", db.MakeInParam("sn", Guid.NewGuid().ToString("N").ToUpper()), db.MakeInParam("courseid", row["COURSEID"]));
            }
        }

        public static void Update_ProblemHash_V20(int startProblemID)
        {
            IDBHelper db = DBUtil.GetInstance();
            DataTable problems = new DataTable();
            // Only problems with an ID above startProblemID are processed, in ID order. Passing
            // the last handled ID continues after it, and 0 covers all positive IDs.
            db.Fill(problems, "select PROBLEMID, DETAILS from PROBLEM where PROBLEMID>@start order by PROBLEMID", db.MakeInParam("start", startProblemID));
            foreach (DataRow row in problems.Rows)
            {
                int problemID = Convert.ToInt32(row["PROBLEMID"]);
                XmlElement p = LoadDetails(problemID, DBUtil.DB2Value(row["DETAILS"], "").ToString());
                // Problems with empty or unparsable DETAILS keep their stored hashes untouched.
                if (p == null)
                {
                    continue;
                }
                List<string> subs = new List<string>();
                // Only SUB elements directly under the root count, in document order; their text
                // and MAIN's text feed the hash.
                foreach (XmlNode sub in p.SelectNodes("SUB"))
                {
                    subs.Add(sub.InnerText);
                }
                SaveHash(db, problemID, PROBLEMService.GetProblemHashString(GetMain(p), subs));
            }
        }

        public static void UpgradeProblemGroup_Hash_V20()
        {
            IDBHelper db = DBUtil.GetInstance();
            DataTable groups = new DataTable();
            // Selects only problems that some other problem names as its PARENTID, that is,
            // groups.
            db.Fill(groups, "select PROBLEMID, DETAILS from PROBLEM where PROBLEMID in (select PARENTID from PROBLEM) order by PROBLEMID");
            foreach (DataRow row in groups.Rows)
            {
                int problemID = Convert.ToInt32(row["PROBLEMID"]);
                XmlElement p = LoadDetails(problemID, DBUtil.DB2Value(row["DETAILS"], "").ToString());
                DataTable children = new DataTable();
                // A group's hash is built from its children's stored PROBLEMHASH values in child
                // ID order, so those values must already be current. A NULL child hash contributes
                // an empty string.
                db.Fill(children, "select PROBLEMHASH from PROBLEM where PARENTID=@parentid order by PROBLEMID", db.MakeInParam("parentid", problemID));
                List<string> subs = new List<string>();
                foreach (DataRow child in children.Rows)
                {
                    subs.Add(DBUtil.DB2Value(child["PROBLEMHASH"], "").ToString());
                }
                // Unlike the per-problem pass, a group with missing or bad DETAILS is still saved,
                // using an empty main text.
                SaveHash(db, problemID, PROBLEMService.GetProblemHashString(p == null ? "" : GetMain(p), subs));
            }
        }

        private static XmlElement LoadDetails(int problemID, string details)
        {
            // Returns the root element of the DETAILS XML, or null for blank text or malformed
            // XML. Malformed XML is also logged as a warning naming the problem ID.
            if (details.Trim().Length == 0)
            {
                return null;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(details);
                return doc.DocumentElement;
            }
            catch (XmlException ex)
            {
                Logger.Log(Logger.LEVEL.WARNING, "DBUpdater", "PROBLEM " + problemID + ": " + ex.Message);
                return null;
            }
        }

        private static string GetMain(XmlElement p)
        {
            XmlNode main = p.SelectSingleNode("MAIN");
            return main == null ? "" : main.InnerText;
        }

        private static void SaveHash(IDBHelper db, int problemID, string hash)
        {
            // The hex hash is stored twice: as text in PROBLEMHASH and as bytes in HASH, two
            // digits per byte. For example, "0AFF" becomes {0x0A, 0xFF}, and an odd last digit is
            // not converted.
            byte[] bytes = new byte[hash.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);
            }
            db.ExecuteNonQuery("update PROBLEM set PROBLEMHASH=@problemhash, HASH=@hash where PROBLEMID=@problemid",
                db.MakeInParam("problemhash", hash), db.MakeInParam("hash", bytes), db.MakeInParam("problemid", problemID));
        }
    }
}
