using System;
using System.IO;
using System.Web;

namespace Nature.Common
{
    public static class FileUtil
    {
        public static byte[] ReadFile(string path)
        {
            return File.ReadAllBytes(path);
        }

        internal static string SitePath()
        {
            return HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
