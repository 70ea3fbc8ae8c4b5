/*
 * Serialised settings with defaults for currency, receipt printing, email sending and licence
 * state. SmtpUser and SmtpPassword are JsonIgnore aliases, so each value is stored once, under
 * SenderEmail and EmailAppPassword.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalnoRix.Models
{
    public class Settings
    {
        /// <summary>
        /// Together with ObjectCreationHandling.Replace in SettingsBLL, a saved list replaces these
        /// defaults on load instead of being appended to them.
        /// </summary>
        public List<string> SupportedCurrencies { get; set; } = new List<string> { "₦", "$", "€" };
        public string DefaultCurrency { get; set; } = "₦";

        public string BusinessName { get; set; } = string.Empty;
        public string BusinessAddress { get; set; } = string.Empty;
        public string BusinessPhone { get; set; } = string.Empty;
        public string BusinessTaxID { get; set; } = string.Empty;
        public int TaxMode { get; set; }

        public string? ReceiptPrinterName { get; set; }
        public string PrinterConnectionType { get; set; } = "USB";
        public int ReceiptPaperSize { get; set; } = 1;
        public bool AutoOpenCashDrawer { get; set; }
        public bool ShowQrInReceipt { get; set; }
        public string? ReceiptFooterMessage { get; set; }
        public string? ReceiptLogoPath { get; set; }

        public string? FirebaseUrl { get; set; }
        public string? BranchName { get; set; }

        public string? SenderEmail { get; set; }
        public string? ReceiverEmail { get; set; }
        public string? EmailAppPassword { get; set; }
        public string SmtpHost { get; set; } = "smtp.gmail.com";
        public int SmtpPort { get; set; } = 587;
        public bool SmtpEnableSsl { get; set; } = true;

        [JsonIgnore]
        public string? SmtpUser
        {
            get => SenderEmail;
            set => SenderEmail = value;
        }

        [JsonIgnore]
        public string? SmtpPassword
        {
            get => EmailAppPassword;
            set => EmailAppPassword = value;
        }

        public bool IsLocked { get; set; }
        public bool IsActivated { get; set; }
        public DateTime SubscriptionExpiry { get; set; }

        /// <summary>
        /// Keys are category ids. Newtonsoft writes integer dictionary keys as JSON property-name
        /// strings and parses them back to int on load.
        /// </summary>
        public Dictionary<int, decimal> CategoryTaxRates { get; set; } = new Dictionary<int, decimal>();
    }
}
