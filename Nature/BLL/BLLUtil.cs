using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Nature.Common;

namespace Nature.BLL
{
    public static class BLLUtil
    {
        public static string GetServerSN()
        {
            using (MD5 md5 = MD5.Create())
            {
                return Util.Convert2Hexstring(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }

        public static string GetPaperDataPath()
        {
            return DataFolder("Papers");
        }

        public static string GetAnswersDataPath()
        {
            return DataFolder("Answers");
        }

        internal static string DataFolder(string name)
        {
            string site = FileUtil.SitePath().TrimEnd('/', '\\');
            return Path.Combine(Directory.GetParent(site).FullName, "Data", name);
        }
    }
}
