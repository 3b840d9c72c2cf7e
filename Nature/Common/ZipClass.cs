/*
 * Extracts a zip archive's entries into a folder, creating the folder if needed.
 */
using System.IO.Compression;

namespace Nature.Common
{
    public class ZipClass
    {
        public void UnZip(string zipFile, string folder)
        {
            ZipFile.ExtractToDirectory(zipFile, folder);
        }
    }
}
