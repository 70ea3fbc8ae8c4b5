/*
 * Checks product storage end to end against a freshly reset database. Each test first calls
 * TestDatabase.Reset, then drives ProductBLL and CategoryBLL and reads the results back, so a
 * category must exist before any product that names it.
 */
using System;
using System.Linq;
using Xunit;
using ZalnoRix.Business;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class StockTests
    {
        [Fact]
        public void ProductIsAddedEditedSearchedAndDeleted()
        {
            TestDatabase.Reset();
            var drinks = new Category { Name = "Drinks", TaxRate = 5m };
            CategoryBLL.AddCategory(drinks);
            var sub = new SubCategory { Name = "Soda", CategoryId = drinks.Id };
            CategoryBLL.AddSubCategory(sub);

            // The category is given in lower case. The asserts below expect it to be matched to
            // "Drinks", with the stored names, ids and tax rate filled in from it.
            var cola = new Product { Name = "Cola", Barcode = "5000112", UnitPrice = 300m, CostPrice = 200m, StockQuantity = 3, IsTaxable = true, Category = "drinks", SubCategory = "Soda" };
            Assert.True(ProductBLL.SaveProduct(cola));
            TestDatabase.AddProduct("Bread", 800m, 600m, 50);

            var stored = ProductBLL.GetProductById(cola.Id);
            Assert.Equal((drinks.Id, sub.Id, 5m), (stored.CategoryId, stored.SubCategoryId, stored.TaxRate));
            Assert.Equal(("Drinks", "Soda"), (stored.Category, stored.SubCategory));

            stored.UnitPrice = 350m;
            Assert.True(ProductBLL.SaveProduct(stored));
            var edited = ProductBLL.GetProductById(cola.Id);
            Assert.Equal((350m, drinks.Id, "Drinks"), (edited.UnitPrice, edited.CategoryId, edited.Category));
            // A name of only whitespace is expected to raise an exception rather than return
            // false.
            Assert.Throws<ArgumentException>(() => ProductBLL.SaveProduct(new Product { Name = " " }));

            Assert.Equal("Cola", ProductBLL.SearchProducts("col").Single().Name);
            Assert.Equal(cola.Id, ProductBLL.GetProductByBarcode("5000112").Id);
            // Cola's stock of 3 counts as low, while Bread's 50 does not.
            Assert.Equal("Cola", ProductBLL.GetLowStockProducts().Single().Name);
            Assert.Equal(2, ProductBLL.GetProductCount());

            Assert.True(ProductBLL.DeleteProduct(cola.Id));
            Assert.Null(ProductBLL.GetProductById(cola.Id));
        }

        [Fact]
        public void NonTaxableProductCarriesNoTaxAndStockAdjusts()
        {
            TestDatabase.Reset();
            CategoryBLL.AddCategory(new Category { Name = "Drinks", TaxRate = 5m });
            var water = TestDatabase.AddProduct("Water", 100m, 60m, 10, taxable: false, category: "Drinks");

            // Although its category has a 5% rate, a non-taxable product is expected to carry a
            // rate of 0.
            Assert.Equal(0m, ProductBLL.GetProductById(water.Id).TaxRate);
            Assert.True(ProductBLL.UpdateStock(water.Id, -4));
            // UpdateStock adds the signed change: 10 + (-4) = 6.
            Assert.Equal(6, ProductBLL.GetProductById(water.Id).StockQuantity);
            // Id 0 is expected to match no product, so the update reports false.
            Assert.False(ProductBLL.UpdateStock(0, 1));
        }
    }
}
