/*
 * Reads and writes name/value rows of the CONFIG table, taking a fresh helper from DBUtil on each
 * call.
 */
namespace Nature.DAL
{
    public static class ConfigService
    {
        public const string DBVersion = "DBVersion";

        public static string GetConfig(string name)
        {
            IDBHelper db = DBUtil.GetInstance();
            object value = db.ExecuteScalar("select VALUE from CONFIG where NAME=@name", db.MakeInParam("name", name));
            // Gives null when no row matches, because ExecuteScalar then returns null, and also
            // when VALUE is NULL.
            return (string)DBUtil.DB2Value(value, null);
        }

        public static void SaveConfig(string name, string value)
        {
            IDBHelper db = DBUtil.GetInstance();
            // This single batch acts as an upsert. It updates first and inserts only if the name
            // was absent, so saving an existing name never adds a second row.
            string sql = "update CONFIG set VALUE=@value where NAME=@name\r\n"
                + "if not exists (select * from CONFIG where NAME=@name)\r\n"
                + "insert into CONFIG (NAME, VALUE) values (@name, @value)";
            db.ExecuteNonQuery(sql, db.MakeInParam("name", name), db.MakeInParam("value", value));
        }
    }
}
