/*
 * Plain property holder with no logic; DateSubmitted is non-nullable, so when unset it is
 * DateTime.MinValue.
 */
using System;

namespace Nature.Model
{
    public class Answersheet
    {
        public int PaperID { get; set; }
        public string StudentID { get; set; }
        public string Results { get; set; }
        public double Score { get; set; }
        public DateTime DateSubmitted { get; set; }
    }
}
