/*
 * Shows products in a grid bound to an ObservableCollection, filters them in memory by search
 * text, and gates add, edit and delete on the role string passed in. Products load through
 * Task.Run and are copied into the collection on the dispatcher, after which the current filter is
 * applied again. Add and edit open AddProductWindow as a dialog and reload only when it returns
 * true; delete reloads only when ProductBLL reports success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalnoRix.Models;
using ZalnoRix.Business;
using ZalnoRix.Helpers;

namespace ZalnoRix.Views
{
    public partial class InventoryManagement : UserControl
    {
        /// <summary>
        /// Holds the full unfiltered list; the grid shows it directly when the search is empty and
        /// a filtered copy otherwise.
        /// </summary>
        private ObservableCollection<Product> _products;
        private readonly string currentUsername;
        private readonly string currentUserRole;

        public InventoryManagement(string username, string role)
        {
            InitializeComponent();
            currentUsername = username;
            currentUserRole = role;
            _products = new ObservableCollection<Product>();
            
            try
            {
                dgProducts.ItemsSource = _products;
                // Starts the load without awaiting it, so the constructor returns at once; load
                // errors are handled inside LoadProductsAsync.
                _ = LoadProductsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing Inventory: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The parameterless form uses role "Manager", which passes the add and edit checks but not
        /// the delete check.
        /// </summary>
        public InventoryManagement() : this("Admin", "Manager") { }

        private async Task LoadProductsAsync()
        {
            try
            {
                // A null result becomes an empty list, so the copy loop below needs no null check.
                var products = await Task.Run(() => ProductBLL.GetAllProducts()) ?? new List<Product>();
                // The collection is bound to the grid, so it is changed on the UI thread through
                // the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _products.Clear();
                    foreach (var p in products) _products.Add(p);
                    // Applies the filter again so text typed before or during the load still
                    // filters the new rows.
                    ApplyFilter();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load stock data: {ex.Message}", "Database Error");
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) => ApplyFilter();
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            if (_products == null) return;
            // Lower-casing the query and fields makes matching case-insensitive; null text counts
            // as an empty query.
            string query = txtSearch.Text?.Trim().ToLower() ?? "";

            if (string.IsNullOrEmpty(query))
            {
                dgProducts.ItemsSource = _products;
                return;
            }

            // Keeps products whose name, SKU, barcode or category contains the query, e.g. "ab"
            // matches SKU "XAB-1"; null fields never match. The list is a snapshot, refreshed only
            // when the filter runs again.
            var filtered = _products.Where(p => 
                (p.Name?.ToLower().Contains(query) ?? false) ||
                (p.Sku?.ToLower().Contains(query) ?? false) ||
                (p.Barcode?.ToLower().Contains(query) ?? false) ||
                (p.Category?.ToLower().Contains(query) ?? false)
            ).ToList();
            
            dgProducts.ItemsSource = filtered;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Only the exact, case-sensitive roles "Admin" and "Manager" may add; any other value,
            // including null, is refused.
            if (currentUserRole != "Admin" && currentUserRole != "Manager")
            {
                MessageBox.Show("You do not have permission to add stock.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var addWindow = new AddProductWindow { Owner = Window.GetWindow(this) };
            if (addWindow.ShowDialog() == true) _ = LoadProductsAsync();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (currentUserRole != "Admin" && currentUserRole != "Manager")
            {
                MessageBox.Show("You do not have permission to edit stock.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (dgProducts.SelectedItem is Product selected)
            {
                var editWindow = new AddProductWindow(selected) { Owner = Window.GetWindow(this) };
                if (editWindow.ShowDialog() == true) _ = LoadProductsAsync();
            }
            else MessageBox.Show("Please select a product from the list to edit.", "Selection Required");
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deleting is limited to the exact role "Admin".
            if (currentUserRole != "Admin")
            {
                MessageBox.Show("Only Administrators can delete products.", "Security Notice");
                return;
            }

            if (dgProducts.SelectedItem is Product selected)
            {
                if (MessageBox.Show($"Permanently remove '{selected.Name}'?\nThis cannot be undone.", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // A false result from the delete keeps the list as it is and shows a failure
                    // message.
                    if (ProductBLL.DeleteProduct(selected.Id)) _ = LoadProductsAsync();
                    else MessageBox.Show("Could not delete product. It may be linked to sales.", "Delete Failed");
                }
            }
        }

        /// <summary>
        /// Reloads without awaiting; errors are handled inside LoadProductsAsync.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _ = LoadProductsAsync();
    }
}
