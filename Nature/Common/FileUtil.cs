using System.IO;

namespace Nature.Common
{
    public static class FileUtil
    {
        public static byte[] ReadFile(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
