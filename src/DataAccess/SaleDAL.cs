/*
 * Stores and loads point-of-sale records in SQLite: sales, their line items, the stock changes
 * they cause, the credit debts they open, and the flags that track upload to the cloud. AddSale is
 * the one write path that spans tables. It first adds any missing Sales columns, then inside a
 * single transaction inserts the sale, its items, stock deductions and an optional debt, rolling
 * back and rethrowing on any error. GetUnsyncedSales and UpdateSyncStatus form the sync loop:
 * pending sales are read in batches with their items, and each is later marked with its status and
 * cloud id. The read methods map rows by column name through MapReaderToSale and the GetSafe
 * helpers, log failures, and return empty results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using ZalnoRix.Data;
using ZalnoRix.Models;

namespace ZalnoRix.DataAccess
{
    /// <summary>
    /// SaleDAL handles Sales, Credit Debts, and Cloud Sync Statuses.
    /// </summary>
    public static class SaleDAL
    {
        /// <summary>
        /// UpdateSyncStatus and AddSale take this lock, so writes from this class run one at a time
        /// within the process; the read methods here do not take it.
        /// </summary>
        private static readonly object _dbLock = new object();

        // =========================================================================
        // GET UNSYNCED SALES (FOR OFFLINE-TO-CLOUD POS BACKUP ENGINE)
        // =========================================================================
        public static List<Sale> GetUnsyncedSales()
        {
            // Returns at most 50 unsynced sales, oldest first, so a caller works through a backlog
            // in repeated batches. Each sale's items come from a separate GetSaleItems call on its
            // own connection. Errors are logged, and whatever was collected so far is returned.
            var list = new List<Sale>();

            try
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Sales WHERE IsSynced = 0 ORDER BY SaleDate ASC LIMIT 50", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Sale sale = MapReaderToSale(reader);
                            sale.Items = GetSaleItems(sale.Id); // Load attached goods/items safely
                            list.Add(sale);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.Logger.Error("SaleDAL: GetUnsyncedSales failed", ex);
            }

            return list;
        }

        // =========================================================================
        // UPDATE SYNC STATUS (CLOUD UPLOAD VERIFICATION)
        // =========================================================================
        public static void UpdateSyncStatus(int saleId, bool status, string cloudId)
        {
            lock (_dbLock)
            {
                try
                {
                    using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();

                        // The CASE keeps the stored CloudId when cloudId is null, so
                        // UpdateSyncStatus(7, false, null) only clears the flag and leaves any
                        // earlier cloud id in place.
                        const string sql = @"
                            UPDATE Sales 
                            SET IsSynced = @status, 
                                CloudId = CASE WHEN @cloudId IS NOT NULL THEN @cloudId ELSE CloudId END 
                            WHERE Id = @id";

                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@status", status ? 1 : 0);
                            // A null cloudId is sent as DBNull so that the IS NOT NULL test in the
                            // SQL sees a SQL NULL.
                            cmd.Parameters.AddWithValue("@cloudId", cloudId ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@id", saleId);

                            // Zero affected rows, meaning no sale with that id, passes silently
                            // and only a matched row is logged. Exceptions are logged and
                            // swallowed, so the caller never sees a failure.
                            if (cmd.ExecuteNonQuery() > 0)
                            {
                                Helpers.Logger.Info($"SaleDAL: Sale {saleId} marked as Synced (Status: {status}) with CloudId: {cloudId}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Helpers.Logger.Error($"SaleDAL: UpdateSyncStatus failed for ID {saleId}", ex);
                }
            }
        }

        // =========================================================================
        // ADD SALE (FULL TRANSACTION WITH STOCK & DEBT UPDATES)
        // =========================================================================
        public static int AddSale(Sale sale)
        {
            // A null sale throws, but a sale with no items returns 0 and writes nothing, so
            // callers must treat 0 as not saved.
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            if (sale.Items == null || sale.Items.Count == 0) return 0;

            // Guest Walk-in Customer Enforcer
            if (sale.CustomerId == null || sale.CustomerId <= 0)
            {
                // A missing or non-positive customer id becomes 1, which SaveDebtInternal later
                // leaves out of customer balance updates. The caller's Sale object is changed in
                // place, including its CustomerName.
                sale.CustomerId = 1; // Default POS Walk-in Account Id = 1
                sale.CustomerName = "Walk-in Customer";
            }

            int insertedSaleId = 0;

            lock (_dbLock)
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // This runs before the transaction starts, so any columns it adds stay in
                    // place even when the sale insert later rolls back.
                    EnsureDatabaseReady(conn);

                    using (SQLiteTransaction tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // A. INSERT INTO SALES TABLE
                            const string insertSaleSql = @"
                                INSERT INTO Sales (SaleDate, PaymentMethod, TotalAmount, AmountGiven, Change, TaxTotal, ProcessedBy, IsCredit, CustomerId, CustomerName, TotalSaleProfit, IsSynced, CloudId)
                                VALUES (@Date, @PaymentMethod, @Total, @AmountGiven, @Change, @TaxTotal, @User, @IsCredit, @CustomerId, @CustomerName, @TotalProfit, @IsSynced, @CloudId);
                                SELECT last_insert_rowid();";

                            using (SQLiteCommand cmdSale = new SQLiteCommand(insertSaleSql, conn, tran))
                            {
                                // Dates are written as invariant yyyy-MM-dd HH:mm:ss text, so the
                                // string comparison in GetSales and ORDER BY SaleDate follow time
                                // order.
                                cmdSale.Parameters.AddWithValue("@Date", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                                cmdSale.Parameters.AddWithValue("@PaymentMethod", sale.PaymentMethod ?? "Cash");
                                cmdSale.Parameters.AddWithValue("@Total", sale.TotalAmount);
                                cmdSale.Parameters.AddWithValue("@AmountGiven", sale.AmountGiven ?? 0m);

                                // A credit sale always stores 0 change, whatever the model holds;
                                // a missing AmountGiven or Change is stored as 0.
                                cmdSale.Parameters.AddWithValue("@Change", sale.IsCredit ? 0m : (sale.Change ?? 0m));
                                cmdSale.Parameters.AddWithValue("@TaxTotal", sale.TaxTotal);
                                cmdSale.Parameters.AddWithValue("@User", string.IsNullOrWhiteSpace(sale.ProcessedBy) ? "System" : sale.ProcessedBy);

                                cmdSale.Parameters.AddWithValue("@IsCredit", sale.IsCredit ? 1 : 0);
                                cmdSale.Parameters.AddWithValue("@CustomerId", sale.CustomerId);
                                cmdSale.Parameters.AddWithValue("@CustomerName", sale.CustomerName ?? "Walk-in Customer");
                                cmdSale.Parameters.AddWithValue("@TotalProfit", sale.TotalSaleProfit);

                                cmdSale.Parameters.AddWithValue("@IsSynced", sale.IsSynced ? 1 : 0);
                                cmdSale.Parameters.AddWithValue("@CloudId", sale.CloudId ?? (object)DBNull.Value);

                                // The insert and last_insert_rowid run in one command on this
                                // connection, so the scalar is the new sale's id, which every item
                                // row below uses as its SaleId.
                                insertedSaleId = Convert.ToInt32(cmdSale.ExecuteScalar());
                            }

                            // B. INSERT INTO SALE ITEMS & DEDUCT STOCK
                            foreach (var item in sale.Items)
                            {
                                const string insertItemSql = @"
                                INSERT INTO SaleItems (SaleId, ProductId, ProductName, Quantity, UnitPrice, Total, TaxAmount, CostPrice, Profit)
                                VALUES (@SaleId, @ProductId, @ProductName, @Quantity, @UnitPrice, @Total, @TaxAmount, @CostPrice, @Profit);";

                                using (SQLiteCommand cmdItem = new SQLiteCommand(insertItemSql, conn, tran))
                                {
                                    cmdItem.Parameters.AddWithValue("@SaleId", insertedSaleId);
                                    cmdItem.Parameters.AddWithValue("@ProductId", item.ProductId);
                                    cmdItem.Parameters.AddWithValue("@ProductName", item.ProductName ?? "Unknown Item");
                                    cmdItem.Parameters.AddWithValue("@Quantity", item.Quantity);
                                    cmdItem.Parameters.AddWithValue("@UnitPrice", item.UnitPrice);
                                    cmdItem.Parameters.AddWithValue("@Total", item.Total);
                                    cmdItem.Parameters.AddWithValue("@TaxAmount", item.TaxAmount);
                                    cmdItem.Parameters.AddWithValue("@CostPrice", item.CostPrice);
                                    cmdItem.Parameters.AddWithValue("@Profit", item.Profit);
                                    cmdItem.ExecuteNonQuery();
                                }

                                // Items with ProductId 0 or less are still recorded as sale lines
                                // but move no stock. For real products, stock 10 and quantity 3
                                // leave 7, and the row's IsSynced is set to 0 so the new quantity
                                // is queued for upload.
                                if (item.ProductId > 0)
                                {
                                    // Deduct Stock and enqueue Stock for Sync
                                    const string updateStockSql = "UPDATE Products SET StockQuantity = StockQuantity - @Qty, IsSynced = 0 WHERE Id = @Pid";
                                    using (SQLiteCommand cmdStock = new SQLiteCommand(updateStockSql, conn, tran))
                                    {
                                        cmdStock.Parameters.AddWithValue("@Qty", item.Quantity);
                                        cmdStock.Parameters.AddWithValue("@Pid", item.ProductId);
                                        cmdStock.ExecuteNonQuery();
                                    }
                                }
                            }

                            // C. HANDLE CREDIT / DEBT ENTRY
                            if (sale.IsCredit)
                            {
                                // A debt row is written only for credit sales, and only when a
                                // balance remains or HasDebt is set; a credit sale with
                                // RemainingBalance 0 and HasDebt false gets no debt.
                                if (sale.RemainingBalance > 0 || sale.HasDebt)
                                {
                                    SaveDebtInternal(sale, insertedSaleId, conn, tran);
                                }
                            }

                            // Commit makes the sale, its items, the stock changes and the debt
                            // visible together; until then none of them are stored.
                            tran.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure in steps A to C undoes all of them, and the exception is
                            // rethrown after logging, unlike the read methods here, which swallow
                            // errors.
                            tran.Rollback();
                            Helpers.Logger.Error("SaleDAL: AddSale Transaction failed.", ex);
                            throw;
                        }
                    }
                }
            }

            // Returns the new sale id; 0 only comes from the early return for an empty item list.
            return insertedSaleId;
        }

        // =======================
        // GET SALE ITEMS
        // =======================
        public static List<SaleItem> GetSaleItems(int saleId)
        {
            var list = new List<SaleItem>();

            try
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // Columns are read by name. Money values go through GetSafeDecimal, so NULL or
                    // unconvertible values become 0, while Id, SaleId, ProductId and Quantity use
                    // Convert.ToInt32 directly. Any exception is logged, and the rows read before
                    // it are still returned.
                    const string sql = "SELECT * FROM SaleItems WHERE SaleId = @id";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", saleId);
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new SaleItem
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    ProductId = Convert.ToInt32(reader["ProductId"]),
                                    ProductName = reader["ProductName"]?.ToString() ?? "Unknown Item",
                                    Quantity = Convert.ToInt32(reader["Quantity"]),
                                    UnitPrice = GetSafeDecimal(reader, "UnitPrice"),
                                    Total = GetSafeDecimal(reader, "Total"),
                                    TaxAmount = GetSafeDecimal(reader, "TaxAmount"),
                                    CostPrice = GetSafeDecimal(reader, "CostPrice"),
                                    Profit = GetSafeDecimal(reader, "Profit")
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.Logger.Error($"SaleDAL: GetSaleItems failed for SaleID {saleId}", ex);
            }

            return list;
        }

        // =======================
        // GET SALE BY ID
        // =======================
        public static Sale? GetSaleById(int saleId)
        {
            try
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // The sale row is read first and its items follow in a second query. A missing
                    // id returns null, and so does any error.
                    const string sql = "SELECT * FROM Sales WHERE Id = @id";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", saleId);
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                Sale sale = MapReaderToSale(reader);
                                sale.Items = GetSaleItems(saleId);
                                return sale;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.Logger.Error($"SaleDAL: GetSaleById failed for ID {saleId}", ex);
            }

            return null;
        }

        // =======================
        // GET SALES (DATE RANGE)
        // =======================
        public static List<Sale> GetSales(DateTime from, DateTime to)
        {
            var list = new List<Sale>();

            try
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // from and to are widened to whole days, so GetSales(d, d) returns every sale
                    // on day d from 00:00:00 through 23:59:59. Results come newest first and
                    // without items loaded.
                    const string sql = "SELECT * FROM Sales WHERE SaleDate BETWEEN @from AND @to ORDER BY SaleDate DESC";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture));

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(MapReaderToSale(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.Logger.Error("SaleDAL: GetSales (date range) failed", ex);
            }

            return list;
        }

        // =======================
        // GET SALES BY CUSTOMER ID
        // =======================
        public static List<Sale> GetSalesByCustomerId(int customerId)
        {
            var list = new List<Sale>();

            try
            {
                using (SQLiteConnection conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();

                    // Results come newest first without Items loaded; walk-in sales saved through
                    // AddSale all share customer id 1.
                    const string sql = "SELECT * FROM Sales WHERE CustomerId = @custId ORDER BY SaleDate DESC";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@custId", customerId);

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(MapReaderToSale(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.Logger.Error($"SaleDAL: GetSalesByCustomerId failed for ID {customerId}", ex);
            }

            return list;
        }

        // =======================
        // SUB-ROUTINES & MAPPERS
        // =======================

        private static void SaveDebtInternal(Sale sale, int saleId, SQLiteConnection conn, SQLiteTransaction tran)
        {
            // Runs on the caller's connection and transaction, so a rollback in AddSale also
            // removes this debt row and the balance change. The debt records the full sale total
            // and the remaining balance separately, starts as Unpaid with IsSynced 0, and falls
            // due 30 days from now.
            const string debtSql = @"
                INSERT INTO Debts (CustomerId, CustomerName, PhoneNumber, TotalAmount, Balance, SaleId, DueDate, Status, DateCreated, IsSynced) 
                VALUES (@custId, @name, @phone, @total, @bal, @saleId, @due, @status, @created, 0)";

            using (SQLiteCommand cmd = new SQLiteCommand(debtSql, conn, tran))
            {
                cmd.Parameters.AddWithValue("@custId", sale.CustomerId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@name", string.IsNullOrWhiteSpace(sale.CustomerName) ? "Walk-in Customer" : sale.CustomerName);
                cmd.Parameters.AddWithValue("@phone", sale.PhoneNumber ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@total", sale.TotalAmount);
                cmd.Parameters.AddWithValue("@bal", sale.RemainingBalance);
                cmd.Parameters.AddWithValue("@saleId", saleId);
                cmd.Parameters.AddWithValue("@due", DateTime.Now.AddDays(30).ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@status", "Unpaid");
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                cmd.ExecuteNonQuery();
            }

            // The walk-in id 1 is skipped, so walk-in credit exists only as Debts rows and never
            // changes a Customers balance.
            if (sale.CustomerId != null && sale.CustomerId > 0 && sale.CustomerId != 1)
            {
                // ROUND keeps the running balance at two decimal places, so 40.10 plus 12.25
                // stores 52.35. Setting IsSynced to 0 queues the customer for upload.
                const string updateDebtSql = "UPDATE Customers SET DebtBalance = ROUND(DebtBalance + @addedDebt, 2), IsSynced = 0 WHERE Id = @id";
                using (SQLiteCommand cmd = new SQLiteCommand(updateDebtSql, conn, tran))
                {
                    cmd.Parameters.AddWithValue("@addedDebt", sale.RemainingBalance);
                    cmd.Parameters.AddWithValue("@id", sale.CustomerId.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void EnsureDatabaseReady(SQLiteConnection conn)
        {
            string[] requiredColumns = { "IsCredit", "CustomerId", "CustomerName", "TotalSaleProfit", "TaxTotal", "IsSynced", "CloudId" };

            foreach (var col in requiredColumns)
            {
                if (!ColumnExists(conn, "Sales", col))
                {
                    // The type is chosen from the name. TotalSaleProfit and TaxTotal contain
                    // Profit or Total and get REAL DEFAULT 0. IsCredit and IsSynced get INTEGER
                    // DEFAULT 0, CustomerId gets INTEGER, and CustomerName and CloudId fall
                    // through to TEXT.
                    string alterSql = $"ALTER TABLE Sales ADD COLUMN {col} " +
                        (col.Contains("Profit") || col.Contains("Total") ? "REAL DEFAULT 0" :
                        (col == "IsCredit" || col == "IsSynced") ? "INTEGER DEFAULT 0" :
                        col == "CustomerId" ? "INTEGER" : "TEXT");

                    using (SQLiteCommand cmd = new SQLiteCommand(alterSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            using (SQLiteCommand cmd = new SQLiteCommand($"PRAGMA table_info({tableName})", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (reader["name"].ToString()?.Equals(columnName, StringComparison.OrdinalIgnoreCase) ?? false)
                        return true;
                }
            }
            return false;
        }

        private static Sale MapReaderToSale(SQLiteDataReader r)
        {
            Sale sale = new Sale();

            // Every value is looked up by column name from the SELECT * row, so the column order
            // in the Sales table does not matter.
            sale.Id = Convert.ToInt32(r["Id"]);
            // A SaleDate that does not parse falls back to the current time instead of failing the
            // row.
            sale.SaleDate = DateTime.TryParse(r["SaleDate"]?.ToString(), out var d) ? d : DateTime.Now;
            sale.PaymentMethod = r["PaymentMethod"]?.ToString() ?? "Cash";
            sale.TotalAmount = GetSafeDecimal(r, "TotalAmount");

            // AmountGiven and Change stay null for SQL NULL, while TotalAmount, TaxTotal and
            // TotalSaleProfit fall back to 0 through GetSafeDecimal.
            sale.AmountGiven = r.IsDBNull(r.GetOrdinal("AmountGiven")) ? null : GetSafeDecimal(r, "AmountGiven");
            sale.Change = r.IsDBNull(r.GetOrdinal("Change")) ? null : GetSafeDecimal(r, "Change");

            sale.TaxTotal = GetSafeDecimal(r, "TaxTotal");
            sale.ProcessedBy = GetSafeString(r, "ProcessedBy");

            // Only the stored value 1 counts as true; NULL, 0 or any other number reads as false.
            sale.IsCredit = GetSafeInt(r, "IsCredit") == 1;
            sale.IsSynced = GetSafeInt(r, "IsSynced") == 1;
            sale.CloudId = r.IsDBNull(r.GetOrdinal("CloudId")) ? null : r["CloudId"].ToString();

            sale.CustomerId = r.IsDBNull(r.GetOrdinal("CustomerId")) ? null : Convert.ToInt32(r["CustomerId"]);
            sale.CustomerName = r.IsDBNull(r.GetOrdinal("CustomerName")) ? null : r["CustomerName"].ToString();
            sale.TotalSaleProfit = GetSafeDecimal(r, "TotalSaleProfit");

            return sale;
        }

        /// <summary>
        /// Returns 0 both for NULL and for values Convert.ToDecimal cannot handle, such as
        /// non-numeric text, so one bad cell never stops a read.
        /// </summary>
        private static decimal GetSafeDecimal(SQLiteDataReader r, string col)
        {
            int ord = r.GetOrdinal(col);
            if (r.IsDBNull(ord)) return 0m;
            try { return Convert.ToDecimal(r.GetValue(ord)); } catch { return 0m; }
        }

        /// <summary>
        /// Follows the same rule as GetSafeDecimal for integers: NULL or an unconvertible value
        /// gives 0.
        /// </summary>
        private static int GetSafeInt(SQLiteDataReader r, string col)
        {
            int ord = r.GetOrdinal(col);
            if (r.IsDBNull(ord)) return 0;
            try { return Convert.ToInt32(r.GetValue(ord)); } catch { return 0; }
        }

        /// <summary>
        /// NULL becomes an empty string rather than null, so ProcessedBy is never null after
        /// mapping.
        /// </summary>
        private static string GetSafeString(SQLiteDataReader r, string col)
        {
            int ord = r.GetOrdinal(col);
            return r.IsDBNull(ord) ? string.Empty : r.GetValue(ord).ToString() ?? string.Empty;
        }
    }
}
