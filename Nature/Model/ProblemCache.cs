/*
 * Plain property holder; Subs stays null until a caller assigns a list, so readers must allow for
 * null.
 */
using System.Collections.Generic;

namespace Nature.Model
{
    public class ProblemCache
    {
        public int ProblemID { get; set; }
        public int Type { get; set; }
        public double Mark { get; set; }
        public bool IsGroup { get; set; }
        public string Main { get; set; }
        public List<string> Subs { get; set; }
    }
}
