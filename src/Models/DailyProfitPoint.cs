/*
 * Holds one day's profit and revenue, with a short month-and-day label for display.
 */
using System;

namespace ZalnoRix.Models
{
    public class DailyProfitPoint
    {
        public DateTime Date { get; set; }
        public decimal Profit { get; set; }
        public decimal Revenue { get; set; }
        public string DateLabel => Date.ToString("MMM dd");
    }
}
