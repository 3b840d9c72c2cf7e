using System;
using System.Collections.Generic;
using System.Data;
using Nature.DAL;

namespace Nature.BLL
{
    public static class USERROLEManager
    {
        public static List<int> GetRoles(int userID)
        {
            List<int> roles = new List<int>();
            IDBHelper db = DBUtil.GetInstance();
            using (IDataReader reader = db.ExecuteReader("select ROLEID from USERROLE where USERID=@userID", db.MakeInParam("userID", userID)))
            {
                while (reader.Read())
                {
                    roles.Add(Convert.ToInt32(reader["ROLEID"]));
                }
            }
            return roles;
        }
    }
}
