/*
 * Generates an invoice and a customer statement as PDFs and reads their text back with PdfPig to
 * check that the figures and names appear. Spaces are removed from both the extracted text and the
 * expected strings, so the checks don't depend on how the extractor spaces words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using Xunit;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class PdfTests
    {
        public PdfTests()
        {
            // The helpers write under the Documents folder, which Linux may lack: give it one
            string documents = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalnorix-documents")).FullName;
            // Set in the constructor, which xUnit runs before each test, and pointed at a fixed
            // temp folder that is created if absent.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
        }

        private static string TextOf(string path)
        {
            using var pdf = PdfDocument.Open(path);
            return string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
        }

        private static string Squeeze(string text) => text.Replace(" ", "");

        [Fact]
        public void InvoiceOfACreditSaleHoldsItsItemsTotalAndBalanceDue()
        {
            // Rice is 2 × 1000 = 2000 plus 7.5% tax of 150, giving the 2150 line; with Beans at
            // 500 the total is 2650, and 1000 paid leaves 1650 due.
            var sale = new Sale { Id = 42, IsCredit = true, CustomerName = "Ada Obi", AmountGiven = 1000m, TotalAmount = 2650m, TaxTotal = 150m };
            sale.Items.Add(new SaleItem { ProductName = "Rice", UnitPrice = 1000m, IsTaxable = true, TaxRate = 7.5m, Quantity = 2 });
            sale.Items.Add(new SaleItem { ProductName = "Beans", UnitPrice = 500m, Quantity = 1 });

            // The logo path names no existing file, so the invoice must still render without a
            // logo.
            string text = TextOf(PdfInvoiceHelper.GenerateInvoice(sale, "Test Shop", "1 Market Road", "0800", "shop@example.com", "no-logo.png"));

            Assert.Contains(Squeeze($"Invoice #: {sale.ReceiptNumber}"), text);
            Assert.Contains("Rice", text);
            Assert.Contains(Squeeze($"₦{2150m:N2}"), text);
            Assert.Contains("Beans", text);
            Assert.Contains(Squeeze($"TOTAL: ₦{2650m:N2}"), text);
            Assert.Contains(Squeeze($"Balance Due: ₦{1650m:N2}"), text);
        }

        [Fact]
        public void StatementHoldsTheCustomerTheirSalesAndBalance()
        {
            var customer = new Customer { Id = 3, Name = "Bola Ade", PhoneNumber = "0803", DebtBalance = 2500m };
            var sales = new List<Sale>
            {
                new Sale { Id = 11, SaleDate = new DateTime(2026, 3, 1), PaymentMethod = "Cash", TotalAmount = 1000m },
                new Sale { Id = 12, SaleDate = new DateTime(2026, 3, 2), PaymentMethod = "Credit", TotalAmount = 3000m }
            };

            string text = TextOf(CustomerReportHelper.GenerateStatement(customer, sales, "Test Shop", "no-logo.png"));

            Assert.Contains("BolaAde", text);
            Assert.Contains(Squeeze($"Current Balance: ₦{2500m:N2}"), text);
            // Each sale row reads as date, invoice number from the sale Id, payment method and
            // amount, run together once spaces are removed.
            Assert.Contains(Squeeze($"2026-03-01Invoice #11Cash₦{1000m:N2}"), text);
            Assert.Contains(Squeeze($"2026-03-02Invoice #12Credit₦{3000m:N2}"), text);

            // A name with characters a file name can't hold still gets its statement, in the Statements folder
            customer.Name = "Ade/Sons";
            string path = CustomerReportHelper.GenerateStatement(customer, sales, "Test Shop", "no-logo.png");
            Assert.Equal("Statements", Path.GetFileName(Path.GetDirectoryName(path)));
            Assert.Contains("Ade/Sons", TextOf(path));
        }
    }
}
