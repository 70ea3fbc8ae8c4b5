/*
 * Lets the user browse debts, search them, see the items of a selected debt's sale, record a
 * payment against it, print a receipt and export a customer statement. Selecting a grid row sets
 * _selectedDebt, which the payment and export handlers read and ResetDisplay clears. Debt list
 * loads, searches and payment writes run through Task.Run, and their results are bound to the
 * grids after the await returns to the UI thread. After a successful payment the list is reloaded
 * and the selection and inputs are cleared.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Helpers;
using System.Threading.Tasks;

namespace ZalnoRix.Views
{
    public partial class DebtManagerWindow : Window
    {
        /// <summary>
        /// Set by the grid's selection handler and cleared by ResetDisplay; the payment and export
        /// handlers refuse to act while it is null.
        /// </summary>
        private Debt _selectedDebt;
        private Settings _settings;

        public DebtManagerWindow()
        {
            InitializeComponent();
            // Falls back to a new Settings object so later reads of its properties need no null
            // check on the object itself.
            _settings = SettingsBLL.Instance.CurrentSettings ?? new Settings();
            LoadDebts();
        }

        /// <summary>
        /// async void lets the constructor and handlers start a reload without awaiting it, so
        /// every exception must be caught here because none can reach a caller.
        /// </summary>
        private async void LoadDebts()
        {
            try
            {
                var debts = await Task.Run(() => DebtDAL.GetAllDebts());
                // Clearing the source first makes the grid drop its current rows before the new
                // list is bound.
                dgDebts.ItemsSource = null;
                dgDebts.ItemsSource = debts;
            }
            catch (Exception ex)
            {
                Logger.Error("DebtManagerWindow: LoadDebts failed", ex);
                MessageBox.Show($"Error loading debts: {ex.Message}", "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchTerm = txtSearch.Text.Trim();
            try
            {
                // An empty box restores the full list instead of running a search.
                if (string.IsNullOrEmpty(searchTerm)) { LoadDebts(); return; }
                var filtered = await Task.Run(() => DebtDAL.SearchDebts(searchTerm));
                // If the text changed while this search ran, the result is stale; dropping it
                // stops a slower "ab" search from overwriting the rows of a newer "abc" search.
                if (searchTerm != txtSearch.Text.Trim()) return;
                dgDebts.ItemsSource = filtered;
            }
            catch (Exception ex) { Logger.Error("Search failed", ex); }
        }

        private void btnExportPDF_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDebt == null)
            {
                MessageBox.Show("Please select a customer record from the list first.", "Selection Required");
                return;
            }

            try
            {
                string cur = _settings.DefaultCurrency ?? "₦";
                string bName = _settings.BusinessName ?? "Briririx Solutions";

                // Builds a Customer from the debt row for the statement generator, using the
                // debt's Balance as the customer's balance.
                var customer = new Customer 
                { 
                    Id = _selectedDebt.CustomerId,
                    Name = _selectedDebt.CustomerName ?? "Valued Customer",
                    PhoneNumber = _selectedDebt.PhoneNumber ?? "N/A",
                    DebtBalance = _selectedDebt.Balance
                };

                // History is every sale of the customer when the customer id is positive,
                // otherwise only the sale linked to the debt, otherwise an empty list.
                List<Sale> allHistory = new List<Sale>();
                if (_selectedDebt.CustomerId > 0)
                {
                    allHistory = SaleDAL.GetSalesByCustomerId(_selectedDebt.CustomerId);
                }
                else if (_selectedDebt.SaleId.HasValue)
                {
                    var s = SaleDAL.GetSaleById(_selectedDebt.SaleId.Value);
                    if (s != null) allHistory.Add(s);
                }

                string logo = _settings.ReceiptLogoPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png");
                // Statements folder under the user's Documents folder, created if it does not
                // exist yet.
                string saveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZalnoRix", "Statements");
                if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);

                string filePath = CustomerReportHelper.GenerateStatement(customer, allHistory, bName, logo, cur);

                // Opens the generated file through the shell with its associated application, only
                // when the file exists.
                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("PDF Generation failed", ex);
                MessageBox.Show($"Error generating statement: {ex.Message}", "Export Failed");
            }
        }

        private void dgDebts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast yields null when nothing is selected, such as after ResetDisplay clears the
            // selection, and then the display is reset.
            _selectedDebt = dgDebts.SelectedItem as Debt;
            if (_selectedDebt != null)
            {
                lblSelectedCustomer.Text = _selectedDebt.CustomerName;
                // Prefills the full balance in N2 format, e.g. 1500 becomes "1,500.00", which
                // decimal.TryParse accepts in the payment handler because its default style allows
                // group separators.
                txtPayAmount.Text = _selectedDebt.Balance.ToString("N2");
                
                if (_selectedDebt.SaleId.HasValue)
                {
                    // Debts without a sale id show no items.
                    dgDebtItems.ItemsSource = SaleDAL.GetSaleItems(_selectedDebt.SaleId.Value);
                }
                else
                {
                    dgDebtItems.ItemsSource = null;
                }
            }
            else { ResetDisplay(); }
        }

        private async void btnRecordPayment_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDebt == null) { MessageBox.Show("Please select a debt record to process payment.", "Selection Required"); return; }

            if (!decimal.TryParse(txtPayAmount.Text, out decimal amountPaid))
            { MessageBox.Show("Please enter a valid numeric amount.", "Input Error"); return; }

            if (amountPaid <= 0) { MessageBox.Show("Amount must be greater than zero.", "Invalid Amount"); return; }

            // Overpayment is capped at the balance after confirmation; e.g. balance 800 and entry
            // 1000 shows change 200 and records 800.
            if (amountPaid > _selectedDebt.Balance)
            {
                decimal change = amountPaid - _selectedDebt.Balance;
                var res = MessageBox.Show($"This amount exceeds the current balance.\n\nBalance: {_settings.DefaultCurrency}{_selectedDebt.Balance:N2}\n" +
                                          $"Change to return: {_settings.DefaultCurrency}{change:N2}\n\nProceed with full settlement?", "Confirm Settlement", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.No) return;
                amountPaid = _selectedDebt.Balance;
            }

            // Payment method is the selected combo item's text, or "Cash" when nothing is
            // selected.
            string method = (cmbPaymentMethod.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Cash";
            // Local copy, because _selectedDebt can be changed or cleared by selection events
            // while the awaits below are pending.
            var debt = _selectedDebt;
            // Disabled to block duplicate submissions during the attempts; the finally block
            // re-enables it.
            btnRecordPayment.IsEnabled = false;

            try
            {
                bool success = false;
                // Up to three attempts with a 500 ms pause between them and none after the last,
                // so a failing payment waits about 1 s plus three calls; a false result is
                // reported as a busy database.
                int retries = 3;
                
                while (retries > 0)
                {
                    success = await Task.Run(() => DebtDAL.ProcessPayment(debt.Id, amountPaid, method));
                    if (success) break;
                    retries--;
                    if (retries > 0) await Task.Delay(500);
                }

                if (success)
                {
                    // Updates the in-memory balance so the receipt shows the amount still owed
                    // before the list is reloaded.
                    debt.Balance -= amountPaid;
                    var printRes = MessageBox.Show("Payment recorded successfully! Would you like to print a payment receipt?", "Success", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (printRes == MessageBoxResult.Yes)
                    {
                        PrintDebtReceiptInternal(debt, amountPaid, method, _settings);
                    }

                    LoadDebts();
                    ResetDisplay();
                }
                else
                {
                    MessageBox.Show("The database is currently busy. Please close any open reports and try again.", "Database Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Payment Processing UI Error", ex);
                MessageBox.Show($"An error occurred: {ex.Message}", "Error");
            }
            finally { btnRecordPayment.IsEnabled = true; }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e) => ResetDisplay();

        /// <summary>
        /// Prints to the receipt printer named in settings; failures are logged and shown here so
        /// they do not undo the recorded payment.
        /// </summary>
        private void PrintDebtReceiptInternal(Debt debt, decimal amountPaid, string method, Settings settings)
        {
            try
            {
                string printerName = settings.ReceiptPrinterName ?? "";
                if (string.IsNullOrEmpty(printerName))
                {
                    MessageBox.Show("Printer not configured in Settings.", "Printer Error");
                    return;
                }
                // Paper size 2 selects 42 characters per line; any other value selects 32.
                int width = (settings.ReceiptPaperSize == 2) ? 42 : 32;
                var printer = new EscPosPrinter(printerName, width);
                printer.PrintDebtReceipt(debt, amountPaid, method, 
                    settings.BusinessName ?? "ZALNORIX",
                    settings.BusinessAddress ?? "",
                    settings.BusinessPhone ?? "",
                    settings.DefaultCurrency ?? "₦",
                    settings.ReceiptLogoPath);
            }
            catch (Exception ex) { Logger.Error("Debt Receipt Printing Failed", ex); MessageBox.Show($"Printing Error: {ex.Message}", "Hardware Error"); }
        }

        /// <summary>
        /// Setting SelectedItem to null raises the selection handler, which sees null and calls
        /// this method once more.
        /// </summary>
        private void ResetDisplay()
        {
            lblSelectedCustomer.Text = "None Selected";
            txtPayAmount.Clear();
            dgDebtItems.ItemsSource = null;
            _selectedDebt = null;
            dgDebts.SelectedItem = null;
        }
    }
}
