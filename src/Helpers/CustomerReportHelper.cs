/*
 * Builds a one-page-or-longer A4 PDF statement for a customer with iText, saves it under the
 * user's Documents folder in ZalnoRix\Statements, and returns its full path. The page holds a
 * header with either a logo or the business name, then the customer's details beside a shaded
 * balance summary, then a four-column table with one row per sale passed in, then a small footer.
 * The file name comes from the customer's name and today's date, so two statements for the same
 * customer on the same day target the same path. Nothing is read from the database here; all
 * figures come from the arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using ZalnoRix.Models;

namespace ZalnoRix.Helpers
{
    public static class CustomerReportHelper
    {
        public static string GenerateStatement(Customer customer, List<Sale> sales, string businessName, string logoPath, string currencySymbol = "₦")
        {
            // SpecialFolder.Personal resolves to the user's Documents folder on Windows.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZalnoRix", "Statements");
            // CreateDirectory also creates any missing parent folders, such as ZalnoRix itself.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Splitting on invalid file-name characters and joining with "_" replaces each such
            // character, then spaces become underscores: "Ada / Co" splits to "Ada " and " Co",
            // joins to "Ada _ Co", and ends as "Ada___Co".
            string fileName = $"Statement_{string.Join("_", customer.Name.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}.pdf";
            string path = Path.Combine(folder, fileName);

            // The writer and PdfDocument are disposed by these blocks after document.Close below
            // has finished the content.
            using (PdfWriter writer = new PdfWriter(path))
            {
                using (PdfDocument pdf = new PdfDocument(writer))
                {
                    Document document = new Document(pdf, iText.Kernel.Geom.PageSize.A4);
                    document.SetMargins(30f, 30f, 30f, 30f);

                    // These are standard built-in font names, so no font file has to be present.
                    PdfFont headerFont = PdfFontFactory.CreateFont("Helvetica-Bold");
                    PdfFont italicFont = PdfFontFactory.CreateFont("Helvetica-Oblique");

                    // Header Table
                    Table headerTable = new Table(UnitValue.CreatePercentArray(new float[] { 1, 1 })).UseAllAvailableWidth();

                    // File.Exists returns false for a null, empty or missing path, so the header
                    // falls back to the business name in large bold text.
                    if (File.Exists(logoPath))
                    {
                        Image logo = new Image(ImageDataFactory.Create(logoPath)).SetWidth(80f);
                        headerTable.AddCell(new Cell().Add(logo).SetBorder(Border.NO_BORDER));
                    }
                    else
                    {
                        headerTable.AddCell(new Cell().Add(new Paragraph(businessName).SetFontSize(18).SetFont(headerFont)).SetBorder(Border.NO_BORDER));
                    }

                    // This second cell fills the right half of the two equal columns on the same
                    // row as the logo or name.
                    headerTable.AddCell(new Cell().Add(new Paragraph("STATEMENT OF ACCOUNT").SetFont(headerFont).SetFontSize(14).SetTextAlignment(TextAlignment.RIGHT)).SetBorder(Border.NO_BORDER));
                    document.Add(headerTable);
                    document.Add(new LineSeparator(new SolidLine()));
                    document.Add(new Paragraph("\n"));

                    // Client & Summary Info
                    Table infoTable = new Table(UnitValue.CreatePercentArray(new float[] { 1, 1 })).UseAllAvailableWidth();
                    
                    // PhoneNumber falls back to "No Phone" and Address to an empty string; a null
                    // Email interpolates as an empty line.
                    Paragraph clientInfo = new Paragraph()
                        .Add(new Text("CUSTOMER DETAILS:\n").SetFont(headerFont))
                        .Add($"{customer.Name}\n")
                        .Add($"{customer.PhoneNumber ?? "No Phone"}\n")
                        .Add($"{customer.Email}\n")
                        .Add(customer.Address ?? "");

                    infoTable.AddCell(new Cell().Add(clientInfo).SetBorder(Border.NO_BORDER));

                    Cell summaryCell = new Cell().SetBackgroundColor(new DeviceRgb(245, 245, 245)).SetPadding(10);
                    summaryCell.Add(new Paragraph("ACCOUNT SUMMARY").SetFont(headerFont).SetTextAlignment(TextAlignment.CENTER));
                    // N2 gives two decimals with group separators under the current culture, so
                    // 1234.5 prints as ₦1,234.50 with the default symbol.
                    summaryCell.Add(new Paragraph($"Current Balance: {currencySymbol}{customer.DebtBalance:N2}").SetFont(headerFont).SetFontColor(ColorConstants.RED).SetFontSize(12));
                    summaryCell.Add(new Paragraph($"Last Updated: {DateTime.Now:MMM dd, yyyy}").SetFontSize(9));
                    
                    infoTable.AddCell(summaryCell);
                    document.Add(infoTable);

                    // Transaction Table
                    document.Add(new Paragraph("\nTransaction History").SetFont(headerFont).SetFontSize(12));

                    // Relative widths 2:3:2:2 give the Reference column a third of the width and
                    // each other column two ninths.
                    Table table = new Table(UnitValue.CreatePercentArray(new float[] { 2, 3, 2, 2 })).UseAllAvailableWidth();
                    
                    // Cells added with AddHeaderCell form the table header, which iText repeats
                    // when the table runs onto another page.
                    table.AddHeaderCell(new Cell().Add(new Paragraph("Date").SetFont(headerFont)).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                    table.AddHeaderCell(new Cell().Add(new Paragraph("Reference").SetFont(headerFont)).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                    table.AddHeaderCell(new Cell().Add(new Paragraph("Method").SetFont(headerFont)).SetBackgroundColor(ColorConstants.LIGHT_GRAY));
                    table.AddHeaderCell(new Cell().Add(new Paragraph("Amount").SetFont(headerFont)).SetBackgroundColor(ColorConstants.LIGHT_GRAY));

                    if (sales != null && sales.Count > 0)
                    {
                        foreach (var sale in sales)
                        {
                            table.AddCell(new Cell().Add(new Paragraph(sale.SaleDate.ToString("yyyy-MM-dd"))));
                            table.AddCell(new Cell().Add(new Paragraph($"Invoice #{sale.Id}")));
                            table.AddCell(new Cell().Add(new Paragraph(sale.PaymentMethod)));
                            // TotalAmount uses the same N2 format as the balance, so amounts line
                            // up with the summary's style.
                            table.AddCell(new Cell().Add(new Paragraph($"{currencySymbol}{sale.TotalAmount:N2}")));
                        }
                    }
                    else
                    {
                        // Cell(1, 4) spans all four columns, so the placeholder fills a complete
                        // row when there are no sales or the list is null.
                        table.AddCell(new Cell(1, 4).Add(new Paragraph("No transaction history found.").SetTextAlignment(TextAlignment.CENTER)));
                    }

                    document.Add(table);

                    // Footer
                    document.Add(new Paragraph("\n\n"));
                    document.Add(new Paragraph($"This is a system-generated statement for {customer.Name}.")
                        .SetFontSize(8)
                        .SetTextAlignment(TextAlignment.CENTER)
                        .SetFontColor(ColorConstants.GRAY)
                        .SetFont(italicFont));

                    // Closing the Document flushes the layout into the PdfDocument; the file is
                    // complete once the using blocks end.
                    document.Close();
                }
            }
            return path;
        }
    }
}
