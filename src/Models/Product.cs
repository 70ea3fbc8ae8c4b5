/*
 * Product record for stock and pricing, serialised with Newtonsoft. Its two computed members are
 * JsonIgnore, so they are never written to or read from JSON.
 */
using System;
using Newtonsoft.Json;

namespace ZalnoRix.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public decimal UnitPrice { get; set; }
        public decimal CostPrice { get; set; }
        public int StockQuantity { get; set; }
        public int ReorderLevel { get; set; } = 5;
        public bool IsTaxable { get; set; }
        public decimal TaxRate { get; set; }
        public int CategoryId { get; set; }
        public int SubCategoryId { get; set; }
        public string? Category { get; set; }
        public string? SubCategory { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsSynced { get; set; }
        public string? CloudId { get; set; }
        public bool IsLowStock { get; set; }

        /// <summary>
        /// True when the name starts with "Diverse", using a culture-sensitive, case-sensitive
        /// comparison; a null name gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsDiverse => Name != null && Name.StartsWith("Diverse");

        /// <summary>
        /// Alias for Name: reads and writes go to the same value.
        /// </summary>
        [JsonIgnore]
        public string ProductName
        {
            get => Name;
            set => Name = value;
        }
    }
}
