/*
 * Shell for the signed-in user: it shows the user's name and role and opens on the sales page.
 * Each navigation click puts a newly built page, chosen by the button's Tag, into PageHost, so a
 * page's state is not kept between visits. The sync button runs SyncManager.SyncToCloud and
 * reports success or the error in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;

namespace ZalnoRix.Views
{
    public partial class MainWindow : Window
    {
        private readonly User _user;

        public MainWindow(User user)
        {
            InitializeComponent();
            _user = user;
            txtSignedIn.Text = $"{user.Username} ({user.Role})";
            PageHost.Content = new SalesPage(user.Username, user.Role);
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            string username = _user.Username, role = _user.Role;
            // A Tag matching none of these names, null included, falls back to the sales page.
            PageHost.Content = ((Button)sender).Tag switch
            {
                "Inventory" => new InventoryManagement(username, role),
                "Debts" => new DebtPage(),
                "Reports" => new ReportsPage(username, role),
                "Customers" => new CustomerTransactionPage(),
                "Users" => new UsersPage(username, role),
                "Settings" => new SettingsPage(username, role),
                _ => new SalesPage(username, role)
            };
        }

        private async void SyncNow_Click(object sender, RoutedEventArgs e)
        {
            // Turned off while the sync runs so clicks cannot overlap; finally turns it back on
            // after success or failure.
            btnSyncNow.IsEnabled = false;
            try
            {
                await SyncManager.SyncToCloud();
                MessageBox.Show("Cloud sync finished.", "Sync", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cloud sync failed: " + ex.Message, "Sync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSyncNow.IsEnabled = true;
            }
        }
    }
}
