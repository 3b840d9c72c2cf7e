using System.Collections.Generic;
using System.Text;

namespace Nature.Common.Json
{
    public class JsonArray
    {
        public List<object> Items { get; } = new List<object>();

        public int Count
        {
            get { return Items.Count; }
        }

        public void Add(object value)
        {
            Items.Add(value);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            JsonObject.Write(sb, Items);
            return sb.ToString();
        }
    }
}
