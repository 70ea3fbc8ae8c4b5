/*
 * Rebuilds a customer's ledger each time SelectedCustomer is set. Sales and debt payments come
 * from SalesBLL, are merged and sorted by date, and each entry gets a running balance. The two
 * display strings are computed from the rebuilt collection and re-announced after every load so
 * bound views refresh. Both use the default currency from the current settings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;

namespace ZalnoRix.ViewModels
{
    public class CustomerTransactionViewModel : INotifyPropertyChanged
    {
        private readonly SalesBLL _salesBLL = new SalesBLL();
        private Customer _selectedCustomer;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<CustomerLedgerEntry> LedgerHistory { get; } = new ObservableCollection<CustomerLedgerEntry>();

        public Customer SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                _selectedCustomer = value;
                LoadLedger();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sums TotalAmount over every entry; payment entries are built without setting it.
        /// </summary>
        public string TotalLifetimeSpentDisplay => $"{Currency}{LedgerHistory.Sum(e => e.TotalAmount):N2}";

        /// <summary>
        /// The last entry in date order holds the final running balance; an empty ledger shows 0.
        /// </summary>
        public string CurrentTotalBalanceDisplay => $"{Currency}{LedgerHistory.LastOrDefault()?.RunningBalance ?? 0m:N2}";

        private static string Currency => SettingsBLL.Instance.CurrentSettings.DefaultCurrency ?? "₦";

        /// <summary>Sales and debt payments, oldest first: a credit sale adds what was left owed, a payment takes its amount off.</summary>
        private void LoadLedger()
        {
            LedgerHistory.Clear();
            var entries = new List<(CustomerLedgerEntry Entry, decimal Change)>();
            // A null customer loads nothing, so the ledger is empty and both totals read zero.
            var sales = _selectedCustomer == null ? new List<Sale>() : _salesBLL.GetCustomerSales(_selectedCustomer.Id);
            var payments = _selectedCustomer == null ? new List<DebtPayment>() : _salesBLL.GetCustomerPayments(_selectedCustomer.Id);

            foreach (var sale in sales)
            {
                // Only a credit sale adds debt, equal to its unpaid part. A 5000 credit sale with
                // 2000 given records 3000 owed and 2000 paid; a non-credit sale always counts as
                // paid in full.
                decimal owed = sale.IsCredit ? sale.RemainingBalance : 0m;
                entries.Add((new CustomerLedgerEntry
                {
                    Date = sale.SaleDate,
                    Reference = sale.ReceiptNumber,
                    Description = string.Join(", ", sale.Items.Select(i => $"{i.Quantity} x {i.ProductName}")),
                    TotalAmount = sale.TotalAmount,
                    AmountPaid = sale.TotalAmount - owed,
                    DebtCreated = owed
                }, owed));
            }
            foreach (var payment in payments)
            {
                entries.Add((new CustomerLedgerEntry
                {
                    Date = payment.PaymentDate,
                    Reference = $"PAY-{payment.Id:D6}",
                    Description = $"Debt payment ({payment.PaymentMethod})",
                    AmountPaid = payment.AmountPaid
                }, -payment.AmountPaid));
            }

            decimal balance = 0m;
            // OrderBy is stable, so entries with equal dates keep sales before payments. A credit
            // sale leaving 3000 followed by a 1000 payment gives running balances of 3000 and
            // 2000.
            foreach (var (entry, change) in entries.OrderBy(e => e.Entry.Date))
            {
                balance += change;
                entry.RunningBalance = balance;
                LedgerHistory.Add(entry);
            }

            OnPropertyChanged(nameof(TotalLifetimeSpentDisplay));
            OnPropertyChanged(nameof(CurrentTotalBalanceDisplay));
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
