using System;
using System.Collections.Generic;
using System.Linq;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.Helpers;
using ZalnoRix.BusinessLogic;

namespace ZalnoRix.Business
{
    /// <summary>
    /// Write and list methods catch data-layer exceptions, log them, and return false or an empty
    /// list. The lookups by ID or barcode and a non-blank keyword search let those exceptions reach
    /// the caller. Null products and failed validation also throw.
    /// </summary>
    public static class ProductBLL
    {
        /// <summary>
        /// Updates the stock quantity for a given product.
        /// </summary>
        /// <param name="productId">The ID of the product to update.</param>
        /// <param name="quantityChange">The amount to change the current quantity by.</param>
        /// <returns>True if the update was successful; otherwise, false.</returns>
        public static bool UpdateStock(int productId, int quantityChange)
        {
            if (productId <= 0) return false;
            try
            {
                // Alias to AdjustStock for consistency across the application
                return AdjustStock(productId, quantityChange);
            }
            catch (Exception ex)
            {
                Logger.Error($"BLL: Error in UpdateStock for ID {productId}", ex);
                return false;
            }
        }

        /// <summary>
        /// quantityChange is passed through unchecked, so a negative value lowers stock.
        /// Non-positive IDs return false without calling the data layer.
        /// </summary>
        public static bool AdjustStock(int productId, int quantityChange)
        {
            if (productId <= 0) return false;
            try { return ProductDAL.AdjustStock(productId, quantityChange); }
            catch (Exception ex) { Logger.Error($"BLL: Error adjusting stock for product ID {productId}", ex); return false; }
        }

        /// <summary>
        /// Adds or updates a product in the inventory.
        /// </summary>
        /// <param name="product">The product object to save.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public static bool SaveProduct(Product product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));

            // Settings are read once here and passed on, so AddProduct and UpdateProduct do not
            // fetch them again.
            var settings = SettingsBLL.Instance.GetSettings();
            // An Id of zero or less marks a new record. Any positive Id is routed to update.
            if (product.Id <= 0)
            {
                // New Product - treat as add
                return AddProduct(product, settings);
            }
            else
            {
                // Existing Product - treat as update
                return UpdateProduct(product, settings);
            }
        }

        public static bool AddProduct(Product product, Settings settings = null)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            
            // Order matters. ApplyCategoryTax looks up rates by CategoryId, so names must be
            // mapped first. Validation runs last, on the final values, and throws
            // ArgumentException outside the try, so invalid input reaches the caller as an
            // exception rather than false.
            MapCategoryIds(product);
            ApplyCategoryTax(product, settings ?? SettingsBLL.Instance.GetSettings());
            ValidateProduct(product);

