/*
 * Sale line whose Quantity setter derives tax, total and profit from the price fields. UnitPrice,
 * CostPrice, TaxRate and IsTaxable must be set before Quantity; changing them afterwards leaves
 * those values stale.
 */
using System;
using Newtonsoft.Json;

namespace ZalnoRix.Models
{
    public class SaleItem
    {
        private int _quantity;

        public int Id { get; set; }
        public int SaleId { get; set; }
        public int ProductId { get; set; }
        public string? ProductName { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal CostPrice { get; set; }
        public decimal TaxRate { get; set; }
        public bool IsTaxable { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal Total { get; set; }
        public decimal Profit { get; set; }
        public int CategoryId { get; set; }

        // Setting the quantity recomputes the line: tax, total (price x qty + tax) and profit
        public int Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                // TaxRate is a percentage: price 1000, quantity 3 and rate 7.5 give 225.00 tax and
                // a Total of 3225. Only the tax is rounded to 2 places.
                TaxAmount = IsTaxable ? Math.Round(UnitPrice * value * (TaxRate / 100), 2) : 0m;
                Total = UnitPrice * value + TaxAmount;
                Profit = (UnitPrice - CostPrice) * value;
            }
        }

        [JsonIgnore]
        public Sale? ParentSale { get; set; }
    }
}
