/*
 * A modal dialog that asks for a non-negative price and a quantity of at least 1. The caller reads
 * Price and Quantity only after ShowDialog returns true. Pressing Enter moves from the price box
 * to the quantity box and then submits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalnoRix.Views
{
    public partial class SetPriceWindow : Window
    {
        /// <summary>
        /// Set only by a successful OK; a cancelled dialog leaves it at 0.
        /// </summary>
        public decimal Price { get; private set; }
        public int Quantity { get; private set; }

        public SetPriceWindow(decimal defaultPrice = 0, int defaultQuantity = 1)
        {
            InitializeComponent();

            // A default of zero or less leaves the box empty instead of showing "0.00"; other
            // values are shown with two decimals in the current culture.
            PriceBox.Text = defaultPrice > 0 ? defaultPrice.ToString("F2") : "";
            QuantityBox.Text = defaultQuantity.ToString();

            Loaded += (s, e) =>
            {
                PriceBox.Focus();
                PriceBox.SelectAll();
            };
        }

        /// <summary>
        /// Enter in the price box moves focus to quantity; Enter in the quantity box runs the same
        /// validation as the OK button.
        /// </summary>
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (sender == PriceBox)
                {
                    QuantityBox.Focus();
                    QuantityBox.SelectAll();
                }
                else if (sender == QuantityBox)
                {
                    OkBtn_Click(this, new RoutedEventArgs());
                }
                e.Handled = true;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Parse Price and reject negatives
            if (!decimal.TryParse(PriceBox.Text.Replace("₦", "").Replace("$", "").Trim(), out decimal price) || price < 0)
            {
                MessageBox.Show("Please enter a valid numeric price.", "Invalid Price", MessageBoxButton.OK, MessageBoxImage.Warning);
                PriceBox.Focus();
                return;
            }

            if (!int.TryParse(QuantityBox.Text, out int quantity) || quantity < 1)
            {
                MessageBox.Show("Quantity must be at least 1.", "Invalid Quantity", MessageBoxButton.OK, MessageBoxImage.Warning);
                QuantityBox.Focus();
                return;
            }

            Price = price;
            Quantity = quantity;
            // Setting DialogResult closes the window and makes ShowDialog return true; the
            // properties are assigned just before it.
            this.DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
