/*
 * Mirrors one branch's local records into a Firebase Realtime Database and relays changes back as
 * events. Every path sits under CloudMonitor/<branch>, and the branch key comes from the settings.
 * The constructor creates the client, starts one background status write and subscribes seven
 * listeners, each raising a typed event for non-null payloads. The sync and delete methods each
 * write one record, and most of them also add an activity log entry. They return null or false
 * instead of throwing when there is no client, the settings are locked or the write fails.
 */
using ZalnoRix.Models;
using Firebase.Database.Query;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ZalnoRix.Helpers
{
    public class FirebaseService
    {
        private readonly Firebase.Database.FirebaseClient _client;
        /// <summary>
        /// Its IsLocked flag blocks every sync, delete and activity-log write; the status write
        /// only reads it to report IsActive.
        /// </summary>
        private readonly Settings _currentSettings;
        /// <summary>
        /// Path segment shared by every read and write, so two installations with the same branch
        /// name use one subtree.
        /// </summary>
        private readonly string _branchName;

        /// <summary>
        /// Raised from the listener subscriptions with each non-null object received at the
        /// matching path.
        /// </summary>
        public event Action<Sale> OnSaleSynced;
        public event Action<Debt> OnDebtSynced;
        public event Action<DebtPayment> OnPaymentSynced;

        public FirebaseService(Settings settings)
        {
            _currentSettings = settings;
            // Example: BranchName "North Shop" becomes "North_Shop", and null, empty or whitespace
            // becomes "Unknown_Branch". Only spaces are replaced, not other whitespace.
            _branchName = string.IsNullOrWhiteSpace(settings.BranchName) ? "Unknown_Branch" : settings.BranchName.Replace(" ", "_");

            // With no URL, _client stays null and no listeners start; every method then returns
            // early with its empty result.
            if (!string.IsNullOrWhiteSpace(settings.FirebaseUrl))
            {
                // Failures are logged and not rethrown, so the object is still built; if the
                // client constructor threw, _client stays null and the service acts as if no URL
                // were set.
                try
                {
                    _client = new Firebase.Database.FirebaseClient(settings.FirebaseUrl);

                    // Initialize remote monitoring on startup
                    Task.Run(() => UpdateStatusAsync());

                    // START LISTENING FOR CLOUD CHANGES
                    InitializeListeners();
                }
                catch (Exception ex) { Logger.Error("Firebase: Initialization Failed", ex); }
            }
        }

        /// <summary>
        /// PutAsync replaces the whole Status node with a fresh snapshot each call. Unlike the sync
        /// methods, it is not blocked by IsLocked; a locked install still reports, with IsActive
        /// set to false. Timestamps are local time stored as text.
        /// </summary>
        public async Task UpdateStatusAsync()
        {
            if (_client == null) return;
            try
            {
                await _client
                    .Child("CloudMonitor")
                    .Child(_branchName)
                    .Child("Status")
                    .PutAsync(new
                    {
                        LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        IsActive = !_currentSettings.IsLocked, // True if software is running correctly
                        IsActivated = _currentSettings.IsActivated,
                        SubscriptionExpiry = _currentSettings.SubscriptionExpiry.ToString("yyyy-MM-dd"),
                        Version = "1.2.0",
                        BranchName = _branchName
                    });
            }
            catch (Exception ex) { Logger.Error("Firebase: Status Update Failed", ex); }
        }

        /// <summary>
        /// Called only from the constructor, after the client exists.
        /// </summary>
        private void InitializeListeners()
        {
            ListenForSales();
            ListenForDebts();
            ListenForPayments();
            ListenForProducts();
            ListenForCategories();
            ListenForCustomers();
            ListenForActivityLogs();
        }

        /// <summary>
        /// PostAsync adds a child under a generated key, so each call appends a log entry rather
        /// than replacing one. Errors are caught here, so awaiting callers never get an exception
        /// from it.
        /// </summary>
        public async Task LogActivityAsync(string user, string actionType, string details)
        {
            if (_client == null || _currentSettings.IsLocked) return;
            try
            {
                await _client
                    .Child("CloudMonitor")
                    .Child(_branchName)
                    .Child("ActivityLogs")
                    .PostAsync(new
                    {
                        User = user,
                        ActionType = actionType,
                        Details = details,
                        Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        BranchName = _branchName
                    });
            }
            catch (Exception ex) { Logger.Error("Firebase: Activity Log Failed", ex); }
        }

        /// <summary>
        /// PutAsync at the product's Id overwrites any earlier copy of that product. The result is
        /// the Id as text, or null when locked, without a client or on a failed write. A failed log
        /// step cannot turn success into null, because LogActivityAsync catches its own errors.
        /// </summary>
        public async Task<string> SyncProductToCloud(Product product)
        {
            if (_currentSettings.IsLocked || _client == null) return null;
            try
            {
                // 1. Save Product Inventory Data
                await _client
                    .Child("CloudMonitor")
                    .Child(_branchName)
                    .Child("Inventory")
                    .Child("Products")
                    .Child(product.Id.ToString())
                    .PutAsync(product);

                // 2. Trigger Stock Update Log
                await LogActivityAsync("System", "Stock Update", $"Product {product.ProductName} updated.");

                return product.Id.ToString();
            }
            catch (Exception ex) { Logger.Error($"Firebase: Product {product.Id} Sync Failed", ex); return null; }
        }

        /// <summary>
        /// Returns true after the node is removed; returns false when locked, without a client or
        /// on error.
        /// </summary>
        public async Task<bool> DeleteProductFromCloud(int productId)
        {
            if (_currentSettings.IsLocked || _client == null) return false;
            try
            {
                await _client.Child("CloudMonitor").Child(_branchName).Child("Inventory").Child("Products").Child(productId.ToString()).DeleteAsync();
                await LogActivityAsync("System", "Inventory Delete", $"Product ID {productId} removed.");
                return true;
            }
            catch (Exception ex) { Logger.Error($"Firebase: Product {productId} Delete Failed", ex); return false; }
        }

        /// <summary>
        /// Keyed by Id like products, but no activity entry is written.
        /// </summary>
        public async Task<bool> SyncCategoryToCloud(Category category)
        {
            if (_currentSettings.IsLocked || _client == null) return false;
            try
            {
                await _client.Child("CloudMonitor").Child(_branchName).Child("Inventory").Child("Categories").Child(category.Id.ToString()).PutAsync(category);
                return true;
            }
            catch (Exception ex) { Logger.Error($"Firebase: Category {category.Id} Sync Failed", ex); return false; }
        }

        /// <summary>
        /// Returns the customer Id as text on success; no activity entry is written.
        /// </summary>
        public async Task<string> SyncCustomerToCloud(Customer customer)
        {
            if (_currentSettings.IsLocked || _client == null) return null;
            try
            {
                await _client.Child("CloudMonitor").Child(_branchName).Child("Customers").Child(customer.Id.ToString()).PutAsync(customer);
                return customer.Id.ToString();
            }
            catch (Exception ex) { Logger.Error($"Firebase: Customer {customer.Id} Sync Failed", ex); return null; }
        }

        // --- TRANSACTION SYNCING ---

        public async Task<string> SyncSaleToCloud(Sale sale)
        {
            // Sales use PostAsync, so the database assigns the key and every call stores a new
            // node, even for the same sale. The value returned is that generated key, not sale.Id.
            if (_currentSettings.IsLocked || _client == null) return null;
            try
            {
                var result = await _client.Child("CloudMonitor").Child(_branchName).Child("Sales").PostAsync(sale);

                // Post Activity Log
                string cashier = sale.CashierName ?? "Cashier";
                // N2 gives two decimals with group separators in the current culture; for example,
                // 1234.5 becomes "1,234.50" under en-US.
                string details = $"Total: {sale.TotalAmount:N2}";
                await LogActivityAsync(cashier, "New Sale", details);

                // Null if PostAsync returned no result object.
                return result?.Key;
            }
            catch (Exception ex) { Logger.Error($"Firebase: Sale {sale.Id} Sync Failed", ex); return null; }
        }

        public async Task<bool> SyncDebtToCloud(Debt debt)
        {
            if (_currentSettings.IsLocked || _client == null) return false;
            try
            {
                // Stored under the debt's own Id, so re-syncing a debt overwrites its node; the
                // log entry is attributed to "System".
                await _client.Child("CloudMonitor").Child(_branchName).Child("Debts").Child(debt.Id.ToString()).PutAsync(debt);

                await LogActivityAsync("System", "Debt Recorded", $"Customer {debt.CustomerName} owes {debt.TotalAmount:N2}");
                return true;
            }
            catch (Exception ex) { Logger.Error($"Firebase: Debt {debt.Id} Sync Failed", ex); return false; }
        }

        public async Task<bool> SyncDebtPaymentToCloud(DebtPayment payment)
        {
            if (_currentSettings.IsLocked || _client == null) return false;
            try
            {
                // Keyed by the payment Id, the same way as debts.
                await _client.Child("CloudMonitor").Child(_branchName).Child("DebtPayments").Child(payment.Id.ToString()).PutAsync(payment);
                await LogActivityAsync("System", "Debt Payment", $"Payment of {payment.AmountPaid:N2} received.");
                return true;
            }
            catch (Exception ex) { Logger.Error($"Firebase: Payment {payment.Id} Sync Failed", ex); return false; }
        }

        /// <summary>
        /// Watches the same ActivityLogs node that LogActivityAsync appends to, so entries from any
        /// instance on this branch reach OnActivityReceived as untyped objects.
        /// </summary>
        private void ListenForActivityLogs()
        {
            _client?.Child("CloudMonitor").Child(_branchName).Child("ActivityLogs")
             .AsObservable<object>().Subscribe(d => {
                 if (d?.Object != null) OnActivityReceived?.Invoke(d.Object);
             }, ex => Logger.Error("Firebase: Activity Listener Error", ex));
        }

        public event Action<object> OnActivityReceived;
        public event Action<Product> OnProductSynced;
        public event Action<Category> OnCategorySynced;
        public event Action<Customer> OnCustomerSynced;

        /// <summary>
        /// The sync methods write to the same paths these listeners watch, so handlers can get
        /// changes made by this instance as well as by others.
        /// </summary>
        private void ListenForProducts()
        {
            _client?.Child("CloudMonitor").Child(_branchName).Child("Inventory").Child("Products")
             .AsObservable<Product>().Subscribe(d => { if (d?.Object != null) OnProductSynced?.Invoke(d.Object); },
             ex => Logger.Error("Firebase: Product Listener Error", ex));
        }

        private void ListenForCategories()
        {
            _client?.Child("CloudMonitor").Child(_branchName).Child("Inventory").Child("Categories")
             .AsObservable<Category>().Subscribe(d => { if (d?.Object != null) OnCategorySynced?.Invoke(d.Object); },
             ex => Logger.Error("Firebase: Category Listener Error", ex));
        }

        private void ListenForCustomers()
        {
            _client?.Child("CloudMonitor").Child(_branchName).Child("Customers")
             .AsObservable<Customer>().Subscribe(d => { if (d?.Object != null) OnCustomerSynced?.Invoke(d.Object); },
             ex => Logger.Error("Firebase: Customer Listener Error", ex));
        }

        private void ListenForSales()
        {
            // Sales arrive under the generated keys that SyncSaleToCloud's PostAsync created.
            _client?.Child("CloudMonitor").Child(_branchName).Child("Sales")
              .AsObservable<Sale>().Subscribe(d => { if (d?.Object != null) OnSaleSynced?.Invoke(d.Object); },
              ex => Logger.Error("Firebase: Sale Listener Error", ex));
        }
        /// <summary>
        /// Same pattern as the other listeners, written as expression bodies; deliveries without an
        /// object are dropped before the event fires.
        /// </summary>
        private void ListenForDebts() => _client?.Child("CloudMonitor").Child(_branchName).Child("Debts")
           .AsObservable<Debt>().Subscribe(d => { if (d?.Object != null) OnDebtSynced?.Invoke(d.Object); },
           ex => Logger.Error("Firebase: Debt Listener Error", ex));
        private void ListenForPayments() => _client?.Child("CloudMonitor").Child(_branchName).Child("DebtPayments")
           .AsObservable<DebtPayment>().Subscribe(d => { if (d?.Object != null) OnPaymentSynced?.Invoke(d.Object); },
           ex => Logger.Error("Firebase: Payment Listener Error", ex));
    }
}
