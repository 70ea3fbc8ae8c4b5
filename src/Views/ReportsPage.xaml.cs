/*
 * Drives a WPF reports view. Picking a date range and loading fills the bound grids, the summary
 * totals, a revenue and profit line chart and a top-five product pie chart, and it also reloads
 * every debt. _allSales and _allDebts are the master lists; _loadedSales and _displayDebts are the
 * grid-bound copies built from them. Cloud-sync and currency events are marshalled onto the UI
 * thread and patch those lists in place; their handlers are attached on Loaded and detached on
 * Unloaded. Exports snapshot the loaded data and write CSV, Excel or a PDF debt statement to the
 * Desktop on a background thread.
 */
using ZalnoRix.BusinessLogic;
using ZalnoRix.DataAccess;
using ZalnoRix.Helpers;
using ZalnoRix.Models;
using iTextSharp.text;
using iTextSharp.text.pdf;
using LiveCharts;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalnoRix.Views
{
    public partial class ReportsPage : UserControl
    {
        private readonly ReportsBLL _reportsBLL;
        /// <summary>
        /// Not readonly because ReportsPageCurrencyChanged replaces it with the current settings
        /// whenever the currency changes.
        /// </summary>
        private Settings _settings;

        // Data List for Cloud Syncing & Local Storage
        private List<Sale> _allSales = new List<Sale>();
        /// <summary>
        /// Every debt known to the page, unfiltered; FilterDebtList derives _displayDebts from it
        /// and UpdateOutstandingTotal sums over it, so the search box never changes the outstanding
        /// total.
        /// </summary>
        private List<Debt> _allDebts = new List<Debt>();
        /// <summary>
        /// Kept in the same order as _allSales: the load copies it item by item and
        /// HandleIncomingSale inserts into both at index 0.
        /// </summary>
        private ObservableCollection<Sale> _loadedSales = new ObservableCollection<Sale>();
        private ObservableCollection<Debt> _displayDebts = new ObservableCollection<Debt>();

        // Collections for DataBinding - Using ObservableCollection means UI updates are automatic!
        public ObservableCollection<SaleItem> SaleItems { get; set; } = new ObservableCollection<SaleItem>();
        /// <summary>
        /// Holds only the payments of the debt currently selected in dgDebtReport; it is cleared on
        /// reload and refilled on selection.
        /// </summary>
        public ObservableCollection<DebtPayment> DebtPayments { get; set; } = new ObservableCollection<DebtPayment>();

        // Chart Series
        public SeriesCollection ChartSeries { get; set; } = new SeriesCollection();
        /// <summary>
        /// UpdateChart clears and refills this list in place, so whatever instance ChartLabels
        /// handed out stays the one that gets the labels.
        /// </summary>
        private List<string> _chartLabels = new List<string>();

        public List<string> ChartLabels
        {
            get { return _chartLabels; }
            set { _chartLabels = value; }
        }

        /// <summary>
        /// Whole-unit label text for the chart axis, e.g. 1234.4 gives "₦1,234" with no currency
        /// set and comma grouping; FormatCurrency uses two decimals instead.
        /// </summary>
        public Func<double, string> CurrencyFormatter { get; set; }

        private readonly string currentUsername;
        private readonly string currentUserRole;

        /// <summary>
        /// InitializeComponent must run first so the named grids and pickers exist; the formatter
        /// reads _settings when it is called, so settings are loaded before it. Any failure is
        /// logged and swallowed, which can leave the page only partly wired.
        /// </summary>
        public ReportsPage(string username, string role)
        {
            InitializeComponent();
            currentUsername = username;
            currentUserRole = role;
            _settings = SettingsBLL.Instance.CurrentSettings;
            _reportsBLL = new ReportsBLL();

            CurrencyFormatter = (value) => $"{_settings.DefaultCurrency ?? "₦"}{value:N0}";

            try
            {
                // Set Bindings for Default Grids
                dgSaleItems.ItemsSource = SaleItems;
                dgSales.ItemsSource = _loadedSales;
                dgDebtReport.ItemsSource = _displayDebts;
                dgDebtPayments.ItemsSource = DebtPayments;
                this.DataContext = this;

                // Handle Currency Updates Events
                SettingsBLL.OnCurrencyChanged -= ReportsPageCurrencyChanged;
                // Removing before adding keeps at most one subscription of this handler for this
                // instance.
                SettingsBLL.OnCurrencyChanged += ReportsPageCurrencyChanged;

                // The currency event is static: hold this page only while it is shown
                Loaded += (s, e) => { SettingsBLL.OnCurrencyChanged -= ReportsPageCurrencyChanged; SettingsBLL.OnCurrencyChanged += ReportsPageCurrencyChanged; };
                // Paired with the Loaded handler above, which also removes before adding, so a
                // page that is loaded, unloaded and loaded again holds exactly one subscription.
                Unloaded += (s, e) => SettingsBLL.OnCurrencyChanged -= ReportsPageCurrencyChanged;

                // The default range is today plus the seven days before it, because the To date is
                // later widened to the end of its day.
                dpFrom.SelectedDate = DateTime.Today.AddDays(-7);
                dpTo.SelectedDate = DateTime.Today;

                // Runs after the date defaults; the handlers it adds to Loaded fire on the first
                // load, since the constructor finishes before the page is shown.
                InitializeCloudSync();
            }
            catch (Exception ex) { LogError("ReportsPage Constructor", ex); }
        }

        // Fallback constructor
        public ReportsPage() : this("System", "Admin") { }

        #region Cloud Integration & Sync
        /// <summary>
        /// Does nothing without a cloud service. Each sync event may arrive off the UI thread, so
        /// each handler forwards to the dispatcher. The three delegates are captured once so that
        /// Unloaded removes exactly the instances Loaded added.
        /// </summary>
        private void InitializeCloudSync()
        {
            if (Bootstrapper.CloudService == null) return;
            var cloud = Bootstrapper.CloudService;

            // Handle new sale synced from another computer
            Action<Sale> onSale = (sale) =>
            {
                // Invoke is synchronous, so the thread raising the sync event waits until the UI
                // thread has handled the sale.
                Application.Current.Dispatcher.Invoke(() => HandleIncomingSale(sale));
            };

            // Handle debt updates synced from another computer
            Action<Debt> onDebt = (updatedDebt) =>
            {
                Application.Current.Dispatcher.Invoke(() => HandleIncomingDebt(updatedDebt));
            };

            // Handle new debt payments synced from another computer
            Action<DebtPayment> onPayment = (payment) =>
            {
                Application.Current.Dispatcher.Invoke(() => HandleIncomingPayment(payment));
            };

            // Listen only while the page is shown, so the service does not hold discarded pages
            Loaded += (s, e) => { cloud.OnSaleSynced += onSale; cloud.OnDebtSynced += onDebt; cloud.OnPaymentSynced += onPayment; };
            Unloaded += (s, e) => { cloud.OnSaleSynced -= onSale; cloud.OnDebtSynced -= onDebt; cloud.OnPaymentSynced -= onPayment; };
        }

        private void HandleIncomingSale(Sale sale)
        {
            // A sale is taken only if its Id is not already loaded and it falls in the half-open
            // range from the From day's midnight to the midnight after the To day. With To set to
            // some day, a sale at 23:59 that day is added and one at 00:00 the next day is not.
            // The range is read from the pickers now, which may differ from the range last loaded.
            if (!_allSales.Any(s => s.Id == sale.Id) && dpFrom.SelectedDate.HasValue && dpTo.SelectedDate.HasValue &&
                sale.SaleDate >= dpFrom.SelectedDate.Value.Date && sale.SaleDate < dpTo.SelectedDate.Value.Date.AddDays(1))
            {
                // Newest on top in both lists keeps them in step with each other.
                _allSales.Insert(0, sale);
                _loadedSales.Insert(0, sale); // UI updates instantly
                // Totals and the line chart are recomputed; the top-products pie chart is not.
                RefreshDashboardIfInRange(sale.SaleDate);
            }
        }

        /// <summary>
        /// An existing debt is updated in place, copying only Balance and Status, so the same
        /// object stays in the grid; an unknown debt is added at the top.
        /// </summary>
        private void HandleIncomingDebt(Debt updatedDebt)
        {
            var localDebt = _allDebts.FirstOrDefault(d => d.Id == updatedDebt.Id);
            if (localDebt != null)
            {
                localDebt.Balance = updatedDebt.Balance;
                localDebt.Status = updatedDebt.Status;
            }
            else
            {
                _allDebts.Insert(0, updatedDebt);
            }

            // Rebuilding the filtered list applies the current search text to the new or changed
            // debt before the total is recomputed.
            FilterDebtList();
            UpdateOutstandingTotal();
        }

        private void HandleIncomingPayment(DebtPayment payment)
        {
            // A payment is shown only when it belongs to the debt now selected; other payments are
            // ignored here and load when their debt is selected.
            var selectedDebt = dgDebtReport.SelectedItem as Debt;
            if (selectedDebt != null && selectedDebt.Id == payment.DebtId)
            {
                // Duplicate deliveries of the same payment Id are dropped.
                if (!DebtPayments.Any(p => p.Id == payment.Id))
                {
                    DebtPayments.Add(payment); // UI updates instantly
                }
            }
        }

        /// <summary>
        /// Checks if synced sale falls inside currently selected dates before updating charts
        /// </summary>
        private void RefreshDashboardIfInRange(DateTime targetDate)
        {
            if (dpFrom.SelectedDate.HasValue && dpTo.SelectedDate.HasValue)
            {
                DateTime start = dpFrom.SelectedDate.Value.Date;
                // The last tick of the To day, so the range covers the whole of that day, as in
                // BtnLoadReport_Click.
                DateTime end = dpTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);

                if (targetDate >= start && targetDate <= end)
                {
                    UpdateTotals(start, end);
                    UpdateChart(start, end);
                }
            }
        }

        private void UpdateOutstandingTotal()
        {
            // Every debt whose Status is not exactly "Paid" counts, including a null status.
            // Balances of 500 (Paid), 300 (Pending) and 200 (no status) give 500.
            decimal outstandingTotal = _allDebts
                .Where(d => d.Status != "Paid")
                .Sum(d => d.Balance);

            txtTotalDebt.Text = FormatCurrency(outstandingTotal);
        }
        #endregion

        #region Core Loading & Charting
        /// <summary>
        /// Sales for the range and all debts are fetched on worker threads; each await resumes on
        /// the UI thread, so the bound collections are changed there. The detail grids are emptied
        /// because their rows belonged to the previous selection. Any failure is logged and
        /// reported in a message box.
        /// </summary>
        private async void BtnLoadReport_Click(object sender, RoutedEventArgs e)
        {
            if (!dpFrom.SelectedDate.HasValue || !dpTo.SelectedDate.HasValue)
            {
                MessageBox.Show("Please select both From and To dates.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime from = dpFrom.SelectedDate.Value.Date;
            // Inclusive end of the To day; see RefreshDashboardIfInRange.
            DateTime to = dpTo.SelectedDate.Value.Date.AddDays(1).AddTicks(-1);

            try
            {
                // Replaces the master list rather than clearing it, so the exports and
                // HandleIncomingSale see the new load.
                _allSales = await Task.Run(() => SaleDAL.GetSales(from, to));
                _loadedSales.Clear();
                foreach (var s in _allSales) _loadedSales.Add(s); // Add directly to ObservableCollection

                var debtsList = await Task.Run(() => DebtDAL.GetAllDebts());
                // A null result becomes an empty list so the filtering and summing below do not
                // throw.
                _allDebts = debtsList ?? new List<Debt>();
                FilterDebtList();

                SaleItems.Clear(); // Automatically binds to Grid
                DebtPayments.Clear(); // Automatically binds to Grid

                UpdateTotals(from, to);
                UpdateChart(from, to);
                // Runs last because it may fetch line items for the loaded sales.
                UpdateTopProductsChart();
            }
            catch (Exception ex)
            {
                LogError("BtnLoadReport_Click", ex);
                MessageBox.Show("Failed to load report data.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The daily data is fetched before the null check on the chart. Profit values, revenue
        /// values and labels are appended in one pass, so label i always matches data point i in
        /// both series.
        /// </summary>
        private void UpdateChart(DateTime start, DateTime end)
        {
            // Retrieve data points
            var dailyData = _reportsBLL.GetDailyProfitChartData(start, end);

            if (ProfitChart == null) return;
            ProfitChart.Series.Clear();
            _chartLabels.Clear();

            ChartValues<decimal> profitValues = new ChartValues<decimal>();
            ChartValues<decimal> revenueValues = new ChartValues<decimal>();

            foreach (var point in dailyData)
            {
                profitValues.Add(point.Profit);
                revenueValues.Add(point.Revenue);
                // The label text depends on the current culture's month names.
                _chartLabels.Add(point.Date.ToString("MMM dd"));
            }

            // Add Lines (This automatically triggers LiveCharts native UI repaint since it's a CartesianChart control)
            ProfitChart.Series.Add(new LineSeries
            {
                Title = "Revenue",
                Values = revenueValues,
                Stroke = System.Windows.Media.Brushes.DodgerBlue,
                Fill = System.Windows.Media.Brushes.Transparent
            });

            ProfitChart.Series.Add(new LineSeries
            {
                Title = "Profit",
                Values = profitValues,
                Stroke = System.Windows.Media.Brushes.Green,
                Fill = System.Windows.Media.Brushes.Transparent
            });
        }

        /// <summary>
        /// Flattens the items of every loaded sale, groups them by product name with null names
        /// grouped under "Unknown", sums the quantities and keeps the five largest. For example, A
        /// sold 3 and 2 and B sold 4, so A (5) comes before B (4). Ties keep the order in which the
        /// groups first appeared.
        /// </summary>
        private void UpdateTopProductsChart()
        {
            if (TopProductsChart == null) return;
            TopProductsChart.Series.Clear();

            // Pull the Top 5 products from the loaded history
            var topProducts = _allSales
                .SelectMany(s => {
                    // Items missing on a sale are loaded synchronously here and cached on the
                    // sale, so a later selection in dgSales reuses them.
                    if (s.Items == null || s.Items.Count == 0) s.Items = SaleDAL.GetSaleItems(s.Id);
                    return s.Items;
                })
                .GroupBy(i => i.ProductName ?? "Unknown")
                .Select(g => new { Name = g.Key, Count = g.Sum(x => x.Quantity) })
                .OrderByDescending(x => x.Count)
                .Take(5);

            // The query is deferred, so the item loading above happens during this loop.
            foreach (var product in topProducts)
            {
                // One slice per product, each holding a single value.
                TopProductsChart.Series.Add(new PieSeries
                {
                    Title = product.Name,
                    Values = new ChartValues<double> { product.Count },
                    DataLabels = true
                });
            }
        }

        /// <summary>
        /// The summary is computed from the in-memory _allSales for the given range, not by a new
        /// query. A zero profit is shown in green.
        /// </summary>
        private void UpdateTotals(DateTime from, DateTime to)
        {
            var report = _reportsBLL.GenerateProfitLossReportFromList(_allSales, from, to);

            txtTotalSales.Text = FormatCurrency(report.TotalRevenue);
            txtTotalProfit.Text = FormatCurrency(report.NetProfit);
            txtAvgMargin.Text = $"{report.ProfitMargin:N2}%";
            txtTotalProfit.Foreground = report.NetProfit >= 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;

            // The outstanding debt total is refreshed with the other figures.
            UpdateOutstandingTotal();
        }
        #endregion

        #region Interaction & Exporting
        /// <summary>
        /// When the selection is cleared, the items grid keeps what it last showed.
        /// </summary>
        private void dgSales_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgSales.SelectedItem is Sale selectedSale)
            {
                SaleItems.Clear(); // Automatically binds to Grid
                // Items are loaded on demand on the UI thread and cached on the sale for the next
                // selection.
                if (selectedSale.Items == null || selectedSale.Items.Count == 0)
                    selectedSale.Items = SaleDAL.GetSaleItems(selectedSale.Id);

                foreach (var item in selectedSale.Items)
                    SaleItems.Add(item); // Item added straight to bound collection
            }
        }

        private async void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // Returns without a message when nothing is loaded, unlike the Excel export.
            if (!_allSales.Any()) return;

            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                // The name has minute resolution, so two exports within the same minute write to
                // the same file.
                string filePath = Path.Combine(path, $"POS_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv");
                // A snapshot, so the background work does not enumerate _allSales while a synced
                // sale is inserted into it on the UI thread.
                var sales = _allSales.ToList();

                await Task.Run(() =>
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Date,Total Revenue,Profit,Margin%");
                    // One CSV row per calendar day, in ascending date order.
                    var grouped = sales.GroupBy(s => s.SaleDate.Date).OrderBy(g => g.Key);
                    foreach (var day in grouped)
                    {
                        decimal rev = day.Sum(x => x.TotalAmount);
                        decimal prof = day.Sum(x => x.TotalSaleProfit);
                        // Revenue 2000 and profit 500 give 25.00; zero or negative revenue gives 0
                        // rather than dividing.
                        decimal margin = rev > 0 ? (prof / rev) * 100 : 0;
                        sb.AppendLine($"{day.Key:yyyy-MM-dd},{rev},{prof},{margin:N2}%");
                    }
                    File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                });
                MessageBox.Show("CSV Report saved to Desktop.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogError("CSV Export", ex);
                MessageBox.Show("Could not export to CSV: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the CSV export, reports an empty load to the user. The sales list is snapshotted
        /// for the same reason as there.
        /// </summary>
        private async void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!_allSales.Any())
            {
                MessageBox.Show("No data available to export.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                string filePath = Path.Combine(path, $"Detailed_Sales_Report_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
                var sales = _allSales.ToList();

                await Task.Run(() =>
                {
                    // The business name falls back to "POS Store" when none is set.
                    _reportsBLL.ExportSalesToExcel(sales, filePath, _settings.BusinessName ?? "POS Store");
                });

                MessageBox.Show("Professional Excel report generated on your Desktop.", "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogError("Excel Export", ex);
                MessageBox.Show("Could not export to Excel: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The statement shows the selected debt's details, then one history row for the original
        /// amount followed by one row per payment fetched fresh from the data layer, not taken from
        /// the payments grid.
        /// </summary>
        private async void BtnPrintStatement_Click(object sender, RoutedEventArgs e)
        {
            if (!(dgDebtReport.SelectedItem is Debt selectedDebt))
            {
                MessageBox.Show("Select a debt record first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                // Characters that are invalid in file names are replaced by underscores, then
                // spaces are too: "Shop A/B" becomes "Shop_A_B". A null customer name throws and
                // is caught below.
                string fileName = $"Statement_{string.Join("_", selectedDebt.CustomerName.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}.pdf";
                string filePath = Path.Combine(path, fileName);
                var payments = await Task.Run(() => DebtDAL.GetPaymentsForDebt(selectedDebt.Id));

                await Task.Run(() =>
                {
                    // FileMode.Create overwrites a statement made for the same customer earlier
                    // that day.
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        iTextSharp.text.Document doc = new iTextSharp.text.Document(PageSize.A4, 25, 25, 30, 30);
                        // The writer must be attached before Open so the document content goes to
                        // the stream.
                        PdfWriter.GetInstance(doc, stream);
                        doc.Open();

                        var titleFont = FontFactory.GetFont("Helvetica-Bold", 18);
                        var boldFont = FontFactory.GetFont("Helvetica-Bold", 10);
                        var normalFont = FontFactory.GetFont("Helvetica", 10);

                        doc.Add(new Paragraph(_settings.BusinessName?.ToUpper() ?? "POS STORE", titleFont));
                        doc.Add(new Paragraph("CUSTOMER DEBT STATEMENT", FontFactory.GetFont("Helvetica", 12, BaseColor.GRAY)));
                        doc.Add(new Paragraph($"Date: {DateTime.Now:g}", normalFont));
                        doc.Add(new Paragraph(" "));

                        // Cells fill the table row by row: customer and phone on the left, total
                        // owed and balance on the right.
                        PdfPTable infoTable = new PdfPTable(2) { WidthPercentage = 100 };
                        infoTable.AddCell(new PdfPCell(new Phrase($"Customer: {selectedDebt.CustomerName}", normalFont)) { Border = 0 });
                        infoTable.AddCell(new PdfPCell(new Phrase($"Total Owed: {FormatCurrency(selectedDebt.TotalAmount)}", normalFont)) { Border = 0 });
                        infoTable.AddCell(new PdfPCell(new Phrase($"Phone: {selectedDebt.PhoneNumber}", normalFont)) { Border = 0 });
                        infoTable.AddCell(new PdfPCell(new Phrase($"BALANCE DUE: {FormatCurrency(selectedDebt.Balance)}", boldFont)) { Border = 0 });
                        doc.Add(infoTable);
                        doc.Add(new Paragraph(" "));

                        // Cells go in groups of four so each group forms one row: the header, the
                        // initial debt, then each payment.
                        PdfPTable tblHistory = new PdfPTable(4) { WidthPercentage = 100 };
                        tblHistory.AddCell(new PdfPCell(new Phrase("Date", boldFont)) { BackgroundColor = BaseColor.LIGHT_GRAY });
                        tblHistory.AddCell(new PdfPCell(new Phrase("Method", boldFont)) { BackgroundColor = BaseColor.LIGHT_GRAY });
                        tblHistory.AddCell(new PdfPCell(new Phrase("Amount", boldFont)) { BackgroundColor = BaseColor.LIGHT_GRAY });
                        tblHistory.AddCell(new PdfPCell(new Phrase("Type", boldFont)) { BackgroundColor = BaseColor.LIGHT_GRAY });

                        tblHistory.AddCell(new PdfPCell(new Phrase(selectedDebt.DateCreated.ToShortDateString(), normalFont)));
                        tblHistory.AddCell(new PdfPCell(new Phrase("N/A", normalFont)));
                        tblHistory.AddCell(new PdfPCell(new Phrase(FormatCurrency(selectedDebt.TotalAmount), normalFont)));
                        tblHistory.AddCell(new PdfPCell(new Phrase("Initial Debt", normalFont)));

                        foreach (var pay in payments)
                        {
                            tblHistory.AddCell(new PdfPCell(new Phrase(pay.PaymentDate.ToShortDateString(), normalFont)));
                            tblHistory.AddCell(new PdfPCell(new Phrase(pay.PaymentMethod, normalFont)));
                            // Payments are shown with a leading minus to set them against the
                            // initial debt.
                            tblHistory.AddCell(new PdfPCell(new Phrase($"-{FormatCurrency(pay.AmountPaid)}", normalFont)));
                            tblHistory.AddCell(new PdfPCell(new Phrase("Payment", normalFont)));
                        }

                        doc.Add(tblHistory);
                        // Closing the document before the stream is disposed writes out the rest
                        // of the file.
                        doc.Close();
                    }
                });
                MessageBox.Show("Statement saved to Desktop.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LogError("PrintStatement", ex);
                MessageBox.Show("Could not save the statement: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FilterDebtList()
        {
            // The query is lowercased and trimmed; an empty query keeps every debt.
            var query = txtSearchDebt.Text.ToLower().Trim();
            _displayDebts.Clear(); // Native UI notification

            // Case-insensitive substring match on customer name or status, e.g. "pend" matches the
            // status "Pending"; a null field counts as no match.
            var filtered = _allDebts.Where(d => string.IsNullOrEmpty(query) ||
                                                 (d.CustomerName?.ToLower().Contains(query) ?? false) ||
                                                 (d.Status?.ToLower().Contains(query) ?? false));
            foreach (var debt in filtered) _displayDebts.Add(debt);
        }

        /// <summary>
        /// Payments load on a worker thread; clearing the selection empties the payments grid.
        /// </summary>
        private async void dgDebtReport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgDebtReport.SelectedItem is Debt selectedDebt)
            {
                var payments = await Task.Run(() => DebtDAL.GetPaymentsForDebt(selectedDebt.Id));
                // If the selection changed while loading, this stale result is dropped so it
                // cannot overwrite the newer debt's payments.
                if (dgDebtReport.SelectedItem != selectedDebt) return;
                DebtPayments.Clear();
                if (payments != null)
                {
                    foreach (var pay in payments) DebtPayments.Add(pay);
                }
            }
            else DebtPayments.Clear();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// The new currency argument is not used; the full settings are re-read, and the formatter
        /// and totals are rebuilt on the UI thread.
        /// </summary>
        private void ReportsPageCurrencyChanged(string newCurrency)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _settings = SettingsBLL.Instance.CurrentSettings;
                CurrencyFormatter = (value) => $"{_settings.DefaultCurrency ?? "₦"}{value:N0}";

                if (dpFrom.SelectedDate.HasValue && dpTo.SelectedDate.HasValue)
                    UpdateTotals(dpFrom.SelectedDate.Value, dpTo.SelectedDate.Value);
            });
        }

        /// <summary>
        /// Two-decimal text, e.g. 1234.5 gives "₦1,234.50" when no currency is set.
        /// </summary>
        private string FormatCurrency(decimal amount) => $"{_settings.DefaultCurrency ?? "₦"}{amount:N2}";
        private void LogError(string context, Exception ex) => Logger.Error($"ReportsPage Error: {context}", ex);
        /// <summary>
        /// Filters on every keystroke.
        /// </summary>
        private void txtSearchDebt_TextChanged(object sender, TextChangedEventArgs e) => FilterDebtList();
        #endregion
    }
}
