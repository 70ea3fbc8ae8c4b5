/*
 * Holds one process-wide cart as an observable collection for the till view to bind to. Every
 * change and the total take the same lock, so concurrent callers don't interleave. Adding a line
 * merges by product id. The total sums each line's precomputed Total, so tax is already included.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ZalnoRix.Models;

namespace ZalnoRix.BusinessLogic
{
    /// <summary>The till's cart, shown by SalesPage.</summary>
    public static class CartManager
    {
        private static readonly object _cartLock = new object();

        public static ObservableCollection<SaleItem> CartItems { get; } = new ObservableCollection<SaleItem>();

        public static string CurrentCurrency { get; private set; } = "₦";

        public static void ChangeCurrency(string currency)
        {
            if (!string.IsNullOrWhiteSpace(currency)) CurrentCurrency = currency;
        }

        /// <summary>Adds a line; a product already in the cart has its quantity raised instead.</summary>
        public static void AddCustomItem(SaleItem item)
        {
            if (item == null) return;
            lock (_cartLock)
            {
                // Only positive product ids are merged; an item with id 0 or below always becomes
                // its own row. Raising Quantity on the existing line makes the SaleItem setter
                // recompute its tax, total and profit.
                var existing = item.ProductId > 0 ? CartItems.FirstOrDefault(i => i.ProductId == item.ProductId) : null;
                if (existing != null) existing.Quantity += item.Quantity;
                else CartItems.Add(item);
            }
        }

        public static void RemoveProduct(SaleItem item)
        {
            lock (_cartLock) CartItems.Remove(item);
        }

        public static void ClearCart()
        {
            lock (_cartLock) CartItems.Clear();
        }

        public static decimal GetCartTotal()
        {
            lock (_cartLock) return CartItems.Sum(i => i.Total);
        }
    }
}
