/*
 * Prints receipts through EscPosPrinter to a loopback TCP listener acting as a network printer and
 * captures the raw bytes. The tests check the text, the money formatting, the init and cut
 * commands, and that no printed line exceeds 32 characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class EscPosPrinterTests
    {
        [Fact]
        public void SaleReceiptCarriesItemsTotalAndCutWithinPaperWidth()
        {
            var sale = new Sale { Id = 7, ProcessedBy = "ada", TotalAmount = 2500m, AmountGiven = 3000m, Change = 500m };
            sale.Items.Add(new SaleItem { ProductName = "Bread", UnitPrice = 500m, Quantity = 2 });
            sale.Items.Add(new SaleItem { ProductName = "Extra Large Family Size Chocolate Biscuits Tin", UnitPrice = 1500m, Quantity = 1 });

            // The currency symbol passed is ₦, yet the expected text shows N, so the printed bytes
            // carry a plain letter for it.
            string text = Print(p => p.PrintReceipt(sale, "Zalno Stores", "1 Market Road", "0800", "Thank you!", "₦", null));

            Assert.StartsWith("\x1B@", text, StringComparison.Ordinal);
            Assert.Contains("Zalno Stores", text);
            Assert.Contains("Bread", text);
            // 2 × 500 = 1000 on the item's own line; the long biscuit name has to wrap to fit 32
            // columns, so only one word of it is checked.
            Assert.Matches(@"2 x N500\.00 +N1,000\.00", text);
            Assert.Contains("Chocolate", text);
            Assert.Matches(@"1 x N1,500\.00 +N1,500\.00", text);
            Assert.Matches(@"TOTAL +N2,500\.00", text);
            Assert.Contains("\x1DV", text, StringComparison.Ordinal);
            Assert.All(PrintedLines(text), line => Assert.True(line.Length <= 32, line));
        }

        [Fact]
        public void PaymentReceiptShowsBalanceLeft()
        {
            var debt = new Debt { CustomerName = "Musa", TotalAmount = 5000m, Balance = 3000m };

            // Balance left shows the debt's Balance as given, 3000, not 3000 less the 2000 paid.
            string text = Print(p => p.PrintDebtReceipt(debt, 2000m, "Cash", "Zalno Stores", "", "", "₦", null));

            Assert.Matches(@"Amount paid +N2,000\.00", text);
            Assert.Matches(@"Balance left +N3,000\.00", text);
        }

        private static string Print(Action<EscPosPrinter> print)
        {
            SettingsBLL.Instance.CurrentSettings.PrinterConnectionType = "Network";
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task<byte[]> received = Task.Run(() =>
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    using var bytes = new MemoryStream();
                    // Reads until the printer side closes its connection, so Result below waits
                    // for the whole job.
                    client.GetStream().CopyTo(bytes);
                    return bytes.ToArray();
                });
                print(new EscPosPrinter($"127.0.0.1:{port}", 32));
                // Latin1 maps each byte to one character, keeping the escape bytes intact for the
                // asserts.
                return Encoding.Latin1.GetString(received.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        private static IEnumerable<string> PrintedLines(string text)
        {
            // Splits on line feeds and drops each segment's text up to its last control byte, so
            // command bytes ahead of a line don't count toward its width.
            return text.Split('\n').Select(segment => Regex.Replace(segment, @"^.*[\x00-\x1F]", ""));
        }
    }
}
