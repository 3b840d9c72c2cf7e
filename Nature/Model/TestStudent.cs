/*
 * Plain property holder with integer counters, placed in the Nature.Model.Test namespace, unlike
 * the other models.
 */
namespace Nature.Model.Test
{
    public class TestStudent
    {
        public int StudentUserID { get; set; }
        public string UserName { get; set; }
        public int TimeSpell { get; set; }
        public int FinishedProblems { get; set; }
        public int TotalProblems { get; set; }
    }
}
