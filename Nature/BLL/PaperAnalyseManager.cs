using System;
using System.Data;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class PaperAnalyseManager
    {
        public static Answersheet GetAnswer(int paperID, string studentName)
        {
            Answersheet answer = new Answersheet();
            answer.PaperID = paperID;
            answer.StudentID = studentName;
            answer.Results = "";
            IDBHelper db = DBUtil.GetInstance();
            string sql = "select RESULTS,SCORE,DATESUBMITTED from ANSWERSHEET where PAPERID=@paperID and STUDENTID=@studentID";
            using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("paperID", paperID), db.MakeInParam("studentID", studentName)))
            {
                if (reader.Read())
                {
                    answer.Results = DBUtil.DB2Value(reader["RESULTS"], "").ToString();
                    answer.Score = Convert.ToDouble(DBUtil.DB2Value(reader["SCORE"], 0));
                    answer.DateSubmitted = Convert.ToDateTime(DBUtil.DB2Value(reader["DATESUBMITTED"], DateTime.MinValue));
                }
            }
            return answer;
        }
    }
}
