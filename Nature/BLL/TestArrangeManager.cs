using System;
using System.Collections.Generic;
using System.Data;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class TestArrangeManager
    {
        public static List<TestArrange> GetTestArranges(int paperID)
        {
            List<TestArrange> arranges = new List<TestArrange>();
            IDBHelper db = DBUtil.GetInstance();
            using (IDataReader reader = db.ExecuteReader("select PAPERID,TESTBEGINTIME,TESTENDTIME from TESTARRANGE where PAPERID=@paperID", db.MakeInParam("paperID", paperID)))
            {
                while (reader.Read())
                {
                    TestArrange a = new TestArrange();
                    a.PaperID = paperID;
                    a.TestBeginTime = Convert.ToDateTime(DBUtil.DB2Value(reader["TESTBEGINTIME"], DateTime.MinValue));
                    a.TestEndTime = Convert.ToDateTime(DBUtil.DB2Value(reader["TESTENDTIME"], DateTime.MinValue));
                    arranges.Add(a);
                }
            }
            return arranges;
        }
    }
}
