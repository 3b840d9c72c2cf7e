using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Caching;
using Nature.Common;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class CacheManager
    {
        public static PAPER GetCache_Paper(int paperID)
        {
            string key = "Paper_" + paperID;
            PAPER paper = HttpRuntime.Cache.Get(key) as PAPER;
            if (paper == null)
            {
                paper = PaperManager.GetPaper(paperID);
                Put(key, paper);
            }
            return paper;
        }

        public static TestSetting GetCache_TestSetting(int paperID)
        {
            string key = "TestSetting_" + paperID;
            TestSetting setting = HttpRuntime.Cache.Get(key) as TestSetting;
            if (setting == null)
            {
                IDBHelper db = DBUtil.GetInstance();
                using (IDataReader reader = db.ExecuteReader("select PAPERID,TESTMODE from TESTSETTING where PAPERID=@paperID", db.MakeInParam("paperID", paperID)))
                {
                    if (reader.Read())
                    {
                        setting = new TestSetting();
                        setting.PaperID = paperID;
                        setting.TestMode = Convert.ToInt32(DBUtil.DB2Value(reader["TESTMODE"], 0));
                    }
                }
                Put(key, setting);
            }
            return setting;
        }

        public static Dictionary<int, ProblemCache> GetCache_PaperProblems(int paperID)
        {
            string key = "PaperProblems_" + paperID;
            Dictionary<int, ProblemCache> problems = HttpRuntime.Cache.Get(key) as Dictionary<int, ProblemCache>;
            if (problems == null)
            {
                PAPER paper = GetCache_Paper(paperID);
                if (paper != null)
                {
                    problems = TestController.LoadPaper(paperID, paper.Problems);
                    Put(key, problems);
                }
            }
            return problems;
        }

        public static Dictionary<int, ProblemCache> GetCache_StudentPaperProblems(int paperID, int studentUserID)
        {
            string key = "StudentPaperProblems_" + paperID + "_" + studentUserID;
            Dictionary<int, ProblemCache> problems = HttpRuntime.Cache.Get(key) as Dictionary<int, ProblemCache>;
            if (problems != null)
            {
                return problems;
            }
            IDBHelper db = DBUtil.GetInstance();
            string sql = "select a.PRIVATEPAPER from ANSWERSHEET a inner join USERINFO u on u.NAME=a.STUDENTID where a.PAPERID=@paperID and u.USERID=@userID";
            byte[] privatePaper = DBUtil.DB2Value(db.ExecuteScalar(sql, db.MakeInParam("paperID", paperID), db.MakeInParam("userID", studentUserID)), null) as byte[];
            if (privatePaper == null || privatePaper.Length == 0)
            {
                return GetCache_PaperProblems(paperID);
            }
            problems = TestController.LoadPaper(paperID, Util.UnCompress(privatePaper));
            Put(key, problems);
            return problems;
        }

        private static void Put(string key, object value)
        {
            if (value != null)
            {
                HttpRuntime.Cache.Insert(key, value, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
            }
        }
    }
}
