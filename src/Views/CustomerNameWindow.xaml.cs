/*
 * A dialog that lets the user either pick an existing customer or type a name, exposing the
 * outcome through CustomerName, SelectedCustomerId and ShouldSaveToDatabase. Customers are loaded
 * once at construction. A typed name that matches a loaded customer, ignoring case, takes that
 * customer's id. Otherwise the typed name stands as a new customer and the save checkbox is
 * enabled. Focusing either control clears the other, so only one source is active at a time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;

namespace ZalnoRix.Views
{
    public partial class CustomerNameWindow : Window
    {
        /// <summary>
        /// This is the value callers get if nothing is picked or typed.
        /// </summary>
        public string CustomerName { get; private set; } = "Walk-in Customer";
        /// <summary>
        /// Null means the name is new or nothing was picked.
        /// </summary>
        public int? SelectedCustomerId { get; private set; }
        /// <summary>
        /// Reads the checkbox at call time rather than storing a copy.
        /// </summary>
        public bool ShouldSaveToDatabase => chkSaveToDb.IsChecked ?? false;

        private List<Customer> _allCustomers = new List<Customer>();

        public CustomerNameWindow()
        {
            InitializeComponent();
            LoadCustomers();
            txtNewCustomerName.Focus();
        }

        private void LoadCustomers()
        {
            try
            {
                // A null result or an exception both leave an empty list, so the dialog still
                // opens.
                _allCustomers = CustomerDAL.GetAllCustomers() ?? new List<Customer>();
                cmbExistingCustomers.ItemsSource = _allCustomers; 
            }
            catch (Exception ex)
            {
                _allCustomers = new List<Customer>();
                MessageBox.Show($"Error loading customers: {ex.Message}", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        

        private void cmbExistingCustomers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbExistingCustomers.SelectedItem is Customer selected)
            {
                SelectedCustomerId = selected.Id;
                CustomerName = selected.Name;
                
                // If they selected an existing customer, we don't need to ask to save again
                chkSaveToDb.IsChecked = false;
                // Disabled so an existing customer cannot be flagged for saving again.
                chkSaveToDb.IsEnabled = false;
                
                // Temporarily unsubscribe, clear text, then resubscribe
                txtNewCustomerName.TextChanged -= txtNewCustomerName_TextChanged;
                txtNewCustomerName.Clear();
                txtNewCustomerName.TextChanged += txtNewCustomerName_TextChanged;
            }
        }

        private void txtNewCustomerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            string input = txtNewCustomerName.Text.Trim();

            if (!string.IsNullOrWhiteSpace(input))
            {
                // Requires an exact match ignoring case, e.g. "john doe" matches "John Doe", and
                // CustomerName takes the stored spelling.
                var existing = _allCustomers.FirstOrDefault(c => c.Name.Equals(input, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    SelectedCustomerId = existing.Id;
                    CustomerName = existing.Name;
                    chkSaveToDb.IsChecked = false;
                    chkSaveToDb.IsEnabled = false;
                }
                else
                {
                    // Clearing the combo raises SelectionChanged with no item, which that handler
                    // ignores.
                    cmbExistingCustomers.SelectedIndex = -1;
                    SelectedCustomerId = null;
                    CustomerName = input;
                    chkSaveToDb.IsEnabled = true;
                }
            }
            else
            {
                // Blank text leaves SelectedCustomerId and CustomerName at their previous values.
                chkSaveToDb.IsChecked = false;
                chkSaveToDb.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clearing the text runs TextChanged with empty text, which unchecks and disables the save
        /// checkbox.
        /// </summary>
        private void cmbExistingCustomers_GotFocus(object sender, RoutedEventArgs e) => txtNewCustomerName.Clear();
        private void txtNewCustomerName_GotFocus(object sender, RoutedEventArgs e) => cmbExistingCustomers.SelectedIndex = -1;

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Only one of the two inputs has to be present.
            if (string.IsNullOrWhiteSpace(txtNewCustomerName.Text) && cmbExistingCustomers.SelectedItem == null)
            {
                MessageBox.Show("Please select an existing customer or enter a name for this record.", 
                    "Identification Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // On cancel the properties keep whatever values they had reached.
            this.DialogResult = false;
            this.Close();
        }
    }
}
