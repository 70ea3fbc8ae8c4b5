/*
 * A flat row for showing a sale in a grid, with its date kept as text.
 */
namespace ZalnoRix.Models
{
    public class SaleGrid
    {
        public int Id { get; set; }
        public string SaleDate { get; set; }
        public string PaymentMethod { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal AmountGiven { get; set; }
        public decimal Change { get; set; }
    }
}
