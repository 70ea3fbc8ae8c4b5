/*
 * Exercises the SQLite layer from empty and older files: the startup order of Initialize, settings
 * and migrations; records written through each DAL surviving a second Initialize; a refusal by the
 * database reaching the caller as an exception; and old tables gaining migrated columns with their
 * defaults while keeping their rows.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task StartupStepsLetTheSeededAdminLogInAndSell()
        {
            // Deleting the file makes the next connection create an empty one, so every table and
            // seed comes from this run.
            File.Delete(DatabaseHelper.DatabasePath);

            DatabaseHelper.Initialize();
            await SettingsBLL.Instance.InitialiseAsync();
            await DatabaseMigration.ApplyPendingMigrationsAsync();

            // The seeded admin's salted hash must verify through Login, and the Role comes from
            // the seed.
            Assert.Equal("Admin", UserBLL.Login("admin", "123456").Role);
            var sale = new Sale { AmountGiven = 500m, Items = new List<SaleItem> { new SaleItem { ProductName = "Diverse Fish", UnitPrice = 500m, CostPrice = 500m, Quantity = 1 } } };
            Assert.True(new SalesBLL().ProcessSale(sale) > 0);
            // A sale with no customer is given Id 1, the walk-in customer that the schema script
            // inserts.
            Assert.Equal(1, sale.CustomerId);
            Assert.Equal("Walk-in Customer", CustomerDAL.GetCustomerById(1).Name);
        }

        [Fact]
        public void FreshDatabaseTakesRecordsThroughTheDalsAndKeepsThemOnRestart()
        {
            TestDatabase.Reset();
            var product = new Product { Name = "Milk", UnitPrice = 450m, CostPrice = 300m, StockQuantity = 12 };
            Assert.True(ProductDAL.AddProduct(product));
            int customerId = CustomerDAL.CreateCustomer("Chidi", "0701");
            // Asking again for the same name, this time without a phone, returns the existing
            // customer's Id instead of a new row.
            Assert.Equal(customerId, CustomerDAL.CreateCustomer("Chidi"));
            var sale = new Sale { CustomerId = customerId, CustomerName = "Chidi", TotalAmount = 900m, AmountGiven = 900m, Items = new List<SaleItem> { TestDatabase.Line(product, 2) } };
            // Stock goes from 12 to 10 after this, and the line total is 2 × 450 = 900, as the
            // asserts below check.
            int saleId = SaleDAL.AddSale(sale);
            var debt = new Debt { CustomerId = customerId, CustomerName = "Chidi", TotalAmount = 200m, Balance = 200m };
            DebtDAL.AddDebtRecord(debt);

            // Stands in for a restart: the IF NOT EXISTS script leaves every table and row in
            // place.
            DatabaseHelper.Initialize();

            Assert.Equal(10, ProductDAL.GetProductById(product.Id).StockQuantity);
            Assert.Equal("0701", CustomerDAL.GetCustomerById(customerId).PhoneNumber);
            Assert.Equal(900m, SaleDAL.GetSaleItems(saleId)[0].Total);
            Assert.Equal(saleId, Assert.Single(SaleDAL.GetSalesByCustomerId(customerId)).Id);
            // Chid finds Chidi, so the search matches part of a name.
            Assert.Equal(200m, Assert.Single(DebtDAL.SearchDebts("Chid")).Balance);
            Assert.True(debt.Id > 0);

            // A debt the database refuses is not reported as saved
            using (var conn = DatabaseHelper.GetConnection())
            {
                // The trigger aborts every insert into Debts, so AddDebtRecord must throw.
                new SQLiteCommand("CREATE TRIGGER RefuseDebts BEFORE INSERT ON Debts BEGIN SELECT RAISE(ABORT, 'constraint failed'); END", conn).ExecuteNonQuery();
            }
            Assert.Throws<SQLiteException>(() => DebtDAL.AddDebtRecord(new Debt { CustomerId = customerId, CustomerName = "Chidi", TotalAmount = 50m, Balance = 50m }));
        }

        [Fact]
        public async Task OlderDatabaseGainsMigratedColumnsAndKeepsItsRows()
        {
            File.Delete(DatabaseHelper.DatabasePath);
            using (var conn = DatabaseHelper.GetConnection())
            {
                // Builds Sales and SaleItems without the currency, exchange rate, tax, category,
                // cost and profit columns, holding one 700 sale.
                new SQLiteCommand(@"
                    CREATE TABLE Sales (Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleDate TEXT NOT NULL, PaymentMethod TEXT NOT NULL, TotalAmount REAL NOT NULL, AmountGiven REAL, Change REAL, TaxTotal REAL);
                    CREATE TABLE SaleItems (Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleId INTEGER NOT NULL, ProductId INTEGER, ProductName TEXT, Quantity REAL NOT NULL, UnitPrice REAL NOT NULL, Total REAL NOT NULL);
                    INSERT INTO Sales (SaleDate, PaymentMethod, TotalAmount) VALUES ('2024-01-05 10:00:00', 'Cash', 700);
                    INSERT INTO SaleItems (SaleId, ProductId, ProductName, Quantity, UnitPrice, Total) VALUES (1, 0, 'Yam', 1, 700, 700);", conn).ExecuteNonQuery();
            }

            // Initialize only adds the missing tables here; the migration then adds the columns
            // with defaults, so the existing row reads ₦, 1.0 and zeros.
            DatabaseHelper.Initialize();
            await DatabaseMigration.ApplyPendingMigrationsAsync();

            using (var conn = DatabaseHelper.GetConnection())
            {
                Assert.Equal("₦", new SQLiteCommand("SELECT Currency FROM Sales WHERE Id = 1", conn).ExecuteScalar());
                Assert.Equal(1.0, new SQLiteCommand("SELECT ExchangeRate FROM Sales WHERE Id = 1", conn).ExecuteScalar());
                Assert.Equal(0.0, System.Convert.ToDouble(new SQLiteCommand("SELECT TaxAmount + TaxRate + CategoryId FROM SaleItems WHERE ProductName = 'Yam'", conn).ExecuteScalar()));
            }
        }
    }
}
