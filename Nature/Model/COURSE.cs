/*
 * Plain property holder for one course's fields, with no validation or behaviour of its own.
 */
namespace Nature.Model
{
    public class COURSE
    {
        public int CourseID { get; set; }
        public string Name { get; set; }
        public string CourseCode { get; set; }
        public string SN { get; set; }
        public int Revision { get; set; }
        public int Locked { get; set; }
        public int CreateID { get; set; }
    }
}
