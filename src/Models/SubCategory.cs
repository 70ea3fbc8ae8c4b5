/*
 * Plain data row naming a sub-category under the category in CategoryId.
 */
namespace ZalnoRix.Models
{
    public class SubCategory
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
