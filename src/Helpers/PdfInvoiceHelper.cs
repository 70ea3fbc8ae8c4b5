/*
 * Renders a Sale as an A4 PDF invoice with iText and saves it under the user's documents folder.
 * One method builds the page from top to bottom: a header with the logo or business name beside
 * contact details, then a bill-to and invoice metadata row, an item table, a right-aligned totals
 * block and a footer. The document is closed inside the using block, and the saved file's path is
 * returned to the caller.
 */
using System;
using System.IO;
using iText.Kernel.Pdf;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.IO.Image;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using ZalnoRix.Models;

namespace ZalnoRix.Helpers
{
    public static class PdfInvoiceHelper
    {
        /// <summary>
        /// currencySymbol is prefixed to every money value. sale.ReceiptNumber becomes the file
        /// name, so two sales with the same receipt number map to the same path.
        /// </summary>
        public static string GenerateInvoice(Sale sale, string businessName, string address, string phone, string email, string logoPath, string currencySymbol = "₦")
        {
            // Path to the invoices folder
            string invoicesFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), 
                "ZalnoRix", "Invoices");

            if (!Directory.Exists(invoicesFolder))
            {
                Directory.CreateDirectory(invoicesFolder);
            }

            string fileName = $"{sale.ReceiptNumber}.pdf";
            string filePath = Path.Combine(invoicesFolder, fileName);

