using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Nature.DAL;

namespace Nature.BLL
{
    public static class ProblemIndexManager
    {
        public static string GetIndexesPath()
        {
            string path = ConfigManager.GetConfig("IndexPath");
            return string.IsNullOrEmpty(path) ? BLLUtil.DataFolder("Indexes") : path;
        }

        public static void BuildCourseIndexes(string path, int courseID, bool rebuild)
        {
            Directory.CreateDirectory(path);
            string file = Path.Combine(path, "course_" + courseID + ".idx");
            int startID = 0;
            if (!rebuild)
            {
                int.TryParse(ConfigManager.GetConfig("Indexes_Finished_ProblemID"), out startID);
            }
            List<string> lines = new List<string>();
            int lastID = 0;
            IDBHelper db = DBUtil.GetInstance();
            string sql = "select PROBLEMID,PROBLEMHASH from PROBLEM where COURSEID=@courseID and PROBLEMID>@startID order by PROBLEMID";
            using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("courseID", courseID), db.MakeInParam("startID", startID)))
            {
                while (reader.Read())
                {
                    lastID = Convert.ToInt32(reader["PROBLEMID"]);
                    lines.Add(DBUtil.DB2Value(reader["PROBLEMHASH"], "") + "\t" + lastID);
                }
            }
            if (rebuild)
            {
                File.WriteAllLines(file, lines, new UTF8Encoding(false));
            }
            else
            {
                File.AppendAllLines(file, lines, new UTF8Encoding(false));
            }
            if (lastID > 0)
            {
                ConfigManager.SaveConfig("Indexes_Finished_ProblemID", lastID.ToString());
            }
        }
    }
}
