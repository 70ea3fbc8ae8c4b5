/*
 * Lists customers, lets the user pick one, and exports that customer's ledger history as a
 * landscape A4 PDF statement. The constructor creates the view model, makes it the DataContext,
 * then fills the selector from the data layer. Picking a customer pushes it into the view model
 * and copies its lifetime-spent text into a text box. The download handler requires a selected
 * customer with at least one ledger entry, asks for a path and passes it to the PDF builder. The
 * builder reads store details from settings and the customer, rows and balance from the view
 * model. Errors while loading or exporting appear in message boxes instead of propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalnoRix.ViewModels;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.Data;
using Microsoft.Win32;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ZalnoRix.Views
{
    public partial class CustomerTransactionPage : UserControl
    {
        /// <summary>
        /// Set once in the constructor; the bindings and every handler below use this same
        /// instance.
        /// </summary>
        private CustomerTransactionViewModel _viewModel;

        public CustomerTransactionPage()
        {
            InitializeComponent();
            _viewModel = new CustomerTransactionViewModel();
            // Assigned before the customers load so the XAML bindings already point at this view
            // model.
            this.DataContext = _viewModel;
            LoadCustomers();
        }

        private void LoadCustomers()
        {
            try
            {
                // If this throws, the selector keeps no item source and the user sees only the
                // error box.
                var customers = CustomerDAL.GetAllCustomers();
                CustomerSelector.ItemsSource = customers;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading customers: {ex.Message}", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CustomerSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern check skips a null selection or a non-Customer item, so the total text
            // keeps its previous value.
            if (CustomerSelector.SelectedItem is Customer customer)
            {
                _viewModel.SelectedCustomer = customer;
                // Read only after the customer is assigned, and set by code rather than binding,
                // so it changes only on this event.
                txtTotalSpent.Text = _viewModel.TotalLifetimeSpentDisplay;
            }
        }

        private void btnDownloadPDF_Click(object sender, RoutedEventArgs e)
        {
            // The null check runs first, so LedgerHistory is never queried without a customer; an
            // empty ledger also blocks export.
            if (_viewModel.SelectedCustomer == null || !_viewModel.LedgerHistory.Any())
            {
                MessageBox.Show("Please select a customer with transaction history first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only spaces are replaced: a name such as "Main Shop" gives
            // "Detailed_Statement_Main_Shop_" followed by the eight-digit yyyyMMdd date.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = $"Detailed_Statement_{_viewModel.SelectedCustomer.Name.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}",
                DefaultExt = ".pdf",
                Filter = "PDF Documents (.pdf)|*.pdf"
            };

            // ShowDialog returns a nullable bool, and only true continues; a cancelled dialog
            // writes nothing and shows nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The success box appears only if the whole PDF was built without throwing.
                    GenerateLedgerPDF(saveFileDialog.FileName);
                    MessageBox.Show("Detailed statement downloaded successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating PDF: {ex.Message}", "PDF Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void GenerateLedgerPDF(string filePath)
        {
            // Settings may be null; each ?? swaps in a placeholder only for null, so an empty
            // string is printed as it is.
            Settings settings = BusinessLogic.SettingsBLL.Instance.CurrentSettings;
            string storeName = settings?.BusinessName ?? "BRIRIRIX SOLUTIONS";
            string storeAddress = settings?.BusinessAddress ?? "Business Address";
            string storePhone = settings?.BusinessPhone ?? "Business Phone";

            // Rotate turns A4 to landscape; the margins are 36 points left and right and 54 points
            // top and bottom.
            Document document = new Document(PageSize.A4.Rotate(), 36, 36, 54, 54);
            // FileMode.Create overwrites any existing file at the chosen path.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                // The writer must be attached before Open, and content can be added only after
                // Open.
                PdfWriter.GetInstance(document, fs);
                document.Open();

                Font titleFont = FontFactory.GetFont("Helvetica-Bold", 22f, BaseColor.BLACK);
                Font subTitleFont = FontFactory.GetFont("Helvetica", 10f, BaseColor.GRAY);
                Font headerFont = FontFactory.GetFont("Helvetica-Bold", 16f, new BaseColor(44, 62, 80));
                Font fontNormal = FontFactory.GetFont("Helvetica", 9f);
                Font fontBold = FontFactory.GetFont("Helvetica-Bold", 9f);
                Font fontSmall = FontFactory.GetFont("Helvetica", 8f, BaseColor.GRAY);

                // 1. Store Header
                Paragraph pStoreName = new Paragraph(storeName.ToUpper(), titleFont);
                pStoreName.Alignment = Element.ALIGN_CENTER;
                document.Add(pStoreName);

                Paragraph pStoreDetails = new Paragraph($"{storeAddress}\nPhone: {storePhone}", subTitleFont);
                pStoreDetails.Alignment = Element.ALIGN_CENTER;
                document.Add(pStoreDetails);

                document.Add(new Paragraph("_________________________________________________________________________________________________"));
                document.Add(new Chunk("\n"));

                // 2. Ledger Info Headers
                Paragraph title = new Paragraph("DETAILED CUSTOMER ACCOUNT STATEMENT", headerFont);
                title.Alignment = Element.ALIGN_CENTER;
                document.Add(title);
                document.Add(new Chunk("\n"));

                // Two borderless cells place the customer details beside the report time and
                // balance.
                PdfPTable infoTable = new PdfPTable(2) { WidthPercentage = 100 };
                infoTable.DefaultCell.Border = Rectangle.NO_BORDER;

                // A null or empty phone number prints as "N/A".
                string customerPhone = !string.IsNullOrEmpty(_viewModel.SelectedCustomer.PhoneNumber) ? _viewModel.SelectedCustomer.PhoneNumber : "N/A";
                infoTable.AddCell(new Phrase($"CUSTOMER: {_viewModel.SelectedCustomer.Name}\nPHONE: {customerPhone}", fontBold));
                infoTable.AddCell(new Phrase($"Report Generated: {DateTime.Now:dd MMM yyyy HH:mm}\nCURRENT BALANCE: {_viewModel.CurrentTotalBalanceDisplay}", fontBold));

                document.Add(infoTable);
                document.Add(new Chunk("\n"));

                // 3. Table Columns Setup
                PdfPTable table = new PdfPTable(7) { WidthPercentage = 100 };
                // These widths are relative; they sum to 100, so each is a percentage, and the
                // description gets 34 percent.
                table.SetWidths(new float[] { 10f, 8f, 12f, 34f, 12f, 12f, 12f });

                string[] headers = { "Date", "Time", "Ref #", "Items / Description", "Total Cost", "Amt Paid", "Balance" };
                // Seven header cells fill exactly the first row of the seven-column table.
                foreach (string h in headers)
                {
                    PdfPCell cell = new PdfPCell(new Phrase(h, FontFactory.GetFont("Helvetica-Bold", 9f, BaseColor.WHITE)));
                    cell.BackgroundColor = new BaseColor(44, 62, 80);
                    cell.HorizontalAlignment = Element.ALIGN_CENTER;
                    cell.Padding = 6f;
                    cell.BorderColor = BaseColor.WHITE;
                    table.AddCell(cell);
                }

                // 4. Content Rows
                int rowIndex = 0;
                foreach (var entry in _viewModel.LedgerHistory)
                {
                    // Alternates shading by position: rows 0, 2 and 4 are white, while rows 1 and
                    // 3 are light grey.
                    BaseColor rowColor = (rowIndex % 2 == 0) ? BaseColor.WHITE : new BaseColor(245, 245, 245);

                    // Each entry adds exactly seven cells, one row; adding or dropping a cell
                    // would shift every later value into the wrong column.
                    table.AddCell(CreateCell(entry.DateDisplay, fontNormal, rowColor, Element.ALIGN_LEFT));
                    table.AddCell(CreateCell(entry.TimeDisplay, fontSmall, rowColor, Element.ALIGN_CENTER));
                    table.AddCell(CreateCell(entry.Reference, fontNormal, rowColor, Element.ALIGN_LEFT));
                    table.AddCell(CreateCell(entry.Description, fontNormal, rowColor, Element.ALIGN_LEFT));
                    table.AddCell(CreateCell(entry.TotalDisplay, fontNormal, rowColor, Element.ALIGN_RIGHT));
                    table.AddCell(CreateCell(entry.PaidDisplay, fontNormal, rowColor, Element.ALIGN_RIGHT));
                    table.AddCell(CreateCell(entry.BalanceDisplay, fontBold, rowColor, Element.ALIGN_RIGHT));

                    rowIndex++;
                }

                document.Add(table);
                document.Add(new Chunk("\n"));

                // 5. Closing Balances Summary
                Paragraph summary = new Paragraph($"Closing Balance: {_viewModel.CurrentTotalBalanceDisplay}", headerFont);
                summary.Alignment = Element.ALIGN_RIGHT;
                document.Add(summary);

                // Closing inside the using block finishes the document before the file stream is
                // disposed.
                document.Close();
            }
        }

        /// <summary>
        /// Gives every data cell the same padding, middle vertical alignment and light grey border,
        /// varying only the text, font, background and horizontal alignment.
        /// </summary>
        private PdfPCell CreateCell(string text, Font font, BaseColor bg, int align)
        {
            PdfPCell cell = new PdfPCell(new Phrase(text, font));
            cell.BackgroundColor = bg;
            cell.HorizontalAlignment = align;
            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
            cell.Padding = 5f;
            cell.BorderColor = new BaseColor(220, 220, 220);
            return cell;
        }
    }
}
