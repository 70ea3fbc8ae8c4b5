/*
 * One payment against the debt in DebtId. The method defaults to Cash and the date to the local
 * time when the object is created.
 */
using System;

namespace ZalnoRix.Models
{
    public class DebtPayment
    {
        public int Id { get; set; }
        public int DebtId { get; set; }
        public decimal AmountPaid { get; set; }
        public string PaymentMethod { get; set; } = "Cash";
        public DateTime PaymentDate { get; set; } = DateTime.Now;
        public bool IsSynced { get; set; }
        public string? CloudId { get; set; }
    }
}
