using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Caching;
using Nature.DAL;
using Nature.Model;

namespace Nature.BLL
{
    public static class COURSEManager
    {
        public static List<COURSE> GetAllCourses()
        {
            List<COURSE> courses = HttpRuntime.Cache.Get("all_course_list") as List<COURSE>;
            if (courses != null)
            {
                return courses;
            }
            courses = new List<COURSE>();
            IDBHelper db = DBUtil.GetInstance();
            using (IDataReader reader = db.ExecuteReader("select COURSEID,NAME,COURSECODE,SN,REVISION,LOCKED,CREATEID from COURSE order by COURSEID"))
            {
                while (reader.Read())
                {
                    COURSE c = new COURSE();
                    c.CourseID = Convert.ToInt32(reader["COURSEID"]);
                    c.Name = DBUtil.DB2Value(reader["NAME"], "").ToString();
                    c.CourseCode = DBUtil.DB2Value(reader["COURSECODE"], "").ToString();
                    c.SN = DBUtil.DB2Value(reader["SN"], "").ToString();
                    c.Revision = Convert.ToInt32(DBUtil.DB2Value(reader["REVISION"], 0));
                    c.Locked = Convert.ToInt32(DBUtil.DB2Value(reader["LOCKED"], 0));
                    c.CreateID = Convert.ToInt32(DBUtil.DB2Value(reader["CREATEID"], 0));
                    courses.Add(c);
                }
            }
            HttpRuntime.Cache.Insert("all_course_list", courses, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(30));
            return courses;
        }
    }
}
