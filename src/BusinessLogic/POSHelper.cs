using System;
using ZalnoRix.Models;

namespace ZalnoRix.BusinessLogic
{
    public static class POSHelper
    {
        /// <summary>
        /// Prompts the user for a manual price (for Diverse Products).
        /// </summary>
        /// <param name="product">Diverse product requiring manual pricing.</param>
        /// <returns>The manually entered price, or 0 if the user cancels/inputs an invalid amount.</returns>
        public static decimal GetManualPrice(Product product)
        {
            // A null product throws here instead of returning 0, so a missing product is never
            // mistaken for a cancelled or rejected price entry.
            if (product == null) throw new ArgumentNullException(nameof(product));

            // Build the price input dialog
            var inputDialog = new System.Windows.Window
            {
                Width = 350,
                Height = 150,
                Title = $"Enter price for '{product.Name}'",
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                ResizeMode = System.Windows.ResizeMode.NoResize
            };

            var stackPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(10) };
            // The box starts with the stored unit price at two decimals (1234.5 shows as 1,234.50
            // with comma grouping), and that text is parsed back under the same culture on OK.
            var priceInput = new System.Windows.Controls.TextBox
            {
                Text = product.UnitPrice.ToString("N2"),
                Margin = new System.Windows.Thickness(0, 5, 0, 5)
            };
            var okButton = new System.Windows.Controls.Button
            {
                Content = "OK",
                Width = 80,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Only the OK button sets DialogResult to true; closing the window any other way makes
            // ShowDialog return false, which falls through to 0.
            okButton.Click += (s, e) => { inputDialog.DialogResult = true; };
            stackPanel.Children.Add(priceInput);
            stackPanel.Children.Add(okButton);
            inputDialog.Content = stackPanel;

            priceInput.Focus();

            // Validate the price is numeric and not negative
            if (inputDialog.ShowDialog() == true && decimal.TryParse(priceInput.Text, out decimal price) && price >= 0)
            {
                // Zero passes this check, so a returned 0 covers cancel, unparsable text, a
                // negative amount and a typed zero alike.
                return price;
            }

            return 0;
        }

        /// <summary>
        /// Converts a product into a SaleItem, applying manual pricing if required.
        /// </summary>
        /// <param name="product">The product</param>
        /// <param name="quantity">The quantity to add</param>
        /// <returns>The populated SaleItem, or null when no price was given for a diverse product</returns>
        public static SaleItem AddProductToSale(Product product, int quantity = 1)
        {
            // Unlike GetManualPrice, a null product returns null here rather than throwing.
            if (product == null) return null;

            // Determine the unit price based on whether it's a diverse product
            decimal unitPrice = product.IsDiverse
                ? GetManualPrice(product)
                : product.UnitPrice;
            // A diverse product with a zero or cancelled price yields null so nothing is added;
            // fixed-price products pass even at a zero unit price.
            if (product.IsDiverse && unitPrice <= 0) return null;

            // TaxRate is a percentage and tax is kept unrounded: 3 × 10.00 at 7.5 gives 2.25.
            var saleItem = new SaleItem
            {
                ProductName = product.Name,
                Quantity = quantity,
                UnitPrice = unitPrice,
                Total = unitPrice * quantity,
                IsTaxable = product.IsTaxable,
                TaxRate = product.TaxRate,
                TaxAmount = product.IsTaxable ? (unitPrice * quantity * (product.TaxRate / 100)) : 0
            };

            // Total is set to the pre-tax line amount above and becomes tax-inclusive here: 30.00
            // + 2.25 = 32.25.
            saleItem.Total += saleItem.TaxAmount;
            return saleItem;
        }

        /// <summary>
        /// Calculates tax for a sale item.
        /// </summary>
        /// <param name="item">The sale item</param>
        /// <returns>The calculated tax amount</returns>
        public static decimal CalculateTax(SaleItem item)
        {
            // Non-taxable items return 0 whatever their TaxRate holds.
            if (item == null || !item.IsTaxable)
                return 0;

            // Rounded to two places with the default to-even midpoint rule: 1 × 0.30 at 7.5 gives
            // 0.0225, which becomes 0.02.
            return Math.Round(item.UnitPrice * item.Quantity * (item.TaxRate / 100), 2);
        }

        /// <summary>
        /// Calculates the total for a sale item, including tax if applicable.
        /// </summary>
        /// <param name="item">The sale item</param>
        /// <returns>The calculated total amount</returns>
        public static decimal CalculateTotal(SaleItem item)
        {
            if (item == null) return 0;

            // Use CalculateTax method for consistent tax calculation
            decimal taxAmount = CalculateTax(item);
            // The tax added here is the rounded figure, so this total can differ by a cent from a
            // Total built from an unrounded TaxAmount.
            return item.UnitPrice * item.Quantity + taxAmount;
        }
    }
}
