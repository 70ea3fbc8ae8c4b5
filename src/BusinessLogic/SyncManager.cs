/*
 * Pushes locally unsynced categories, products, customers, sales, debts and debt payments to the
 * cloud, either on a repeating timer or on demand. Every path runs through PerformSyncAsync, which
 * takes a process-wide FirebaseService built lazily from the current settings. A static _isSyncing
 * flag lets only one cycle proceed at a time; a call arriving while a cycle is running simply
 * returns. Each record is marked synced only after the cloud reports success, so a record that
 * fails keeps its unsynced flag and is retried on the next cycle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.BusinessLogic
{
    public class SyncManager
    {
        /// <summary>
        /// This single instance lets the static SyncToCloud reach the instance method
        /// PerformSyncAsync, which shares the same static flag and timer.
        /// </summary>
        private static readonly SyncManager _instance = new SyncManager();
        private static System.Timers.Timer _syncTimer;
        private static bool _isSyncing = false;
        /// <summary>
        /// The service is created once and then reused, so later changes to settings other than the
        /// URL check do not rebuild it.
        /// </summary>
        private static FirebaseService _cachedService;

        private static FirebaseService GetFirebaseService()
        {
            var settings = SettingsBLL.Instance.CurrentSettings;
            // This check runs on every call, even once a service is cached. Missing settings or an
            // empty URL make PerformSyncAsync return without doing anything.
            if (settings == null || string.IsNullOrEmpty(settings.FirebaseUrl))
            {
                return null;
            }

            if (_cachedService == null) _cachedService = new FirebaseService(settings);
            return _cachedService;
        }

        public static async Task SyncToCloud() // "Push" only method for user buttons
        {
            await _instance.PerformSyncAsync();
        }

        public void StartBackgroundSync(int intervalMinutes = 5)
        {
            // The timer is static, so any second call returns here, on any instance, and the first
            // interval stays in effect.
            if (_syncTimer != null) return;

            // Minutes are converted to milliseconds; the default of 5 gives 300000.
            _syncTimer = new System.Timers.Timer(intervalMinutes * 60 * 1000);
            // Ticks can fire while a cycle is still running; the _isSyncing check turns such
            // overlapping ticks into no-ops.
            _syncTimer.Elapsed += async (s, e) => await PerformSyncAsync();
            _syncTimer.AutoReset = true;
            _syncTimer.Enabled = true;
            
            // Initial sync on start
            Task.Run(() => PerformSyncAsync());
        }

        public async Task PerformSyncAsync()
        {
            if (_isSyncing) return;

            var firebaseService = GetFirebaseService();
            if (firebaseService == null) return;

            try
            {
                // The flag is set inside the try, so the finally block clears it even when a step
                // throws.
                _isSyncing = true;
                
                // 0. Send Status Heartbeat
                await firebaseService.UpdateStatusAsync();

                // 1. Sync Categories (Push)
                await SyncCategoriesToCloud(firebaseService);

                // 2. Sync Inventory (Push)
                await SyncInventoryToCloud(firebaseService);
                
                // 3. Sync Customers (Push)
                await SyncCustomersToCloud(firebaseService);

                // 4. Sync Sales (Push)
                await SyncSalesToCloud(firebaseService);

                // 5. Sync Debts (Push)
                await SyncDebtsToCloud(firebaseService);
                await SyncDebtPaymentsToCloud(firebaseService);
                
                // 6. Pull from cloud
                await PullSyncFromCloud(firebaseService);
            }
            catch (Exception ex)
            {
                Logger.Error("SyncManager: Sync Cycle Failed", ex);
            }
            finally
            {
                _isSyncing = false;
            }
        }

        private async Task PullSyncFromCloud(FirebaseService service)
        {
        }

        private async Task SyncCategoriesToCloud(FirebaseService service)
        {
            // Unlike the other loops, this one has no per-item catch, so one failed category ends
            // the whole cycle through the outer catch.
            var categories = ProductDAL.GetUnsyncedCategories();
            foreach (var cat in categories)
            {
                bool success = await service.SyncCategoryToCloud(cat);
                if (success)
                {
                    ProductDAL.UpdateCategorySyncStatus(cat.Id, true);
                }
            }
        }

        private async Task SyncInventoryToCloud(FirebaseService service)
        {
            var products = ProductDAL.GetUnsyncedProducts();
            foreach (var product in products)
            {
                try
                {
                    // A non-empty cloud id counts as success. An empty id leaves the product
                    // unsynced, so it is retried next cycle.
                    string cloudId = await service.SyncProductToCloud(product);
                    if (!string.IsNullOrEmpty(cloudId))
                    {
                        ProductDAL.UpdateSyncStatus(product.Id, true, cloudId);
                    }
                }
                catch (Exception ex)
                {
                     // The catch is per item, so one failing record is logged and the loop moves
                     // on to the rest.
                     Logger.Error($"SyncManager: Product sync failed for ID {product.Id}", ex);
                }
            }
        }

        private async Task SyncCustomersToCloud(FirebaseService service)
        {
            var customers = CustomerDAL.GetUnsyncedCustomers();
            foreach (var customer in customers)
            {
                try
                {
                    string cloudId = await service.SyncCustomerToCloud(customer);
                    if (!string.IsNullOrEmpty(cloudId))
                    {
                        CustomerDAL.UpdateSyncStatus(customer.Id, true, cloudId);
                    }
                }
                catch (Exception ex)
                {
                     Logger.Error($"SyncManager: Customer sync failed for ID {customer.Id}", ex);
                }
            }
        }

        private async Task SyncSalesToCloud(FirebaseService service)
        {
            var sales = SaleDAL.GetUnsyncedSales();
            foreach (var sale in sales)
            {
                try
                {
                    // Fetch items for cloud sync
                    sale.Items = SaleDAL.GetSaleItems(sale.Id);
                    
                    string cloudId = await service.SyncSaleToCloud(sale);
                    if (!string.IsNullOrEmpty(cloudId))
                    {
                        SaleDAL.UpdateSyncStatus(sale.Id, true, cloudId);
                    }
                }
                catch (Exception ex)
                {
                     Logger.Error($"SyncManager: Sale sync failed for ID {sale.Id}", ex);
                }
            }
        }

        private async Task SyncDebtsToCloud(FirebaseService service)
        {
            var debts = DebtDAL.GetUnsyncedDebts();
            foreach (var debt in debts)
            {
                try
                {
                    bool success = await service.SyncDebtToCloud(debt);
                    if (success)
                    {
                        // The cloud id stored is whatever CloudId the debt object holds after
                        // SyncDebtToCloud returns.
                        DebtDAL.UpdateSyncStatus(debt.Id, true, debt.CloudId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"SyncManager: Debt sync failed for ID {debt.Id}", ex);
                }
            }
        }

        private async Task SyncDebtPaymentsToCloud(FirebaseService service)
        {
            var payments = DebtDAL.GetUnsyncedPayments();
            foreach (var payment in payments)
            {
                try
                {
                    bool success = await service.SyncDebtPaymentToCloud(payment);
                    if (success)
                    {
                        // As with debts, the stored cloud id is read back from the payment object
                        // after the push.
                        DebtDAL.UpdatePaymentSyncStatus(payment.Id, true, payment.CloudId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"SyncManager: Payment sync failed for ID {payment.Id}", ex);
                }
            }
        }
    }
}
