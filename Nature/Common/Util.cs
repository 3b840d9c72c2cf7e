/*
 * Small stateless conversions: gzip bytes to UTF-8 text, bytes to uppercase hex, an int list to
 * comma-separated text, and text to and from Base64 under a named encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Nature.Common
{
    public static class Util
    {
        public static string UnCompress(byte[] gzip)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static string Convert2Hexstring(byte[] bytes)
        {
            // Each byte becomes two uppercase digits, e.g. {0x0A, 0xFF} gives "0AFF"; DBUpdater
            // depends on this uppercase form when it recognises stored hashes.
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string Join(List<int> ids)
        {
            // Gives "1,2,3" for [1, 2, 3] and an empty string for an empty list.
            return string.Join(",", ids);
        }

        public static string EncodeBase64(string encoding, string text)
        {
            // Encoding.GetEncoding throws for an unknown encoding name, and decoding needs the
            // same name that was used for encoding to get the original text back.
            return Convert.ToBase64String(Encoding.GetEncoding(encoding).GetBytes(text));
        }

        public static string DecodeBase64(string encoding, string base64)
        {
            return Encoding.GetEncoding(encoding).GetString(Convert.FromBase64String(base64));
        }
    }
}
