using System;
using System.Collections.Generic;
using System.Data;
using Nature.DAL;
using Nature.Model.Test;

namespace Nature.BLL
{
    public static class TestPaperStudents
    {
        public static List<TestStudent> LoadTestStudentsByPaperID(int paperID, bool includeDeleted = false)
        {
            List<TestStudent> students = new List<TestStudent>();
            IDBHelper db = DBUtil.GetInstance();
            string[] tables = includeDeleted ? new string[] { "ANSWERSHEET", "ANSWERSHEET_DELETE" } : new string[] { "ANSWERSHEET" };
            foreach (string table in tables)
            {
                string sql = "select a.STUDENTID,u.USERID,a.TIMESPELL,a.FINISHEDPROBLEMS,a.TOTALPROBLEMS from " + table + " a left join USERINFO u on u.NAME=a.STUDENTID where a.PAPERID=@paperID";
                using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("paperID", paperID)))
                {
                    while (reader.Read())
                    {
                        TestStudent s = new TestStudent();
                        s.UserName = DBUtil.DB2Value(reader["STUDENTID"], "").ToString();
                        s.StudentUserID = Convert.ToInt32(DBUtil.DB2Value(reader["USERID"], 0));
                        s.TimeSpell = Convert.ToInt32(DBUtil.DB2Value(reader["TIMESPELL"], 0));
                        s.FinishedProblems = Convert.ToInt32(DBUtil.DB2Value(reader["FINISHEDPROBLEMS"], 0));
                        s.TotalProblems = Convert.ToInt32(DBUtil.DB2Value(reader["TOTALPROBLEMS"], 0));
                        students.Add(s);
                    }
                }
            }
            return students;
        }
    }
}
