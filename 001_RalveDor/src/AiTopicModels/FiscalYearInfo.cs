/*
 * One fiscal year: its id, name, start and end dates and closed flag.
 */
using System;

namespace AiTopicModels
{
    internal sealed class FiscalYearInfo
    {
        public int FiscalYearID { get; set; }
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsClosed { get; set; }
    }
}
