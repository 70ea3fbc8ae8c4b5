/*
 * Drives selling through SalesBLL, DebtDAL, CustomerDAL and CartManager on a fresh database. It
 * covers cash and credit sales with their stored totals, stock and debt rows, debt payments moving
 * a debt's status, database failures reaching the caller, and the cart merging lines. TwoItemSale
 * builds the shared basket whose figures the tests check.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Xunit;
using ZalnoRix.Business;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class SellingTests
    {
        private readonly SalesBLL _salesBLL = new SalesBLL();

        /// <summary>
        /// Adds the Groceries category and two products each time it runs, so each test here calls
        /// it once, after Reset.
        /// </summary>
        private Sale TwoItemSale(decimal given, bool credit)
        {
            CategoryBLL.AddCategory(new Category { Name = "Groceries", TaxRate = 7.5m });
            var rice = TestDatabase.AddProduct("Rice", 1000m, 800m, 10, taxable: true, category: "Groceries");
            var beans = TestDatabase.AddProduct("Beans", 500m, 300m, 5);
            // Rice is 2 × 1000 plus 7.5% tax, which is 2150, and Beans is 500 untaxed, so the
            // basket is 2650 and a cash sale's change is the amount given minus 2650.
            return new Sale
            {
                PaymentMethod = credit ? "Credit" : "Cash",
                AmountGiven = given,
                Change = credit ? 0 : given - 2650m,
                ProcessedBy = "cashier1",
                IsCredit = credit,
                CustomerName = credit ? "Ada Obi" : null,
                ShouldSaveToCRM = credit,
                Items = new List<SaleItem> { TestDatabase.Line(rice, 2), TestDatabase.Line(beans, 1) }
            };
        }

        [Fact]
        public void CashSaleStoresItemsTotalsTaxProfitAndDeductsStock()
        {
            TestDatabase.Reset();
            var sale = TwoItemSale(3000m, credit: false);

            int id = _salesBLL.ProcessSale(sale);

            var stored = _salesBLL.GetSaleById(id);
            Assert.Equal(2650m, stored.TotalAmount);
            Assert.Equal(150m, stored.TaxTotal);
            // Profit is 2 × (1000 − 800) + (500 − 300) = 600; tax takes no part in it.
            Assert.Equal(600m, stored.TotalSaleProfit);
            Assert.Equal(350m, stored.Change);
            Assert.Equal("cashier1", stored.ProcessedBy);
            Assert.Equal(new[] { 2150m, 500m }, stored.Items.Select(i => i.Total));
            Assert.Equal(new[] { 400m, 200m }, stored.Items.Select(i => i.Profit));
            // Stock drops by each line's quantity: 10 − 2 = 8 and 5 − 1 = 4.
            Assert.Equal(8, ProductBLL.GetProductById(sale.Items[0].ProductId).StockQuantity);
            Assert.Equal(4, ProductBLL.GetProductById(sale.Items[1].ProductId).StockQuantity);
            Assert.Empty(DebtDAL.GetAllDebts());

            // An empty sale is refused with an exception instead of an Id.
            Assert.Throws<InvalidOperationException>(() => _salesBLL.ProcessSale(new Sale()));
        }

        [Fact]
        public void CreditSaleForNewCustomerCreatesCustomerAndRecordsDebt()
        {
            TestDatabase.Reset();
            var sale = TwoItemSale(1000m, credit: true);

            int id = _salesBLL.ProcessSale(sale);

            var customer = CustomerDAL.GetAllCustomers().Single(c => c.Name == "Ada Obi");
            var debt = Assert.Single(DebtDAL.GetAllDebts());
            Assert.Equal(id, debt.SaleId);
            Assert.Equal(customer.Id, debt.CustomerId);
            // The 2650 total less 1000 given leaves 1650, owed on both the debt and the new
            // customer's balance.
            Assert.Equal(1650m, debt.Balance);
            Assert.Equal("Unpaid", debt.Status);
            Assert.Equal(1650m, customer.DebtBalance);
        }

        [Fact]
        public void DebtPaymentsMoveDebtToPartialThenPaid()
        {
            TestDatabase.Reset();
            var sale = TwoItemSale(1000m, credit: true);
            _salesBLL.ProcessSale(sale);
            int debtId = DebtDAL.GetAllDebts().Single().Id;
            // Marks the customer synced first, so the assert below can show that a payment clears
            // the flag for the next sync.
            CustomerDAL.UpdateSyncStatus(sale.CustomerId.Value, true, "cloud-1");

            // 1650 − 650 = 1000 leaves the debt Partial; the 1000 that follows brings it to 0 and
            // Paid.
            Assert.True(DebtDAL.ProcessPayment(debtId, 650m, "Cash"));
            var debt = DebtDAL.GetAllDebts().Single();
            Assert.Equal(("Partial", 1000m), (debt.Status, debt.Balance));
            var customer = CustomerDAL.GetCustomerById(sale.CustomerId.Value);
            Assert.Equal((1000m, false), (customer.DebtBalance, customer.IsSynced));

            Assert.True(DebtDAL.ProcessPayment(debtId, 1000m, "Transfer"));
            debt = DebtDAL.GetAllDebts().Single();
            Assert.Equal(("Paid", 0m), (debt.Status, debt.Balance));
            Assert.Equal(0m, CustomerDAL.GetCustomerById(sale.CustomerId.Value).DebtBalance);
            Assert.Equal(2, DebtDAL.GetPaymentsForDebt(debtId).Count);

            // An unknown debt Id returns false instead of throwing.
            Assert.False(DebtDAL.ProcessPayment(9999, 10m, "Cash"));
        }

        [Fact]
        public void CustomerCallsPassADatabaseFailureOnToTheirCallers()
        {
            TestDatabase.Reset();
            using (var conn = DatabaseHelper.GetConnection())
            using (var cmd = new SQLiteCommand("DROP TABLE Customers", conn)) cmd.ExecuteNonQuery();

            // With Customers dropped, every customer query fails, so both calls must pass the
            // SQLiteException up; ThrowsAny also accepts subtypes.
            Assert.ThrowsAny<SQLiteException>(() => CustomerDAL.UpdateDebtBalance(1, 100m));
            Assert.ThrowsAny<SQLiteException>(() => CustomerDAL.GetAllCustomers());
        }

        [Fact]
        public void CartMergesTheSameProductAndFollowsQuantities()
        {
            TestDatabase.Reset();
            var cola = TestDatabase.AddProduct("Cola", 300m, 200m, 10, taxable: true);

            // The same product added twice merges into one line of quantity 2, while custom items
            // with no product stay separate lines, giving 3.
            CartManager.AddCustomItem(SalesBLL.GetSaleItemFromProduct(cola));
            CartManager.AddCustomItem(SalesBLL.GetSaleItemFromProduct(cola));
            CartManager.AddCustomItem(new SaleItem { ProductName = "Diverse Fish", Quantity = 1, UnitPrice = 700m, Total = 700m });
            CartManager.AddCustomItem(new SaleItem { ProductName = "Diverse Meat", Quantity = 1, UnitPrice = 900m, Total = 900m });

            Assert.Equal(3, CartManager.CartItems.Count);
            var line = CartManager.CartItems[0];
            Assert.Equal(2, line.Quantity);
            // Cola is 2 × 300 plus 7.5%, which is 645, and the two custom lines add 700 + 900.
            Assert.Equal(645m + 1600m, CartManager.GetCartTotal());

            // Raising Quantity recomputes the line's Total: 3 × 300 × 1.075 = 967.5.
            line.Quantity++;
            Assert.Equal(POSHelper.CalculateTotal(line), line.Total);
            Assert.Equal(967.5m + 1600m, CartManager.GetCartTotal());

            CartManager.RemoveProduct(line);
            Assert.Equal(1600m, CartManager.GetCartTotal());
        }
    }
}
