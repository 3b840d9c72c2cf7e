/*
 * Plain property holder pairing a paper ID with an integer mode.
 */
namespace Nature.Model
{
    public class TestSetting
    {
        public int PaperID { get; set; }
        public int TestMode { get; set; }
    }
}
