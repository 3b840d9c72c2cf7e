using Nature.DAL;

namespace Nature.BLL
{
    public static class ConfigManager
    {
        public static string GetConfig(string name)
        {
            return ConfigService.GetConfig(name);
        }

        public static void SaveConfig(string name, string value)
        {
            ConfigService.SaveConfig(name, value);
        }

        public static void Delete(string name)
        {
            IDBHelper db = DBUtil.GetInstance();
            db.ExecuteNonQuery("delete from CONFIG where NAME=@name", db.MakeInParam("name", name));
        }
    }
}
