/*
 * Plain property holder pairing a paper ID with begin and end times.
 */
using System;

namespace Nature.Model
{
    public class TestArrange
    {
        public int PaperID { get; set; }
        public DateTime TestBeginTime { get; set; }
        public DateTime TestEndTime { get; set; }
    }
}
