/*
 * Shows all debts with the total outstanding balance, a search box, a per-row statement button,
 * and buttons that open DebtManagerWindow as a modal dialog. Data calls here run synchronously on
 * the UI thread. The total is computed only in LoadDebts, so a search changes the rows but keeps
 * the total of the full list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Helpers;

namespace ZalnoRix.Views
{
    public partial class DebtPage : UserControl
    {
        public DebtPage()
        {
            InitializeComponent();
            LoadDebts();
        }

        private void LoadDebts()
        {
            try
            {
                var debts = DebtDAL.GetAllDebts();
                DebtGrid.ItemsSource = debts;

                // Sums RemainingBalance over every debt; an empty list gives 0, shown as the
                // currency followed by "0.00".
                decimal totalOutstanding = debts.Sum(d => d.RemainingBalance);
                string currency = SettingsBLL.Instance.CurrentSettings?.DefaultCurrency ?? "₦";
                TotalOwedText.Text = $"{currency}{totalOutstanding:N2}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading debts: {ex.Message}", "System Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GenerateStatement_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's Debt, so the statement is for the clicked row,
            // not the grid selection.
            if (sender is Button btn && btn.DataContext is Debt debt)
            {
                try
                {
                    var settings = SettingsBLL.Instance.CurrentSettings;
                    string cur = settings?.DefaultCurrency ?? "₦";
                    string bName = settings?.BusinessName ?? "Briririx Solutions";
                    
                    int customerId = debt.CustomerId;
                    var customer = new Customer 
                    { 
                        Id = customerId, 
                        Name = debt.CustomerName ?? "Valued Customer",
                        PhoneNumber = debt.PhoneNumber,
                        DebtBalance = debt.RemainingBalance
                    };

                    // Same history rule as the manager window: all customer sales, else the linked
                    // sale, else nothing.
                    List<Sale> allHistory = new List<Sale>();
                    if (customerId > 0)
                    {
                        allHistory = SaleDAL.GetSalesByCustomerId(customerId);
                    }
                    else if (debt.SaleId.HasValue)
                    {
                        var s = SaleDAL.GetSaleById(debt.SaleId.Value);
                        if (s != null) allHistory.Add(s);
                    }

                    // The logo always comes from the application's Assets folder here, not from
                    // the settings path.
                    string logo = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png");
                    string filePath = CustomerReportHelper.GenerateStatement(customer, allHistory, bName, logo, cur);

                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to generate statement: {ex.Message}", "Print Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = SearchBox.Text.Trim();
            // An empty or whitespace query reloads the full list and recomputes the total.
            if (string.IsNullOrWhiteSpace(query)) { LoadDebts(); return; }
            var filteredDebts = DebtDAL.SearchDebts(query);
            DebtGrid.ItemsSource = filteredDebts;
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            LoadDebts();
        }

        /// <summary>
        /// Both buttons open the same manager window without passing the clicked debt.
        /// </summary>
        private void PayDebt_Click(object sender, RoutedEventArgs e) => OpenManager();

        private void ViewHistory_Click(object sender, RoutedEventArgs e) => OpenManager();

        private void OpenManager()
        {
            try
            {
                var mgr = new DebtManagerWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // ShowDialog blocks until the window closes; closing via the title bar returns
                // false, so payments made in the dialog also appear after the reload.
                if (mgr.ShowDialog() == true || mgr.DialogResult == false) LoadDebts();
            }
            catch (Exception ex) { MessageBox.Show("Could not open Debt Manager: " + ex.Message); }
        }
    }
}
