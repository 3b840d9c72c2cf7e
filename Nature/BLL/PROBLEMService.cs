using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Nature.Common;

namespace Nature.BLL
{
    public static class PROBLEMService
    {
        public static string GetProblemHashString(string main, List<string> subs)
        {
            StringBuilder text = new StringBuilder(main);
            if (subs != null)
            {
                foreach (string sub in subs)
                {
                    text.Append(sub);
                }
            }
            using (MD5 md5 = MD5.Create())
            {
                return Util.Convert2Hexstring(md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }
    }
}
