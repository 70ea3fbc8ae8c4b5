/*
 * Lets the user view and edit the application's settings and email a copy of the database file as
 * a backup. LoadSettingsUI copies a Settings object from the shared SettingsBLL into the controls.
 * Saving writes every control back into that same object, persists it on a worker thread,
 * announces the default currency, then reloads the controls from storage. The backup reads its
 * fields on the UI thread, then sends the file over SMTP on a worker thread while its button is
 * disabled. Errors are appended to a log file and shown in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;
using ZalnoRix.Helpers;
using System.Net.Mail; // Required for Email Backup

namespace ZalnoRix.Views
{
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// The one Settings instance that loading fills and saving edits in place; it is replaced
        /// only by a reload or a reset.
        /// </summary>
        private Settings _currentSettings;
        private readonly SettingsBLL _settingsBLL = SettingsBLL.Instance;

        private string currentUsername;
        private string currentUserRole;

        /// <summary>
        /// Chains to the parameterless constructor, so the settings are already loaded into the
        /// controls before the username and role are stored.
        /// </summary>
        public SettingsPage(string username, string role) : this()
        {
            currentUsername = username;
            currentUserRole = role;
        }

        public SettingsPage()
        {
            InitializeComponent();
            LoadSettingsUI();
            this.SupportedCurrenciesBox.LostFocus += SupportedCurrenciesBox_LostFocus;
        }

        private void LoadSettingsUI()
        {
            try
            {
                // A null result falls back to a default Settings, so the control assignments below
                // never dereference null.
                _currentSettings = _settingsBLL.GetSettings() ?? new Settings();

                DefaultCurrencySelector.ItemsSource = _currentSettings.SupportedCurrencies;
                DefaultCurrencySelector.SelectedItem = _currentSettings.DefaultCurrency;
                SupportedCurrenciesBox.Text = string.Join(", ", _currentSettings.SupportedCurrencies);

                BusinessNameBox.Text = _currentSettings.BusinessName;
                BusinessAddressBox.Text = _currentSettings.BusinessAddress;
                BusinessPhoneBox.Text = _currentSettings.BusinessPhone;
                BusinessTaxIdBox.Text = _currentSettings.BusinessTaxID;

                // Matches the stored numeric tax mode against each item's Tag as text; if no Tag
                // matches, the selector keeps whatever selection it had.
                foreach (ComboBoxItem item in TaxModeSelector.Items)
                {
                    if (item.Tag?.ToString() == _currentSettings.TaxMode.ToString())
                    {
                        TaxModeSelector.SelectedItem = item;
                        break;
                    }
                }

                ReceiptPrinterNameBox.Text = _currentSettings.ReceiptPrinterName;

                foreach (ComboBoxItem item in PaperSizeSelector.Items)
                {
                    if (item.Tag?.ToString() == _currentSettings.ReceiptPaperSize.ToString())
                    {
                        PaperSizeSelector.SelectedItem = item;
                        break;
                    }
                }

                // A missing connection type shows as USB.
                PrinterConnectionSelector.Text = _currentSettings.PrinterConnectionType ?? "USB";
                AutoOpenDrawerCheck.IsChecked = _currentSettings.AutoOpenCashDrawer;

                ShowQrInReceiptCheck.IsChecked = _currentSettings.ShowQrInReceipt;
                FooterMessageBox.Text = _currentSettings.ReceiptFooterMessage ?? "";
                ReceiptLogoPathBox.Text = _currentSettings.ReceiptLogoPath ?? "";
                FirebaseUrlBox.Text = _currentSettings.FirebaseUrl ?? "";
                BranchNameBox.Text = _currentSettings.BranchName ?? "";

                // Pre-fill Email Backup Fields
                SenderEmailBox.Text = _currentSettings.SenderEmail ?? "";
                ReceiverEmailBox.Text = _currentSettings.ReceiverEmail ?? "";
                EmailAppPasswordBox.Password = _currentSettings.EmailAppPassword ?? "";
            }
            catch (Exception ex)
            {
                LogError("LoadSettingsUI", ex);
                MessageBox.Show("Error loading settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the default-currency choices from the comma list as soon as the box loses
        /// focus, so the picker matches the text before saving.
        /// </summary>
        private void SupportedCurrenciesBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Example: "USD, EUR, , EUR" splits into "USD", " EUR", " ", " EUR"; trimming and
            // dropping blanks leaves USD, EUR, EUR, and Distinct gives [USD, EUR]. Distinct is
            // case-sensitive, so "usd" and "USD" both stay.
            var currencies = SupportedCurrenciesBox.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(c => c.Trim())
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct()
                                .ToList();

            // Text with no codes leaves the previous choices in place instead of emptying the
            // picker.
            if (currencies.Any())
            {
                DefaultCurrencySelector.ItemsSource = currencies;
            }
        }

        // --- Email Backup Logic ---
        private async void BtnEmailBackup_Click(object sender, RoutedEventArgs e)
        {
            // Every control value is read here on the UI thread, because the worker thread below
            // must not touch WPF controls.
            string senderEmail = SenderEmailBox.Text.Trim();
            string receiverEmail = ReceiverEmailBox.Text.Trim();
            string appPassword = EmailAppPasswordBox.Password;
            string businessName = BusinessNameBox.Text;

            if (string.IsNullOrEmpty(senderEmail) || string.IsNullOrEmpty(receiverEmail) || string.IsNullOrEmpty(appPassword))
            {
                MessageBox.Show("Please fill in Sender Email, App Password, and Receiver Email to proceed.", "Missing Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 1. Locate Database
                string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalnoRix.db");
                // The backup looks for the database only beside the executable; if it is absent,
                // it stops before the button is disabled.
                if (!File.Exists(dbPath))
                {
                    MessageBox.Show("Database file not found. Ensure 'ZalnoRix.db' exists in the application folder.", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Disabling the button blocks a second send while one is running; the finally
                // block restores it on success and on failure.
                BtnEmailBackup.IsEnabled = false;
                BtnEmailBackup.Content = "📧 Sending Backup...";

                // An exception thrown by the send is rethrown at this await and reaches the catch
                // below.
                await Task.Run(() =>
                {
                    SendBackupEmail(senderEmail, appPassword, receiverEmail, dbPath, businessName);
                });

                MessageBox.Show("Database backup sent successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogError("EmailBackup", ex);
                MessageBox.Show($"Failed to send email: {ex.Message}\n\nNote: If using Gmail, ensure you are using an 'App Password'.", "Email Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnEmailBackup.IsEnabled = true;
                BtnEmailBackup.Content = "📧 Backup to Email";
            }
        }

        /// <summary>
        /// Sends the file at filePath as an attachment, authenticating with the sender address and
        /// password. It blocks until the send finishes, so it is run off the UI thread.
        /// </summary>
        private void SendBackupEmail(string from, string password, string to, string filePath, string businessName)
        {
            using (var mail = new MailMessage())
            {
                mail.From = new MailAddress(from);
                mail.To.Add(to);
                // The subject carries the local send time as year-month-day hour:minute.
                mail.Subject = $"POS Database Backup - {DateTime.Now:yyyy-MM-dd HH:mm}";
                mail.Body = $"Attached is the latest database backup for {businessName}.";

                var attachment = new Attachment(filePath);
                mail.Attachments.Add(attachment);

                // Gmail SMTP Configuration
                using (var smtp = new SmtpClient("smtp.gmail.com", 587))
                {
                    smtp.Credentials = new System.Net.NetworkCredential(from, password);
                    smtp.EnableSsl = true;
                    smtp.Send(mail);
                }
                // Disposing the attachment releases its handle on the database file once the send
                // is done.
                attachment.Dispose();
            }
        }
        // --- End Email Backup Logic ---

        private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsed exactly as in SupportedCurrenciesBox_LostFocus; an empty result stops the
                // save before any field changes.
                var currencies = SupportedCurrenciesBox.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(c => c.Trim())
                                    .Where(c => !string.IsNullOrWhiteSpace(c))
                                    .Distinct()
                                    .ToList();

                if (!currencies.Any())
                {
                    MessageBox.Show("Please provide at least one supported currency.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _currentSettings.SupportedCurrencies = currencies;
                // With no default chosen, the first parsed code becomes the default, e.g. [USD,
                // EUR] gives USD.
                _currentSettings.DefaultCurrency = DefaultCurrencySelector.SelectedItem?.ToString() ?? currencies.First();

                _currentSettings.BusinessName = BusinessNameBox.Text.Trim();
                _currentSettings.BusinessAddress = BusinessAddressBox.Text.Trim();
                _currentSettings.BusinessPhone = BusinessPhoneBox.Text.Trim();
                _currentSettings.BusinessTaxID = BusinessTaxIdBox.Text.Trim();

                // Tags must hold integers; int.Parse throws otherwise, the catch below reports it,
                // and the fields set before that point already hold their new values in memory.
                if (TaxModeSelector.SelectedItem is ComboBoxItem taxModeItem)
                    _currentSettings.TaxMode = int.Parse(taxModeItem.Tag.ToString());

                _currentSettings.ReceiptPrinterName = ReceiptPrinterNameBox.Text.Trim();
                _currentSettings.PrinterConnectionType = PrinterConnectionSelector.Text;

                if (PaperSizeSelector.SelectedItem is ComboBoxItem sizeItem)
                    _currentSettings.ReceiptPaperSize = int.Parse(sizeItem.Tag.ToString());

                _currentSettings.AutoOpenCashDrawer = AutoOpenDrawerCheck.IsChecked ?? false;
                _currentSettings.ShowQrInReceipt = ShowQrInReceiptCheck.IsChecked ?? false;
                _currentSettings.ReceiptFooterMessage = FooterMessageBox.Text.Trim();
                _currentSettings.ReceiptLogoPath = ReceiptLogoPathBox.Text;

                _currentSettings.FirebaseUrl = FirebaseUrlBox.Text.Trim();

                _currentSettings.BranchName  = BranchNameBox.Text.Trim();

                // Save Email Backup Credentials
                _currentSettings.SenderEmail = SenderEmailBox.Text.Trim();
                _currentSettings.ReceiverEmail = ReceiverEmailBox.Text.Trim();
                _currentSettings.EmailAppPassword = EmailAppPasswordBox.Password;

                // Fields are edited on the shared object before this call, so if the save throws,
                // the page's copy still holds the unsaved edits.
                await Task.Run(() => _settingsBLL.SaveSettings(_currentSettings));
                // Sent only after the save completes, so listeners are told of a default that is
                // already stored.
                SettingsBLL.NotifyCurrencyChanged(_currentSettings.DefaultCurrency);

                // Reloading shows what storage now returns rather than the raw text the user
                // typed.
                LoadSettingsUI();
                MessageBox.Show("Settings saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogError("BtnSaveSettings_Click", ex);
                MessageBox.Show("Save Failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only fills the path box; the path is stored when the user saves.
        /// </summary>
        private void SelectLogo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp",
                    Title = "Select Receipt Logo"
                };

                if (dialog.ShowDialog() == true)
                {
                    ReceiptLogoPathBox.Text = dialog.FileName;
                }
            }
            catch (Exception ex)
            {
                LogError("SelectLogo_Click", ex);
            }
        }

        /// <summary>
        /// Once the user confirms, this replaces the page's settings with a default Settings,
        /// stores it, and reloads the controls from storage.
        /// </summary>
        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Reset all settings to defaults?", "Confirm Reset", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _currentSettings = new Settings();
                await Task.Run(() => _settingsBLL.SaveSettings(_currentSettings));
                LoadSettingsUI();
            }
        }

        /// <summary>
        /// Appends a timestamped entry with the context, message and stack trace to
        /// SettingsErrors.log under LocalApplicationData\ZalnoRix\Logs.
        /// </summary>
        private void LogError(string context, Exception ex)
        {
            try
            {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string logDir = Path.Combine(basePath, "ZalnoRix", "Logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, "SettingsErrors.log");
                string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {context} | {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}";
                File.AppendAllText(logFile, entry);
            }
            catch { }
        }
    }
}