            // Closing the Document at the end also closes the PdfDocument; if layout throws
            // partway, the using blocks still release the PdfDocument and the writer.
            using (PdfWriter writer = new PdfWriter(filePath))
            using (PdfDocument pdf = new PdfDocument(writer))
            {
                Document document = new Document(pdf, iText.Kernel.Geom.PageSize.A4);
                document.SetMargins(20, 20, 20, 20);

                // These are built-in standard PDF fonts, so no font file is needed on disk.
                PdfFont boldFont = PdfFontFactory.CreateFont("Helvetica-Bold");
                PdfFont italicFont = PdfFontFactory.CreateFont("Helvetica-Oblique");

                // --- HEADER SECTION ---
                Table headerTable = new Table(UnitValue.CreatePercentArray(new float[] { 1, 1 })).UseAllAvailableWidth();
                
                // Business Logo or Name
                if (File.Exists(logoPath))
                {
                    Image logo = new Image(ImageDataFactory.Create(logoPath)).SetWidth(80);
                    headerTable.AddCell(new Cell().Add(logo).SetBorder(iText.Layout.Borders.Border.NO_BORDER));
                }
                else
                {
                    // This branch runs when logoPath is null, empty or points to no file, because
                    // File.Exists returns false for each of these cases.
                    Paragraph busName = new Paragraph(businessName).SetFontSize(20).SetFont(boldFont);
                    headerTable.AddCell(new Cell().Add(busName).SetBorder(iText.Layout.Borders.Border.NO_BORDER));
                }

                // Business Details
                Paragraph busDetails = new Paragraph(
                    $"{businessName}\n{address}\nTel: {phone}\nEmail: {email}")
                    .SetTextAlignment(TextAlignment.RIGHT)
                    .SetFontSize(10);
                // The right cell repeats the business name along with the contact lines, even when
                // the name already appears on the left.
                headerTable.AddCell(new Cell().Add(busDetails).SetBorder(iText.Layout.Borders.Border.NO_BORDER));

                document.Add(headerTable);
                document.Add(new LineSeparator(new SolidLine()));
                document.Add(new Paragraph("\n"));

                // --- SALE INFO ---
                Table infoTable = new Table(UnitValue.CreatePercentArray(new float[] { 1, 1 })).UseAllAvailableWidth();
                
                // A null customer name prints as Walking Customer.
                Paragraph billTo = new Paragraph($"BILL TO:\n{sale.CustomerName ?? "Walking Customer"}")
                    .SetFont(boldFont);
                infoTable.AddCell(new Cell().Add(billTo).SetBorder(iText.Layout.Borders.Border.NO_BORDER));

                // The status reads CREDIT or PAID from the IsCredit flag alone, whatever balance
                // is shown further down.
                Paragraph saleMeta = new Paragraph($"Invoice #: {sale.ReceiptNumber}\nDate: {sale.SaleDate:MMM dd, yyyy}\nStatus: {(sale.IsCredit ? "CREDIT" : "PAID")}")
                    .SetTextAlignment(TextAlignment.RIGHT);
                infoTable.AddCell(new Cell().Add(saleMeta).SetBorder(iText.Layout.Borders.Border.NO_BORDER));

                document.Add(infoTable);

                // --- ITEMS TABLE ---
                Table itemsTable = new Table(UnitValue.CreatePercentArray(new float[] { 4, 1, 2, 2 })).UseAllAvailableWidth();
                // Relative widths 4:1:2:2 give the product column 4/9 of the width (about 44%),
                // quantity about 11%, and price and total about 22% each.
                itemsTable.SetMarginTop(10);

                // Headers
                itemsTable.AddHeaderCell(new Cell().Add(new Paragraph("Product")).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                itemsTable.AddHeaderCell(new Cell().Add(new Paragraph("Qty")).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                itemsTable.AddHeaderCell(new Cell().Add(new Paragraph("Price")).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                itemsTable.AddHeaderCell(new Cell().Add(new Paragraph("Total")).SetBackgroundColor(ColorConstants.LIGHT_GRAY));

                // Rows
                if (sale.Items != null)
                {
                    // Each item adds exactly four cells, which fill one row of the four-column
                    // table; a null Items list leaves only the header row.
                    foreach (var item in sale.Items)
                    {
                        itemsTable.AddCell(new Cell().Add(new Paragraph(item.ProductName ?? "Item")));
                        itemsTable.AddCell(new Cell().Add(new Paragraph(item.Quantity.ToString())));
                        // N2 formats with two decimals and group separators for the current
                        // culture, e.g. 1234.5 becomes 1,234.50 under en-US.
                        itemsTable.AddCell(new Cell().Add(new Paragraph($"{currencySymbol}{item.UnitPrice:N2}")));
                        itemsTable.AddCell(new Cell().Add(new Paragraph($"{currencySymbol}{item.Total:N2}")));
                    }
                }

                document.Add(itemsTable);

                // --- TOTALS SECTION ---
                Table totalsTable = new Table(UnitValue.CreatePercentArray(new float[] { 6, 4 })).UseAllAvailableWidth();
                
                // Left side - empty
                totalsTable.AddCell(new Cell().SetBorder(iText.Layout.Borders.Border.NO_BORDER));

                // Right side - totals
                Cell totalsCell = new Cell().SetBorder(iText.Layout.Borders.Border.NO_BORDER);
                // The 6:4 split places this cell in the right 40% of the width, with an empty
                // borderless cell to its left.
                totalsCell.Add(new Paragraph($"Subtotal: {currencySymbol}{sale.SubTotal:N2}").SetTextAlignment(TextAlignment.RIGHT));
                // The tax line appears only when TaxTotal is positive. The rate in its label is
                // fixed text, while the amount comes from the sale as stored.
                if (sale.TaxTotal > 0)
                {
                    totalsCell.Add(new Paragraph($"Tax (7.5%): {currencySymbol}{sale.TaxTotal:N2}").SetTextAlignment(TextAlignment.RIGHT));
                }
                
                Paragraph grandTotal = new Paragraph($"TOTAL: {currencySymbol}{sale.TotalAmount:N2}")
                    .SetFontSize(14).SetTextAlignment(TextAlignment.RIGHT).SetFontColor(ColorConstants.BLUE).SetFont(boldFont);
                totalsCell.Add(grandTotal);

                // Balance Due is added below the grand total only when HasDebt is true.
                if (sale.HasDebt)
                {
                    Paragraph balanceDue = new Paragraph($"Balance Due: {currencySymbol}{sale.DebtBalance:N2}")
                        .SetFontSize(12).SetFontColor(ColorConstants.RED).SetTextAlignment(TextAlignment.RIGHT).SetFont(boldFont);
                    totalsCell.Add(balanceDue);
                }

                totalsTable.AddCell(totalsCell);
                document.Add(totalsTable);

                // --- FOOTER ---
                document.Add(new Paragraph("\n\n"));
                Paragraph footer = new Paragraph("Thank you for your business!")
                    .SetTextAlignment(TextAlignment.CENTER).SetFont(italicFont);
                document.Add(footer);
                
                Paragraph poweredBy = new Paragraph("Powered by ZalnoRix")
                    .SetFontSize(8).SetTextAlignment(TextAlignment.CENTER).SetFontColor(ColorConstants.GRAY);
                document.Add(poweredBy);

                // Closing lays out any pending content and completes the file before its path is
                // returned.
                document.Close();
            }

            return filePath;
        }
    }
}
