/*
 * User account row whose Role defaults to Cashier; AddEditUserDialog builds it from its form
 * fields.
 */
namespace ZalnoRix.Models
{
    public class User
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Role { get; set; } = "Cashier";
    }
}
