/*
 * Sign-in dialog: the button checks both boxes, asks UserBLL.Login for the user and, when one
 * comes back, keeps it in SignedInUser and closes with DialogResult true; otherwise the password
 * box is cleared and the dialog stays open.
 */
using System.Windows;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;

namespace ZalnoRix.Views
{
    public partial class LoginWindow : Window
    {
        public User SignedInUser { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => txtUsername.Focus();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace counts as a password, but not as a username.
            if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrEmpty(txtPassword.Password))
            {
                MessageBox.Show("Enter your username and password.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SignedInUser = UserBLL.Login(txtUsername.Text, txtPassword.Password);
            if (SignedInUser == null)
            {
                MessageBox.Show("Wrong username or password.", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
                txtPassword.Clear();
                return;
            }
            DialogResult = true;
        }
    }
}
