using System.Text;
using System.Xml;

namespace Nature.BLL
{
    public static class PaperPreviewManager
    {
        public static string ValidXmlString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c))
                {
                    sb.Append(c).Append(text[++i]);
                }
            }
            return sb.ToString();
        }
    }
}
