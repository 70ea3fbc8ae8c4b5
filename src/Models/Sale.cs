/*
 * Sale header with its lines. The JsonIgnore members are derived on each read from TotalAmount,
 * TaxTotal, AmountGiven and Id, so they always match the stored fields and are never serialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ZalnoRix.Models
{
    public class Sale
    {
        public int Id { get; set; }
        public DateTime SaleDate { get; set; } = DateTime.Now;
        public string PaymentMethod { get; set; } = "Cash";
        public decimal TotalAmount { get; set; }
        public decimal? AmountGiven { get; set; }
        public decimal? Change { get; set; }
        public decimal TaxTotal { get; set; }
        public string? ProcessedBy { get; set; }
        public bool IsCredit { get; set; }
        public int? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? PhoneNumber { get; set; }
        public decimal TotalSaleProfit { get; set; }
        public bool IsSynced { get; set; }
        public string? CloudId { get; set; }
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
        public bool ShouldSaveToCRM { get; set; }

        [JsonIgnore]
        public decimal SubTotal => TotalAmount - TaxTotal;

        /// <summary>
        /// A missing AmountGiven counts as 0 and overpayment clamps to 0: a total of 5000 with 6000
        /// given gives 0, not -1000.
        /// </summary>
        [JsonIgnore]
        public decimal RemainingBalance => Math.Max(0m, TotalAmount - (AmountGiven ?? 0m));

        [JsonIgnore]
        public bool HasDebt => IsCredit && RemainingBalance > 0;

        [JsonIgnore]
        public decimal DebtBalance => RemainingBalance;

        /// <summary>
        /// Id padded to six digits: Id 42 gives RCPT-000042, and a longer Id prints in full.
        /// </summary>
        [JsonIgnore]
        public string ReceiptNumber => $"RCPT-{Id:D6}";

        [JsonIgnore]
        public string? CashierName
        {
            get => ProcessedBy;
            set => ProcessedBy = value;
        }

        /// <summary>
        /// Profit is re-summed from each line's Profit; null Items gives 0.
        /// </summary>
        public void NotifySaleProfitChanged()
        {
            TotalSaleProfit = Items?.Sum(i => i.Profit) ?? 0m;
        }
    }
}
