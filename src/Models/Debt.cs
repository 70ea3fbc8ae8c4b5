/*
 * Describes one customer debt that Newtonsoft.Json serializes. The JsonIgnore members are aliases
 * or computed views over the stored properties, so they stay out of JSON. The aliases read and
 * write the same backing value, so changing either name changes the other.
 */
using System;
using Newtonsoft.Json;

namespace ZalnoRix.Models
{
    public class Debt
    {
        public int Id { get; set; }
        public string? CloudId { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal Balance { get; set; }
        public decimal AmountPaid { get; set; }

        /// <summary>
        /// Alias of Balance: reading or setting it reads or sets Balance directly.
        /// </summary>
        [JsonIgnore]
        public decimal RemainingBalance
        {
            get => Balance;
            set => Balance = value;
        }

        [JsonIgnore]
        public decimal DebtAmount
        {
            get => TotalAmount;
            set => TotalAmount = value;
        }

        /// <summary>
        /// Computed as total minus the balance still owed, e.g. 500 total with 120 balance gives
        /// 380. It does not read AmountPaid.
        /// </summary>
        [JsonIgnore]
        public decimal TotalPaid => TotalAmount - Balance;

        public int? SaleId { get; set; }

        [JsonIgnore]
        public DateTime CreatedAt
        {
            get => DateCreated;
            set => DateCreated = value;
        }

        public bool IsSynced { get; set; }

        /// <summary>
        /// Maps Status to a hex colour. Any other status, including the default "Unpaid", takes the
        /// last colour.
        /// </summary>
        [JsonIgnore]
        public string StatusColor
        {
            get
            {
                switch (Status)
                {
                    case "Paid": return "#27AE60";
                    case "Partial": return "#F39C12";
                    case "Overdue": return "#C0392B";
                    default: return "#E74C3C";
                }
            }
        }

        /// <summary>
        /// Reads the local clock on every access, so the result can change with no property being
        /// set. A "Paid" debt never counts as overdue.
        /// </summary>
        [JsonIgnore]
        public bool IsOverdue => DateTime.Now > DueDate && Status != "Paid";

        [JsonIgnore]
        public string FormattedTotal => TotalAmount.ToString("N2");

        [JsonIgnore]
        public string FormattedBalance => Balance.ToString("N2");

        /// <summary>
        /// Defaults come from the local clock at construction, so the due date is 30 days after
        /// creation unless it is set.
        /// </summary>
        public DateTime DueDate { get; set; } = DateTime.Now.AddDays(30);
        public string Status { get; set; } = "Unpaid";
        public DateTime DateCreated { get; set; } = DateTime.Now;
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }
}
