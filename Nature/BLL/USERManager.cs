using System;
using System.Data;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class USERManager
    {
        public static USERINFO GetUserById(int userID)
        {
            IDBHelper db = DBUtil.GetInstance();
            using (IDataReader reader = db.ExecuteReader("select USERID,NAME,PWD from USERINFO where USERID=@userID", db.MakeInParam("userID", userID)))
            {
                if (!reader.Read())
                {
                    return null;
                }
                USERINFO user = new USERINFO();
                user.UserID = Convert.ToInt32(reader["USERID"]);
                user.Name = DBUtil.DB2Value(reader["NAME"], "").ToString();
                user.Pwd = DBUtil.DB2Value(reader["PWD"], "").ToString();
                return user;
            }
        }
    }
}
