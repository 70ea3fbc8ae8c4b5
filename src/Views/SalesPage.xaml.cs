/*
 * Runs the point-of-sale screen, where products come in from a grid, a search box, barcode scans
 * or the "Diverse" buttons, and all go into the shared CartManager cart. Each change to the cart,
 * the currency or the amount given goes through RefreshCart, which rebinds the grid and works out
 * the total, the change and whether checkout is allowed. Checkout checks stock again, decides
 * whether the sale is a debt sale, may ask for a customer, and then saves and prints on a
 * background thread under a static lock. After that it clears the cart and reloads stock.
 */
using ZalnoRix.BusinessLogic;
using ZalnoRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalnoRix.Views
{
    public partial class SalesPage : UserControl
    {
        // Centralized lock to prevent database race conditions across the entire POS
        private static readonly object _checkoutLock = new object();

        /// <summary>
        /// Saves each completed checkout; it is used only inside the locked background section of
        /// CheckoutBtn_Click.
        /// </summary>
        private readonly SalesBLL _salesBLL;
        /// <summary>
        /// Replaced by LoadSettings in the constructor; checkout later reads the printer and
        /// business details from it.
        /// </summary>
        private Settings _settings = new Settings();

        /// <summary>
        /// Written onto each Sale as ProcessedBy; the role is stored but this page does not read
        /// it.
        /// </summary>
        private readonly string currentUsername;
        private readonly string currentUserRole;

        /// <summary>
        /// Its tick handler looks up whatever is in the barcode box; this page only ever stops the
        /// timer.
        /// </summary>
        private readonly DispatcherTimer _barcodeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };

        /// <summary>
        /// Setup order matters: InitializeComponent must create the named controls before
        /// LoadSettings and the grid bindings touch them, and the product load starts without being
        /// awaited so the page shows right away.
        /// </summary>
        public SalesPage(string username, string role)
        {
            InitializeComponent();
            currentUsername = username;
            currentUserRole = role;

            _barcodeTimer.Tick += BarcodeTimer_Tick;
            _salesBLL = new SalesBLL();
            LoadSettings();

            ProductsGrid.ItemsSource = new ObservableCollection<Product>();
            CartGrid.ItemsSource = CartManager.CartItems;

            _ = LoadProductsAsync();

            // Removing before adding keeps at most one copy of this page's handler on the static
            // event, even if the same instance runs this code more than once.
            SettingsBLL.OnCurrencyChanged -= CurrencyChanged;
            SettingsBLL.OnCurrencyChanged += CurrencyChanged;

            Loaded += (s, e) => BarcodeInputBox.Focus();

            // The currency event is static: hold this page only while it is shown
            Loaded += (s, e) => { SettingsBLL.OnCurrencyChanged -= CurrencyChanged; SettingsBLL.OnCurrencyChanged += CurrencyChanged; };
            Unloaded += (s, e) => SettingsBLL.OnCurrencyChanged -= CurrencyChanged;
        }
        /// <summary>
        /// Recomputes tax and total for a cart row after its quantity or price is edited directly
        /// in the grid.
        /// </summary>
        private void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored, so only committed values change the totals.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Row.Item is SaleItem item)
                {
                    // Recalculate totals after grid finalizes the edit
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.TaxAmount = POSHelper.CalculateTax(item);
                        item.Total = POSHelper.CalculateTotal(item);
                        RefreshCart();
                    }), DispatcherPriority.Background);
                }
            }
        }

        // =====================================================
        // SETTINGS & CURRENCY
        // =====================================================
        private void LoadSettings()
        {
            _settings = SettingsBLL.Instance.GetSettings() ?? new Settings();

            // Safety fallbacks to prevent WPF ItemsControl crashes
            if (_settings.SupportedCurrencies == null || !_settings.SupportedCurrencies.Any())
            {
                _settings.SupportedCurrencies = new System.Collections.Generic.List<string> { "₦", "$", "€" };
            }

            if (string.IsNullOrWhiteSpace(_settings.DefaultCurrency))
            {
                _settings.DefaultCurrency = "₦";
            }

            if (CurrencySelector != null)
            {
                CurrencySelector.ItemsSource = _settings.SupportedCurrencies;
                CurrencySelector.SelectedItem = _settings.DefaultCurrency;
            }

            CartManager.ChangeCurrency(_settings.DefaultCurrency);
        }

        /// <summary>
        /// Handler for the static currency event; it runs on the UI thread through the application
        /// dispatcher whatever thread raises the event.
        /// </summary>
        private void CurrencyChanged(string newCurrency)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CartManager.ChangeCurrency(newCurrency);
                RefreshCart();
            });
        }

        /// <summary>
        /// A manual pick in the selector changes the cart currency at once; a null selection, as
        /// when the item list is replaced, is ignored.
        /// </summary>
        private void CurrencySelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CurrencySelector.SelectedItem != null)
            {
                CartManager.ChangeCurrency(CurrencySelector.SelectedItem.ToString() ?? "₦");
                RefreshCart();
            }
        }

        // =====================================================
        // LOAD PRODUCTS
        // =====================================================
        private async Task LoadProductsAsync()
        {
            try
            {
                var products = await Task.Run(() => ZalnoRix.Business.ProductBLL.GetAllProducts() ?? new System.Collections.Generic.List<Product>());

                foreach (var product in products)
                {
                    // Defaulting Reorder Level if undefined
                    int reorderThreshold = (product.ReorderLevel > 0) ? product.ReorderLevel : 5;
                    product.IsLowStock = product.StockQuantity <= reorderThreshold;
                }

                ProductsGrid.ItemsSource = products;
            }
            catch (Exception ex)
            {
                // The error is only shown; the grid keeps whatever it showed before.
                MessageBox.Show("Failed to load products: " + ex.Message, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =====================================================
        // SEARCH & ADD
        // =====================================================
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = SearchBox.Text?.ToLower() ?? "";

            var allProducts = ZalnoRix.Business.ProductBLL.GetAllProducts() ?? new System.Collections.Generic.List<Product>();

            // Name and category are compared in lower case, and the barcode is compared as stored
            // against the lowered filter; an empty or blank filter shows every product.
            ProductsGrid.ItemsSource = string.IsNullOrWhiteSpace(filter)
                ? allProducts
                : allProducts.Where(p =>
                    p.Name.ToLower().Contains(filter) ||
                    (p.Category != null && p.Category.ToLower().Contains(filter)) ||
                    p.Barcode.Contains(filter)).ToList();
        }

        /// <summary>
        /// Adds one of the selected product. The focus always returns to the barcode box so a
        /// scanner can keep typing into it.
        /// </summary>
        private void AddToCartBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ProductsGrid.SelectedItem is Product selectedProduct)
            {
                AddProductToCart(selectedProduct, 1);
            }

            BarcodeInputBox.Focus();
        }

        /// <summary>
        /// The single path for adding catalog products: stock-tracked items need positive stock,
        /// while diverse products skip the check and go to the price dialog.
        /// </summary>
        private void AddProductToCart(Product product, int quantity = 1)
        {
            if (product == null) return;

            // Check STOCK QUANTITY logic
            if (product.StockQuantity <= 0 && !product.IsDiverse)
            {
                MessageBox.Show($"{product.Name} is out of stock!", "Inventory Alert", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // CATCH DIVERSE PRODUCTS
            if (product.IsDiverse)
            {
                AddDiverse(product.Name, product.UnitPrice);
                return;
            }

            // The stock check is not repeated for an item that is already in the cart; it happens
            // later in CartIncrement_Click and at checkout.
            var saleItem = SalesBLL.GetSaleItemFromProduct(product);
            saleItem.Quantity = quantity;

            CartManager.AddCustomItem(saleItem);
            RefreshCart();
        }

        // =====================================================
        // CART
        // =====================================================
        private void RefreshCart()
        {
            // Setting the source to null and back forces the grid to rebind and redraw all rows,
            // so changes made directly on SaleItem objects show up.
            CartGrid.ItemsSource = null;
            CartGrid.ItemsSource = CartManager.CartItems;

            decimal total = CartManager.GetCartTotal();
            string currency = CartManager.CurrentCurrency ?? "₦";

            GrandTotalText.Text = total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            CurrencyText.Text = currency;

            // Safe but strict decimal parsing
            if (!decimal.TryParse(
                AmountGivenBox.Text
                    .Replace("₦", "")
                    .Replace("$", "")
                    .Replace("€", "")
                    .Replace(",", "")
                    .Trim(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal given))
            {
                given = 0;
            }

            decimal change = given - total;

            // When the amount given is less than the total, the change shows 0.00 and not a
            // negative number.
            ChangeText.Text = (change >= 0 && given >= total)
                ? change.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                : "0.00";

            // An empty cart, or one whose total is zero, keeps checkout disabled.
            CheckoutBtn.IsEnabled = total > 0;
        }

        /// <summary>
        /// Adds one unit unless that would go past the stock level just read from the database.
        /// </summary>
        private void CartIncrement_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is SaleItem item)
            {

                // Validation
                var product = ZalnoRix.Business.ProductBLL.GetAllProducts()
                              .FirstOrDefault(p => p.Id == item.ProductId);

                if (product != null)
                {
                    // Example: with a quantity of 3 and a stock of 3, the increment is refused.
                    // Items whose ProductId matches no product skip the check entirely.
                    if (!product.IsDiverse && item.Quantity >= product.StockQuantity)
                    {
                        MessageBox.Show($"Cannot exceed available stock ({product.StockQuantity}).",
                                        "Stock Limit",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return;
                    }
                }

                item.Quantity++;
                RefreshCart();
            }
        }

        /// <summary>
        /// A quantity of 1 is never lowered to 0; the row is removed instead.
        /// </summary>
        private void CartDecrement_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is SaleItem item)
            {
                if (item.Quantity > 1) item.Quantity--;
                else CartManager.RemoveProduct(item);
                RefreshCart();
            }
        }

        private void CartRemove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is SaleItem item)
            {
                CartManager.RemoveProduct(item);
                RefreshCart();
            }
        }

        /// <summary>
        /// Also clears the amount given, so the change display resets to 0.00.
        /// </summary>
        private void ClearCartBtn_Click(object sender, RoutedEventArgs e)
        {
            CartManager.ClearCart();
            AmountGivenBox.Clear();
            RefreshCart();
            BarcodeInputBox.Focus();
        }

        // =====================================================
        // BARCODE & KEYBOARD
        // =====================================================
        private void BarcodeInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                _barcodeTimer.Stop();
                _ = ProcessBarcodeAsync(BarcodeInputBox.Text.Trim());
                BarcodeInputBox.Clear();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Looks up the barcode on a worker thread, then adds one unit on the UI thread, or plays a
        /// warning sound when no product matches.
        /// </summary>
        private async Task ProcessBarcodeAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return;

            // Fetch barcode match off the UI thread
            var product = await Task.Run(() => ZalnoRix.Business.ProductBLL.GetProductByBarcode(barcode.Trim()));

            if (product != null)
                AddProductToCart(product, 1);
            else
                System.Media.SystemSounds.Exclamation.Play();
        }

        /// <summary>
        /// Stops first so each tick handles the box at most once, then processes and clears any
        /// non-blank text.
        /// </summary>
        private void BarcodeTimer_Tick(object sender, EventArgs e)
        {
            _barcodeTimer.Stop();
            if (!string.IsNullOrWhiteSpace(BarcodeInputBox.Text))
            {
                _ = ProcessBarcodeAsync(BarcodeInputBox.Text);
                BarcodeInputBox.Clear();
            }
        }

        // =====================================================
        // CHECKOUT
        // =====================================================
        private async void CheckoutBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!CartManager.CartItems.Any()) return;

            decimal total = CartManager.GetCartTotal();
            string currency = CartManager.CurrentCurrency ?? "₦";
            string paymentMethod = (PaymentMethodBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";

            // =========================
            // STOCK CHANGE GUARD
            // =========================
            foreach (var item in CartManager.CartItems)
            {
                if (item.ProductId > 0) // only real products
                {
                    var product = ZalnoRix.Business.ProductBLL.GetAllProducts()
                                            .FirstOrDefault(p => p.Id == item.ProductId);

                    if (product != null)
                    {
                        if (!product.IsDiverse && product.StockQuantity < item.Quantity)
                        {
                            MessageBox.Show(
                                $"Stock changed for {item.ProductName}. Only {product.StockQuantity} left.",
                                "Checkout Aborted",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);

                            await LoadProductsAsync();
                            return;
                        }
                    }
                }
            }

            // =========================
            // PARSE AMOUNT
            // =========================
            decimal.TryParse(
                AmountGivenBox.Text
                    .Replace("₦", "")
                    .Replace("$", "")
                    .Replace("€", "")
                    .Replace(",", "")
                    .Trim(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal paid);

            // Example: with a total of 1000 and 600 paid, the sale is a debt sale of 400. A blank
            // amount box gives 0 and so also counts as debt when the total is positive, while a
            // negative amount does not match the third condition.
            bool isDebtSale = paymentMethod == "Credit" || paymentMethod == "Debt" ||
                              (paid < total && paid >= 0);

            string customerName = "Walk-in Customer";
            int? linkedCustomerId = null;
            bool shouldSaveToCrm = false;

            // Debt sales always open the customer dialog without asking first; other sales open it
            // only if the cashier says yes.
            if (isDebtSale || MessageBox.Show("Track this transaction for a known customer?", "Customer History", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var nameDialog = new CustomerNameWindow { Owner = Window.GetWindow(this) };
                if (nameDialog.ShowDialog() == true)
                {
                    customerName = nameDialog.CustomerName;
                    linkedCustomerId = nameDialog.SelectedCustomerId;
                    shouldSaveToCrm = nameDialog.ShouldSaveToDatabase;
                }
                else if (isDebtSale)
                {
                    MessageBox.Show("A registered customer is required to process credit/debt transactions.", "Identity Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // =========================
            // RUN CHECKOUT SAFELY IN BACKGROUND WITH LOCKING
            // =========================
            CheckoutBtn.IsEnabled = false;
            CartGrid.IsEnabled = false;
            // Copies the cart into a new list before the background work, so later clearing of the
            // shared collection does not change the items being saved.
            var cartItems = CartManager.CartItems.ToList();

            await Task.Run(() =>
            {
                // Critical Section: Absolutely no two checkouts can run simultaneously
                lock (_checkoutLock)
                {
                    try
                    {
                        // Calculate Total Profit using CostPrice
                        decimal totalProfit = cartItems
                            .Sum(i => (i.UnitPrice - i.CostPrice) * i.Quantity);

                        Sale sale = new Sale
                        {
                            SaleDate = DateTime.Now,
                            PaymentMethod = isDebtSale ? "Credit" : paymentMethod,
                            TotalAmount = total,
                            AmountGiven = paid,
                            Change = paid > total && !isDebtSale ? (paid - total) : 0,
                            TaxTotal = cartItems.Sum(i => i.TaxAmount),
                            ProcessedBy = currentUsername,
                            Items = cartItems,

                            // CRM AND PROFIT INTEGRATION
                            IsCredit = isDebtSale,
                            CustomerName = customerName,
                            CustomerId = linkedCustomerId,
                            ShouldSaveToCRM = shouldSaveToCrm,
                            TotalSaleProfit = totalProfit
                        };

                        int saleId = _salesBLL.ProcessSale(sale);

                        // Only a positive id counts as saved; anything else shows the failure
                        // message and keeps the cart.
                        if (saleId > 0)
                        {
                            sale.Id = saleId;

                            // =========================
                            // PRINT RECEIPT
                            // =========================
                            var printerName = _settings?.ReceiptPrinterName ?? "";

                            if (!string.IsNullOrWhiteSpace(printerName))
                            {
                                try
                                {
                                    // A ReceiptPaperSize of 2 selects width 42; any other value
                                    // selects 32.
                                    int paperWidth = _settings?.ReceiptPaperSize == 2 ? 42 : 32;

                                    var printer = new Helpers.EscPosPrinter(printerName, paperWidth);

                                    printer.PrintReceipt(
                                        sale,
                                        _settings?.BusinessName ?? "POS",
                                        _settings?.BusinessAddress ?? "",
                                        _settings?.BusinessPhone ?? "",
                                        _settings?.ReceiptFooterMessage ?? "Thank you!",
                                        currency,
                                        _settings?.ReceiptLogoPath
                                    );
                                }
                                catch (Exception pex)
                                {
                                    Helpers.Logger.Error("Printer error", pex);
                                }
                            }

                            // =========================
                            // UI UPDATE
                            // =========================
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show(
                                    isDebtSale
                                        ? $"Sale Recorded! {currency}{(total - paid):N2} debt added to {customerName}."
                                        : $"Sale Complete!\nChange: {currency}{sale.Change:N2}",
                                    "Success",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);

                                CartManager.ClearCart();
                                AmountGivenBox.Clear();
                                RefreshCart();

                                // Re-run on fly to drop stock numbers locally
                                _ = LoadProductsAsync();
                                BarcodeInputBox.Focus();
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                                MessageBox.Show("Failed to save sale. Check local database logs.", "Error", MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                            MessageBox.Show("Checkout Error: " + ex.Message, "Error"));

                        Helpers.Logger.Error("Checkout critical failure", ex);
                    }
                }
            });

            // Runs on the UI thread after the await and re-enables the controls whether the sale
            // succeeded or failed.
            CheckoutBtn.IsEnabled = true;
            CartGrid.IsEnabled = true;
        }
        /// <summary>
        /// Recalculates the change display on each keystroke in the amount box.
        /// </summary>
        private void AmountGivenBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshCart();
        }
        // =====================================================
        // DIVERSE PRODUCT BUTTONS
        // =====================================================
        private void BtnDiverseFish_Click(object sender, RoutedEventArgs e) => AddDiverse("Fish");
        /// <summary>
        /// Like the Fish button, each of these buttons passes no price, so the price box opens
        /// empty.
        /// </summary>
        private void BtnDiverseTuber_Click(object sender, RoutedEventArgs e) => AddDiverse("Tuber");
        private void BtnDiverseMeat_Click(object sender, RoutedEventArgs e) => AddDiverse("Meat");
        private void BtnDiverseDrinks_Click(object sender, RoutedEventArgs e) => AddDiverse("Drinks");
        private void BtnDiverseVegetables_Click(object sender, RoutedEventArgs e) => AddDiverse("Vegetables");

        /// <summary>
        /// Asks for a price and quantity, then adds a custom cart line that carries no tax and no
        /// product id. Cancelling the dialog adds nothing.
        /// </summary>
        private void AddDiverse(string name, decimal defaultPrice = 0)
        {
            var priceDialog = new SetPriceWindow(defaultPrice, 1)
            {
                Title = "Set Price: " + name,
                Owner = Window.GetWindow(this)
            };

            if (priceDialog.ShowDialog() == true)
            {
                CartManager.AddCustomItem(new SaleItem
                {
                    ProductName = name.StartsWith("Diverse") ? name : $"Diverse {name}",
                    Quantity = priceDialog.Quantity,
                    UnitPrice = priceDialog.Price,
                    Total = priceDialog.Price * priceDialog.Quantity,
                    IsTaxable = false,
                    CostPrice = priceDialog.Price, // Diverse sales carry no profit margin
                    TaxRate = 0
                });
                RefreshCart();
            }
            BarcodeInputBox.Focus();
        }
    }
}
