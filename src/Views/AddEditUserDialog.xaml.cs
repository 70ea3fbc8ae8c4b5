/*
 * Modal form that adds or edits a user. The constructor prefills the fields from the user being
 * edited. Save builds a fresh User for the caller to read after DialogResult becomes true, so the
 * edited object itself is left unchanged.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalnoRix.Models;

namespace ZalnoRix.Views
{
    public partial class AddEditUserDialog : Window
    {
        public User User { get; private set; }

        private readonly User _editing;

        /// <summary>A null user adds a new one; a user edits that one.</summary>
        public AddEditUserDialog(User user)
        {
            InitializeComponent();
            _editing = user;
            if (user != null)
            {
                Title = $"Edit User: {user.Username}";
                txtFullName.Text = user.FullName;
                txtUsername.Text = user.Username;
                lblPassword.Text = "Password (leave empty to keep)";
                // If no combo item's text matches the user's role, the current selection is kept.
                cmbRole.SelectedItem = cmbRole.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Content == user.Role) ?? cmbRole.SelectedItem;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtUsername.Text))
            {
                MessageBox.Show("Username is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            User = new User
            {
                Id = _editing?.Id ?? 0,
                FullName = txtFullName.Text.Trim(),
                Username = txtUsername.Text.Trim(),
                Password = _editing != null && txtPassword.Password.Length == 0 ? _editing.Password : txtPassword.Password,
                Role = (cmbRole.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cashier"
            };
            DialogResult = true;
        }
    }
}
