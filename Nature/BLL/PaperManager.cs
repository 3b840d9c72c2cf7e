using System;
using System.Data;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class PaperManager
    {
        public static PAPER GetPaper(int paperID)
        {
            IDBHelper db = DBUtil.GetInstance();
            string sql = "select PAPERID,SN,NAME,PWD,DESCRIPTION,DATEUSED,LASTUPDATED,CREATED,CREATEID,PROBLEMS,HIDEFLAG,TOTALSCORE,PASSINGSCORE from PAPER where PAPERID=@paperID";
            using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("paperID", paperID)))
            {
                if (!reader.Read())
                {
                    return null;
                }
                PAPER p = new PAPER();
                p.PaperID = paperID;
                p.SN = DBUtil.DB2Value(reader["SN"], "").ToString();
                p.Name = DBUtil.DB2Value(reader["NAME"], "").ToString();
                p.Pwd = DBUtil.DB2Value(reader["PWD"], "").ToString();
                p.Description = DBUtil.DB2Value(reader["DESCRIPTION"], "").ToString();
                p.DateUsed = DBUtil.DBDateTime2Null(reader["DATEUSED"]);
                p.LastUpdated = Convert.ToDateTime(DBUtil.DB2Value(reader["LASTUPDATED"], DateTime.MinValue));
                p.Created = DBUtil.DBDateTime2Null(reader["CREATED"]);
                p.CreateID = Convert.ToInt32(DBUtil.DB2Value(reader["CREATEID"], 0));
                p.Problems = DBUtil.DB2Value(reader["PROBLEMS"], "").ToString();
                p.HideFlag = Convert.ToInt32(DBUtil.DB2Value(reader["HIDEFLAG"], 0));
                p.TotalScore = Convert.ToDecimal(DBUtil.DB2Value(reader["TOTALSCORE"], 0));
                p.PassingScore = Convert.ToDecimal(DBUtil.DB2Value(reader["PASSINGSCORE"], 0));
                return p;
            }
        }
    }
}
