/*
 * Sells through SalesBLL into a fresh database and checks what the reports built on those stored
 * sales return: profit and loss totals, a daily profit series and an Excel export, then a
 * customer's ledger with running balances through CustomerTransactionViewModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.ViewModels;

namespace ZalnoRix.Tests
{
    public class ReportsTests
    {
        private readonly SalesBLL _salesBLL = new SalesBLL();

        /// <summary>
        /// With no amount given, the sale is paid in full at its line total; passing an amount
        /// makes it a credit sale with that much paid.
        /// </summary>
        private Sale Sell(Product product, int quantity, DateTime date, int? customerId = null, decimal? given = null)
        {
            var sale = new Sale { SaleDate = date, CustomerId = customerId, Items = new List<SaleItem> { TestDatabase.Line(product, quantity) } };
            sale.IsCredit = given.HasValue;
            sale.AmountGiven = given ?? sale.Items.Sum(i => i.Total);
            Assert.True(_salesBLL.ProcessSale(sale) > 0);
            return sale;
        }

        [Fact]
        public void ProfitLossChartAndExcelFollowStoredSales()
        {
            TestDatabase.Reset();
            var rice = TestDatabase.AddProduct("Rice", 1000m, 800m, 20, taxable: true);
            var today = DateTime.Today.AddHours(10);
            Sell(rice, 2, today.AddDays(-2));
            Sell(rice, 1, today);

            // Revenue 2150 + 1075 = 3225 includes tax of 150 + 75 = 225, and cost is 3 × 800 =
            // 2400. Net profit is therefore 3225 − 225 − 2400 = 600, and 20 is 600 as a share of
            // the 3000 revenue before tax.
            var report = new ReportsBLL().GenerateProfitLossReport(today.AddDays(-2), today);
            Assert.Equal(2, report.TotalTransactions);
            Assert.Equal(3225m, report.TotalRevenue);
            Assert.Equal(225m, report.TotalTax);
            Assert.Equal(600m, report.NetProfit);
            Assert.Equal(2400m, report.TotalCost);
            Assert.Equal(20m, report.ProfitMargin);

            var points = new ReportsBLL().GetDailyProfitChartData(today.AddDays(-2), today);
            // One point for each day in the range, with 0 for the day without sales: 2 × 200, then
            // 0, then 1 × 200.
            Assert.Equal(new[] { 400m, 0m, 200m }, points.Select(p => p.Profit));
            Assert.Equal(today.AddDays(-1).ToString("MMM dd"), points[1].DateLabel);

            string path = Path.Combine(Path.GetTempPath(), $"zalnorix-report-{Guid.NewGuid()}.xlsx");
            new ReportsBLL().ExportSalesToExcel(_salesBLL.GetSalesHistory(today.AddDays(-2), today), path, "Test Shop");
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet("Sales Report");
                Assert.Equal("TEST SHOP", ws.Cell(1, 1).GetString());
                // Row 5 holds today's 1075 sale and row 6 the older 2150 one, in the order
                // GetSalesHistory returns them.
                Assert.Equal(new[] { 1075m, 2150m }, new[] { ws.Cell(5, 4).GetValue<decimal>(), ws.Cell(6, 4).GetValue<decimal>() });
                Assert.Equal("TOTALS:", ws.Cell(8, 3).GetString());
                Assert.Equal(3225m, ws.Cell(8, 4).GetValue<decimal>());
                Assert.Equal(600m, ws.Cell(8, 6).GetValue<decimal>());
            }
            File.Delete(path);
        }

        [Fact]
        public void LedgerListsSalesAndPaymentsWithRunningBalance()
        {
            TestDatabase.Reset();
            var rice = TestDatabase.AddProduct("Rice", 1000m, 800m, 20);
            int bola = CustomerDAL.CreateCustomer("Bola", "0803");
            Sell(rice, 1, DateTime.Now.AddHours(-2), bola);
            // Three rice cost 3000 with 500 paid, leaving a 2500 debt that the payment below cuts
            // to 1500.
            Sell(rice, 3, DateTime.Now.AddHours(-1), bola, given: 500m);
            DebtDAL.ProcessPayment(DebtDAL.GetAllDebts().Single().Id, 1000m, "Cash");

            var vm = new CustomerTransactionViewModel { SelectedCustomer = CustomerDAL.GetCustomerById(bola) };

            Assert.Equal(new[] { 0m, 2500m, 1500m }, vm.LedgerHistory.Select(e => e.RunningBalance));
            Assert.Equal(new[] { 1000m, 500m, 1000m }, vm.LedgerHistory.Select(e => e.AmountPaid));
            Assert.Equal("Debt payment (Cash)", vm.LedgerHistory[2].Description);
            Assert.Equal($"₦{1500m:N2}", vm.CurrentTotalBalanceDisplay);
            // Lifetime spend counts both sales in full, 1000 + 3000, however much was paid on
            // them.
            Assert.Equal($"₦{4000m:N2}", vm.TotalLifetimeSpentDisplay);
        }
    }
}