            try { return ProductDAL.AddProduct(product); }
            catch (Exception ex) { Logger.Error($"BLL: Error adding product '{product.Name}'", ex); return false; }
        }

        public static bool UpdateProduct(Product product, Settings settings = null)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (product.Id <= 0) throw new ArgumentException("Invalid product ID for update.");

            // Same order as AddProduct: map category IDs, then apply tax, then validate.
            MapCategoryIds(product);
            ApplyCategoryTax(product, settings ?? SettingsBLL.Instance.GetSettings());
            ValidateProduct(product);

            try { return ProductDAL.UpdateProduct(product); }
            catch (Exception ex) { Logger.Error($"BLL: Error updating product '{product.Name}'", ex); return false; }
        }

        /// <summary>
        /// Retrieves all products from the database.
        /// </summary>
        /// <returns>A list of all products.</returns>
        public static List<Product> GetAllProducts()
        {
            // A null result from the data layer becomes an empty list, so this method never
            // returns null.
            try { return ProductDAL.GetProducts() ?? new List<Product>(); }
            catch (Exception ex) { Logger.Error("BLL: Error fetching all products", ex); return new List<Product>(); }
        }

        /// <summary>
        /// Retrieves a product matching the barcode exactly.
        /// </summary>
        public static Product GetProductByBarcode(string barcode)
        {
            // A blank or whitespace barcode returns null without querying.
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            return ProductDAL.GetProductByBarcode(barcode);
        }

        /// <summary>
        /// Retrieves a product by its unique ID.
        /// </summary>
        /// <param name="id">The product ID.</param>
        /// <returns>The product if found; otherwise, null.</returns>
        public static Product GetProductById(int id)
        {
            if (id <= 0) return null;
            return ProductDAL.GetProductById(id);
        }

        /// <summary>
        /// Deletes a product.
        /// </summary>
        /// <param name="productId">The ID of the product.</param>
        /// <returns>True if deleted successfully.</returns>
        public static bool DeleteProduct(int productId)
        {
            if (productId <= 0) return false;
            try { return ProductDAL.DeleteProduct(productId); }
            catch (Exception ex) { Logger.Error($"BLL: Error deleting product ID {productId}", ex); return false; }
        }

        /// <summary>
        /// Searches products by keyword; returns all products when the keyword is empty.
        /// </summary>
        public static List<Product> SearchProducts(string keyword)
        {
            // A blank keyword falls back to GetAllProducts and gets its error handling.
            if (string.IsNullOrWhiteSpace(keyword)) return GetAllProducts();
            return ProductDAL.SearchProducts(keyword) ?? new List<Product>();
        }

        /// <summary>
        /// Retrieves the total count of products in the inventory.
        /// </summary>
        /// <returns>Number of products.</returns>
        public static int GetProductCount()
        {
            // Any failure reads as zero products, the same as an empty inventory, and nothing is
            // logged.
            try { return ProductDAL.GetProductCount(); }
            catch { return 0; }
        }

        /// <summary>
        /// Retrieves products with stock quantity below the specified threshold.
        /// </summary>
        /// <param name="threshold">Stock limit (default is 5).</param>
        /// <returns>List of low stock products.</returns>
        public static List<Product> GetLowStockProducts(int threshold = 5)
        {
            try { return ProductDAL.GetLowStockProducts(threshold) ?? new List<Product>(); }
            catch { return new List<Product>(); }
        }

        #region Private Helper Methods

        /// <summary>
        /// Maps category and subcategory names to their respective IDs.
        /// </summary>
        private static void MapCategoryIds(Product product)
        {
            // 1. Resolve Category
            if (!string.IsNullOrWhiteSpace(product.Category))
            {
                var categories = CategoryBLL.GetAllCategories();
                // Names are matched case-insensitively, and the first match wins if names repeat.
                // With no match, CategoryId keeps its previous value.
                var category = categories.FirstOrDefault(c => c.Name.Equals(product.Category, StringComparison.OrdinalIgnoreCase));
                if (category != null)
                {
                    product.CategoryId = category.Id;
                }
            }

            // 2. Resolve SubCategory (Requires CategoryId to be already resolved)
            if (!string.IsNullOrWhiteSpace(product.SubCategory) && product.CategoryId > 0)
            {
                // Subcategories are searched only under the resolved category, so the same name
                // under another category will not match.
                var subCategories = CategoryBLL.GetSubCategoriesByCategory(product.CategoryId);
                var subCategory = subCategories.FirstOrDefault(s => s.Name.Equals(product.SubCategory, StringComparison.OrdinalIgnoreCase));
                if (subCategory != null)
                {
                    product.SubCategoryId = subCategory.Id;
                }
            }
        }

        /// <summary>
        /// Calculates the tax amount based on the product's unit price, tax rate and taxable status.
        /// </summary>
        /// <param name="product">The product being evaluated.</param>
        /// <returns>The calculated tax amount.</returns>
        public static decimal CalculateTaxAmount(Product product)
        {
            // A null product, a non-taxable product, or a rate of zero or less all give 0.
            if (product == null || !product.IsTaxable || product.TaxRate <= 0)
                return 0m;

            // TaxRate is a percentage. Example: 10.10 at 5% gives 0.505, which rounds away from
            // zero to 0.51 (banker's rounding would give 0.50).
            return Math.Round(product.UnitPrice * (product.TaxRate / 100m), 2, MidpointRounding.AwayFromZero);
        }

        private static void ApplyCategoryTax(Product product, Settings settings)
        {
            // Non-taxable products always leave with TaxRate 0, overwriting any stored rate.
            if (!product.IsTaxable)
            {
                product.TaxRate = 0m;
                return;
            }

            // A rate in settings for this CategoryId overrides the category's own TaxRate. With
            // neither, the rate becomes 0. settings may be null.
            if (settings?.CategoryTaxRates != null && settings.CategoryTaxRates.TryGetValue(product.CategoryId, out decimal settingRate))
            {
                product.TaxRate = settingRate;
                return;
            }

            // Fallback to category rate
            var category = CategoryBLL.GetCategoryById(product.CategoryId);
            product.TaxRate = category?.TaxRate ?? 0m;
        }

        /// <summary>
        /// Calculates the total price of an item including tax if applicable.
        /// </summary>
        public static decimal CalculateTotalPrice(decimal unitPrice, int quantity, decimal taxRate, bool isTaxable)
        {
            // Tax applies to the whole line, and only the taxed total is rounded; an untaxed
            // subtotal is returned unrounded. Example: 3 × 10.10 at 5% gives 30.30 + 1.515 =
            // 31.815, returned as 31.82.
            decimal subTotal = unitPrice * quantity;
            if (!isTaxable || taxRate <= 0) return subTotal;

            decimal tax = subTotal * (taxRate / 100m);
            return Math.Round(subTotal + tax, 2, MidpointRounding.AwayFromZero);
        }

        private static void ValidateProduct(Product product)
        {
            if (string.IsNullOrWhiteSpace(product.Name))
                throw new ArgumentException("Product name is required.");
            
            // Zero price and zero stock pass; only negative values are rejected.
            if (product.UnitPrice < 0)
                throw new ArgumentException("Unit price cannot be negative.");
            
            if (product.StockQuantity < 0)
                throw new ArgumentException("Stock quantity cannot be negative.");
        }
        #endregion
    }
}
