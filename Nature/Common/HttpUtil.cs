using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Nature.Common
{
    public static class HttpUtil
    {
        public static string Post(string url, Dictionary<string, string> form, int timeout = 60000)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in form)
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(HttpUtility.UrlEncode(pair.Key, Encoding.UTF8)).Append('=').Append(HttpUtility.UrlEncode(pair.Value ?? "", Encoding.UTF8));
            }
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            request.ContentLength = body.Length;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
