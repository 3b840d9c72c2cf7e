/*
 * Plain property holder for paper fields with no logic. DateUsed and Created are nullable and can
 * carry "no value", while LastUpdated cannot; the scores are decimal and Problems is a single
 * string.
 */
using System;

namespace Nature.Model
{
    public class PAPER
    {
        public int PaperID { get; set; }
        public string SN { get; set; }
        public string Name { get; set; }
        public string Pwd { get; set; }
        public string Description { get; set; }
        public DateTime? DateUsed { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime? Created { get; set; }
        public int CreateID { get; set; }
        public string Problems { get; set; }
        public int HideFlag { get; set; }
        public decimal TotalScore { get; set; }
        public decimal PassingScore { get; set; }
    }
}
