/*
 * Plain customer record with optional contact fields and a decimal debt balance, plus IsSynced and
 * CloudId values kept beside the local Id.
 */
namespace ZalnoRix.Models
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public decimal DebtBalance { get; set; }
        public bool IsSynced { get; set; }
        public string? CloudId { get; set; }
    }
}
