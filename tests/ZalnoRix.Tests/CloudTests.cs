using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Database;
using Firebase.Database.Query;
using FirebaseServer;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.DataAccess;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Port 0 picks a free port; the branch name Main Branch is read back under the key
        /// Main_Branch in both tests.
        /// </summary>
        private static FirebaseStandIn StartCloud()
        {
            var server = new FirebaseStandIn();
            server.Start(0);
            var settings = SettingsBLL.Instance.CurrentSettings;
            settings.FirebaseUrl = server.Url;
            settings.BranchName = "Main Branch";
            return server;
        }

        [Fact]
        public async Task SyncToCloudPushesRecordsAndMarksThemSynced()
        {
            TestDatabase.Reset();
            var rice = TestDatabase.AddProduct("Rice", 1000m, 800m, 10, category: null);
            var sale = new Sale { IsCredit = true, AmountGiven = 500m, CustomerName = "Ada Obi", ShouldSaveToCRM = true, Items = new List<SaleItem> { TestDatabase.Line(rice, 2) } };
            int saleId = new SalesBLL().ProcessSale(sale);
            // Two rice at 1000 make 2000, and the 500 given leaves a 1500 debt; this payment
            // brings it to the 1000 checked on the server.
            DebtDAL.ProcessPayment(DebtDAL.GetAllDebts().Single().Id, 500m, "Cash");
            // The server starts after the records exist, so the sync has to find them by their
            // unsynced flags.
            using var server = StartCloud();

            await SyncManager.SyncToCloud();

            var branch = server.Read("CloudMonitor/Main_Branch");
            // Sales sit under server-generated keys, so the test takes the only child instead of a
            // known key.
            var cloudSale = Assert.Single(branch["Sales"].Children()).First;
            Assert.Equal(2000m, (decimal)cloudSale["TotalAmount"]);
            Assert.Equal("Rice", (string)cloudSale["Items"][0]["ProductName"]);
            Assert.Equal(1000m, (decimal)branch["Debts"]["1"]["Balance"]);
            Assert.NotNull(branch["DebtPayments"]["1"]);
            Assert.NotNull(branch["Customers"][sale.CustomerId.ToString()]);
            Assert.NotNull(branch["Inventory"]["Products"][rice.Id.ToString()]);
            Assert.NotNull(branch["Status"]["LastSeen"]);
            Assert.NotEmpty(branch["ActivityLogs"].Children());

            Assert.True(new SalesBLL().GetSaleById(saleId).IsSynced);
            Assert.Empty(SaleDAL.GetUnsyncedSales());
            Assert.Empty(DebtDAL.GetUnsyncedDebts());
            Assert.Empty(DebtDAL.GetUnsyncedPayments());
            Assert.Empty(CustomerDAL.GetUnsyncedCustomers());
            Assert.Empty(ProductDAL.GetUnsyncedProducts());
        }

        [Fact]
        public async Task SalePostedByAnotherTillReachesOnSaleSynced()
        {
            TestDatabase.Reset();
            using var server = StartCloud();
            var received = new TaskCompletionSource<Sale>();
            var service = new FirebaseService(SettingsBLL.Instance.CurrentSettings);
            // TrySetResult lets later events arrive without throwing once the first has completed
            // the task.
            service.OnSaleSynced += s => received.TrySetResult(s);

            await new FirebaseClient(server.Url).Child("CloudMonitor").Child("Main_Branch").Child("Sales")
                .PostAsync(new Sale { Id = 77, TotalAmount = 4321m, Items = new List<SaleItem> { new SaleItem { ProductName = "Yam", UnitPrice = 4321m, Quantity = 1 } } });

            // Fails with a timeout instead of hanging if the listener never reports the posted
            // sale.
            var sale = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((77, 4321m), (sale.Id, sale.TotalAmount));
            Assert.Equal("Yam", sale.Items.Single().ProductName);
        }
    }
}
