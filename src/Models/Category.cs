/*
 * Plain data row for a product category that carries its own tax rate.
 */
namespace ZalnoRix.Models
{
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal TaxRate { get; set; }
    }
}
