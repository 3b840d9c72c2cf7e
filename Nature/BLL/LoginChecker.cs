using System;
using System.Web;
using Nature.DAL;

namespace Nature.BLL
{
    public static class LoginChecker
    {
        public static int GetUserID()
        {
            HttpContext context = HttpContext.Current;
            if (context == null || context.User == null || !context.User.Identity.IsAuthenticated)
            {
                return 0;
            }
            IDBHelper db = DBUtil.GetInstance();
            object userID = db.ExecuteScalar("select USERID from USERINFO where NAME=@name", db.MakeInParam("name", context.User.Identity.Name));
            return Convert.ToInt32(DBUtil.DB2Value(userID, 0));
        }
    }
}
