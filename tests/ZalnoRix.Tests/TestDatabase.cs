using System.IO;
using Xunit;
using ZalnoRix.Business;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;
using ZalnoRix.Models;

// All tests share the app's one SQLite file and settings file: run them one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoRix.Tests
{
    internal static class TestDatabase
    {
        /// <summary>A fresh database, default settings and an empty cart.</summary>
        public static void Reset()
        {
            // File.Delete does nothing when the file is missing, so Reset also works on the first
            // run.
            File.Delete(DatabaseHelper.DatabasePath);
            // Settings live in their own file and would otherwise carry over from the last test.
            SettingsBLL.Instance.SaveSettings(new Settings());
            // The cart is static and outlives each test.
            CartManager.ClearCart();
            // Initialize runs after the delete so it builds a new empty database.
            DatabaseHelper.Initialize();
        }

        public static Product AddProduct(string name, decimal price, decimal cost, int stock, bool taxable = false, string category = null, string barcode = "")
        {
            var product = new Product { Name = name, UnitPrice = price, CostPrice = cost, StockQuantity = stock, IsTaxable = taxable, Category = category, Barcode = barcode };
            // Saving fills in the product's Id, which callers use afterwards.
            Assert.True(ProductBLL.SaveProduct(product));
            return product;
        }

        public static SaleItem Line(Product product, int quantity)
        {
            // Price and tax come from the product, and only the quantity is set here.
            var item = SalesBLL.GetSaleItemFromProduct(product);
            item.Quantity = quantity;
            return item;
        }
    }
}
