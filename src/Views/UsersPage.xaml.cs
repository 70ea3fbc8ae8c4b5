/*
 * Lists users from UserBLL in a grid and lets the operator add, edit and delete users, reset
 * passwords, search and filter by role. _users holds the full list, and the grid shows either that
 * list or a filtered copy of it. Each change goes through UserBLL and then LoadUsers, which
 * refills _users and reapplies whichever filter, text or role, was used last. The grid is bound
 * and filled only after the page's Loaded event fires.
 */
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace ZalnoRix.Views
{
    public partial class UsersPage : UserControl
    {
        /// <summary>
        /// Master list that the grid shows when no filter applies. The filters build new
        /// collections from it and leave it unchanged.
        /// </summary>
        private ObservableCollection<User> _users = new ObservableCollection<User>();
        private readonly string currentUsername;
        private readonly string currentUserRole;
        /// <summary>
        /// Records which filter ran last so LoadUsers can reapply it: true means the role combo
        /// box, false means the search box.
        /// </summary>
        private bool _roleFilterLast;

        /// <summary>
        /// Chains to the parameterless constructor first, so the components exist and Loaded is
        /// hooked before the user details are stored.
        /// </summary>
        public UsersPage(string username, string role) : this()
        {
            currentUsername = username;
            currentUserRole = role;
        }

        public UsersPage()
        {
            InitializeComponent();
            this.Loaded += UsersPage_Loaded;
        }

        private void UsersPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Stops before binding if the named grid is missing, so LoadUsers does not run.
            if (UsersGrid == null)
            {
                MessageBox.Show("UsersGrid is null! Check XAML x:Name and x:Class.",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UsersGrid.ItemsSource = _users;
            LoadUsers();
        }

        private void LoadUsers()
        {
            _users.Clear();
            // A null result from UserBLL is treated as an empty list, which leaves the grid empty.
            var users = UserBLL.GetAllUsers() ?? new List<User>();
            foreach (var u in users)
                _users.Add(u);
            // Calls the filter handlers directly with a null event argument. Neither handler reads
            // its arguments.
            if (_roleFilterLast) RoleFilter_SelectionChanged(this, null);
            else SearchBox_TextChanged(this, null);
        }

        private void AddUserBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddEditUserDialog(null)
            {
                Owner = Window.GetWindow(this)
            };

            // Saves only when the dialog returns true and produced a user. Cancelling leaves the
            // stored data and the grid unchanged.
            if (dialog.ShowDialog() == true && dialog.User != null)
            {
                UserBLL.AddUser(dialog.User);
                LoadUsers();
                MessageBox.Show("User added successfully!", "Success",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditUserBtn_Click(object sender, RoutedEventArgs e)
        {
            // A null selection or a non-User item shows a prompt instead of opening the dialog.
            if (UsersGrid.SelectedItem is not User user)
            {
                MessageBox.Show("Please select a user to edit.", "Info",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new AddEditUserDialog(user)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && dialog.User != null)
            {
                UserBLL.UpdateUser(dialog.User);
                LoadUsers();
                MessageBox.Show("User updated successfully!", "Success",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void DeleteUserBtn_Click(object sender, RoutedEventArgs e)
        {
            if (UsersGrid.SelectedItem is not User user)
            {
                MessageBox.Show("Please select a user to delete.", "Info",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Deletes by Id only after an explicit Yes.
            if (MessageBox.Show($"Are you sure you want to delete '{user.Username}'?",
                                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                UserBLL.DeleteUser(user.Id);
                LoadUsers();
                MessageBox.Show("User deleted successfully!", "Success",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ResetPasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (UsersGrid.SelectedItem is not User user)
            {
                MessageBox.Show("Please select a user to reset password.", "Info",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Builds a 10-character password from letters and digits that leave out look-alikes
            // such as I, O, l, o, 0 and 1. Each character is drawn from a cryptographic random
            // source.
            string temporaryPassword = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 10);
            // The new password is saved through UpdateUser and shown to the operator only in the
            // message below.
            user.Password = temporaryPassword;
            UserBLL.UpdateUser(user);
            LoadUsers();
            MessageBox.Show($"Password reset for {user.Username}. Temporary password: {temporaryPassword}", "Info",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns early when the grid is not yet available.
            if (UsersGrid == null) return;
            _roleFilterLast = false;

            // Lower-cases once so the match below ignores case, e.g. "ADM" becomes "adm" and
            // matches a username or role containing "admin".
            string filter = SearchBox.Text?.Trim().ToLower() ?? "";

            // Empty or whitespace-only text shows the full master list again.
            if (string.IsNullOrEmpty(filter))
            {
                UsersGrid.ItemsSource = _users;
                return;
            }

            // A user with an empty username or role is skipped for that field, so no null is
            // lower-cased.
            var filtered = _users.Where(u =>
                (!string.IsNullOrEmpty(u.Username) && u.Username.ToLower().Contains(filter)) ||
                (!string.IsNullOrEmpty(u.Role) && u.Role.ToLower().Contains(filter))
            );

            // Binds a new collection, so later changes to _users show only when a filter or
            // LoadUsers runs again.
            UsersGrid.ItemsSource = new ObservableCollection<User>(filtered.ToList());
        }

        private void RoleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UsersGrid == null) return;
            _roleFilterLast = true;

            // A selected item that is not a ComboBoxItem is treated as no selection, and the full
            // list is shown.
            var roleComboItem = RoleFilter.SelectedItem as ComboBoxItem;

            if (roleComboItem == null)
            {
                UsersGrid.ItemsSource = _users;
                return;
            }

            var role = roleComboItem.Content as string;

            // Empty content or the "All roles" entry clears the filter.
            if (string.IsNullOrEmpty(role) || role == "All roles")
            {
                UsersGrid.ItemsSource = _users;
                return;
            }

            // Matches the role exactly and with case, unlike the search box.
            var filtered = _users.Where(u => u.Role == role);
            UsersGrid.ItemsSource = new ObservableCollection<User>(filtered.ToList());
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reloads from UserBLL and reapplies the last filter used.
            LoadUsers();
        }
    }
}
