/*
 * Builds a formatted Excel sales report, a profit-and-loss summary for a date range, and a
 * day-by-day revenue and profit series for charting. The summary and chart methods read sales
 * through SaleDAL.GetSales, and treat a null result as an empty list. The summary has no cost
 * figure of its own: it derives total cost from revenue, tax and the per-sale profit. The chart
 * data is grouped by calendar day and then padded, so that every day in the range appears once,
 * with zeros on days without sales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using ZalnoRix.DataAccess;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.BusinessLogic
{
    public class ReportsBLL
    {
        public void ExportSalesToExcel(List<Sale> sales, string filePath, string businessName)
        {
            // A null or empty list returns before any workbook is created, so no file is written
            // and the caller gets no signal.
            if (sales == null || !sales.Any()) return;

            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Sales Report");

                // Header Info
                ws.Cell(1, 1).Value = (businessName ?? "BUSINESS").ToUpper();
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 16;
                // The title is merged across columns A to F to span the six-column table below it.
                ws.Range(1, 1, 1, 6).Merge();

                ws.Cell(2, 1).Value = $"Sales Report Generated: {DateTime.Now:f}";
                ws.Range(2, 1, 2, 6).Merge();

                // Row 3 is left blank as a spacer, and the table header goes on row 4.
                int currentRow = 4;
                
                // Table Headers
                ws.Cell(currentRow, 1).Value = "Sale ID";
                ws.Cell(currentRow, 2).Value = "Date/Time";
                ws.Cell(currentRow, 3).Value = "Customer";
                ws.Cell(currentRow, 4).Value = "Total Amount";
                ws.Cell(currentRow, 5).Value = "Tax";
                ws.Cell(currentRow, 6).Value = "Profit";

                var headerRange = ws.Range(currentRow, 1, currentRow, 6);
                headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                // These bounds feed the footer SUM formulas. For example, three sales fill rows 5
                // to 7, so the footer lands on row 9 with =SUM(D5:D7).
                int firstDataRow = currentRow + 1;
                foreach (var s in sales)
                {
                    currentRow++;
                    ws.Cell(currentRow, 1).Value = s.Id;
                    ws.Cell(currentRow, 2).Value = s.SaleDate;
                    ws.Cell(currentRow, 3).Value = !string.IsNullOrWhiteSpace(s.CustomerName) ? s.CustomerName : "Walking Customer";
                    ws.Cell(currentRow, 4).Value = s.TotalAmount;
                    ws.Cell(currentRow, 5).Value = s.TaxTotal;
                    ws.Cell(currentRow, 6).Value = s.TotalSaleProfit;
                    // Only the three money columns get a two-decimal number format; Sale ID and
                    // Date/Time keep the cell's default.
                    ws.Cell(currentRow, 4).Style.NumberFormat.Format = "#,##0.00";
                    ws.Cell(currentRow, 5).Style.NumberFormat.Format = "#,##0.00";
                    ws.Cell(currentRow, 6).Style.NumberFormat.Format = "#,##0.00";
                }
                int lastDataRow = currentRow;

                // Footer Totals
                currentRow += 2;
                ws.Cell(currentRow, 3).Value = "TOTALS:";
                ws.Cell(currentRow, 3).Style.Font.Bold = true;
                // The totals are formulas rather than computed values, so the sheet recalculates
                // if a row is edited in Excel.
                ws.Cell(currentRow, 4).FormulaA1 = $"=SUM(D{firstDataRow}:D{lastDataRow})";
                ws.Cell(currentRow, 5).FormulaA1 = $"=SUM(E{firstDataRow}:E{lastDataRow})";
                ws.Cell(currentRow, 6).FormulaA1 = $"=SUM(F{firstDataRow}:F{lastDataRow})";
                ws.Range(currentRow, 4, currentRow, 6).Style.Font.Bold = true;
                ws.Range(currentRow, 4, currentRow, 6).Style.NumberFormat.Format = "#,##0.00";

                // This auto-fit runs only after every cell, including the footer, is filled, so
                // that all content is measured.
                ws.Columns().AdjustToContents();
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Calculates actual profit and loss with proper tax separation.
        /// Profit = Revenue (Before Tax) - Actual Cost.
        /// </summary>
        public ProfitReport GenerateProfitLossReportFromList(List<Sale> sales, DateTime startDate, DateTime endDate)
        {
            // Only the date parts are compared, so both ends are whole days inclusive, whatever
            // time of day the arguments carry.
            var filteredSales = sales.Where(s => s.SaleDate.Date >= startDate.Date && s.SaleDate.Date <= endDate.Date).ToList();

            var report = new ProfitReport
            {
                TotalTransactions = filteredSales.Count,
                TotalRevenue = filteredSales.Sum(s => s.TotalAmount),
                TotalTax = filteredSales.Sum(s => s.TaxTotal),
                GrossProfit = filteredSales.Sum(s => s.TotalSaleProfit)
            };

            // Sale.TotalSaleProfit = (Revenue - Tax) - Cost
            // So, TotalCost = (TotalRevenue - TotalTax) - GrossProfit
            decimal revenueBeforeTax = report.TotalRevenue - report.TotalTax;
            // Example: revenue 1075, tax 75 and profit 300 give a pre-tax revenue of 1000 and a
            // cost of 700.
            report.TotalCost = revenueBeforeTax - report.GrossProfit;
            // No further deductions are made, so net profit equals gross profit.
            report.NetProfit = report.GrossProfit;

            return report;
        }

        public ProfitReport GenerateProfitLossReport(DateTime startDate, DateTime endDate)
        {
            var sales = SaleDAL.GetSales(startDate, endDate) ?? new List<Sale>();
            return GenerateProfitLossReportFromList(sales, startDate, endDate);
        }

        public List<Models.DailyProfitPoint> GetDailyProfitChartData(DateTime startDate, DateTime endDate)
        {
            var sales = SaleDAL.GetSales(startDate, endDate) ?? new List<Sale>();
            
            // Sales are bucketed by calendar day, and each bucket becomes one point summing
            // TotalAmount and TotalSaleProfit.
            var dailyData = sales.GroupBy(s => s.SaleDate.Date)
                .Select(group => new Models.DailyProfitPoint
                {
                    Date = group.Key,
                    Revenue = group.Sum(s => s.TotalAmount),
                    Profit = group.Sum(s => s.TotalSaleProfit)
                })
                .OrderBy(p => p.Date)
                .ToList();

            // Fill in missing dates
            return FillMissingDates(dailyData, startDate, endDate);
        }

        private List<Models.DailyProfitPoint> FillMissingDates(List<Models.DailyProfitPoint> data, DateTime start, DateTime end)
        {
            var result = new List<Models.DailyProfitPoint>();
            // The loop includes the end day, and a start after the end yields an empty list.
            // Points dated outside the range are dropped.
            for (var dt = start.Date; dt <= end.Date; dt = dt.AddDays(1))
            {
                // This is a linear search for each day, so the cost grows with the number of days
                // times the number of points.
                var existing = data.FirstOrDefault(d => d.Date.Date == dt);
                result.Add(existing ?? new Models.DailyProfitPoint { Date = dt, Revenue = 0, Profit = 0 });
            }
            return result;
        }
    }

    public class ProfitReport
    {
        public int TotalTransactions { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalTax { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal NetProfit { get; set; }
        /// <summary>
        /// The margin is a percentage of pre-tax revenue. For example, a net profit of 300 on 1075
        /// revenue with 75 tax gives 300 / 1000 * 100 = 30. Pre-tax revenue of zero or less yields
        /// 0, which avoids dividing by zero.
        /// </summary>
        public decimal ProfitMargin => (TotalRevenue - TotalTax) > 0 ? (NetProfit / (TotalRevenue - TotalTax)) * 100 : 0;
    }

    public class DailyProfitPoint
    {
        public DateTime Date { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
    }
}
