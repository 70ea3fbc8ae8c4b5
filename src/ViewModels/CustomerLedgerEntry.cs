/*
 * One line of a customer ledger with raw amounts and their display text. Zero or negative amounts
 * show as a dash, while the running balance always shows as a number.
 */
using System;

namespace ZalnoRix.ViewModels
{
    public class CustomerLedgerEntry
    {
        public DateTime Date { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal DebtCreated { get; set; }
        public decimal RunningBalance { get; set; }

        public string DateDisplay => Date.ToString("dd/MM/yyyy");
        /// <summary>
        /// Uses a 12-hour clock with the AM/PM designator, e.g. 14:05 shows as 02:05 PM.
        /// </summary>
        public string TimeDisplay => Date.ToString("hh:mm tt");
        public string TotalDisplay => TotalAmount > 0 ? TotalAmount.ToString("N2") : "-";
        public string PaidDisplay => AmountPaid > 0 ? AmountPaid.ToString("N2") : "-";
        public string DebtDisplay => DebtCreated > 0 ? DebtCreated.ToString("N2") : "-";
        public string BalanceDisplay => RunningBalance.ToString("N2");
    }
}
