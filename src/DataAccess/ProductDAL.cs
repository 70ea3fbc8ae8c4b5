/*
 * Static data access for the SQLite Products and Categories tables. Each public method opens its
 * own connection from DatabaseHelper inside one shared static lock, so calls through this class
 * run one at a time. Most methods first call EnsureColumnsExist, which adds any missing columns so
 * that older databases have every column the queries use. Reads build Product objects with
 * ReadProduct from the SelectProducts query, and inserts and updates bind values through
 * SetProductParameters. Every product insert, update or stock change writes IsSynced as 0.
 * UpdateSyncStatus and UpdateCategorySyncStatus set the flag after a sync, and GetUnsyncedProducts
 * and GetUnsyncedCategories list the pending rows. Errors are logged and turned into an empty
 * list, null, false or 0 rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using ZalnoRix.Data;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.DataAccess
{
    public static class ProductDAL
    {
        // Global lock for database operations to prevent SQLITE_BUSY and lock errors
        private static readonly object _dbLock = new object();

        // Products with the names of their category and sub-category
        private const string SelectProducts = "SELECT *, (SELECT Name FROM Categories WHERE Id = Products.CategoryId) AS Category, " +
            "(SELECT Name FROM SubCategories WHERE Id = Products.SubCategoryId) AS SubCategory FROM Products";
        #region Schema Discovery
        // Ensure all logic-required columns exist
        private static void EnsureColumnsExist()
        {
            lock (_dbLock)
            {
                try
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        // 1. Check Products Table
                        var productsInfo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (var cmd = new SQLiteCommand("PRAGMA table_info(Products);", db))
                        {
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) productsInfo.Add(r["name"]?.ToString() ?? string.Empty);
                        }

                        // Maps each column name to the type and default clause that is appended to
                        // ALTER TABLE. SQLite gives existing rows the DEFAULT value, so old
                        // products get ReorderLevel 5 and IsSynced 0.
                        var requiredProductCols = new Dictionary<string, string>
                        {
                            { "Sku", "TEXT" },
                            { "Barcode", "TEXT" },
                            { "IsTaxable", "INTEGER DEFAULT 0" },
                            { "TaxRate", "REAL DEFAULT 0" },
                            { "SubCategoryId", "INTEGER DEFAULT 0" },
                            { "ExpiryDate", "TEXT" },
                            { "CostPrice", "REAL DEFAULT 0" },
                            { "ReorderLevel", "INTEGER DEFAULT 5" },
                            { "IsSynced", "INTEGER DEFAULT 0" },
                            { "CloudId", "TEXT" }
                        };

                        foreach (var col in requiredProductCols)
                        {
                            if (!productsInfo.Contains(col.Key))
                            {
                                // SQLite cannot bind identifiers or types as parameters, so the
                                // name and definition are interpolated from the fixed map above.
                                using (var cmd = new SQLiteCommand($"ALTER TABLE Products ADD COLUMN {col.Key} {col.Value}", db))
                                {
                                    cmd.ExecuteNonQuery();
                                    Logger.Info($"ProductDAL: Added missing column to Products: {col.Key}");
                                }
                            }
                        }

                        // 2. Check Categories Table for IsSynced
                        var categoriesInfo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (var cmd = new SQLiteCommand("PRAGMA table_info(Categories);", db))
                        {
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) categoriesInfo.Add(r["name"]?.ToString() ?? string.Empty);
                        }

                        // Categories needs only IsSynced, which the two category sync methods at
                        // the end of the class read and write.
                        if (!categoriesInfo.Contains("IsSynced"))
                        {
                            using (var cmd = new SQLiteCommand("ALTER TABLE Categories ADD COLUMN IsSynced INTEGER DEFAULT 0", db))
                            {
                                cmd.ExecuteNonQuery();
                                Logger.Info("ProductDAL: Added IsSynced column to Categories");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is swallowed. A column that is still missing then shows up as a
                    // query error in the caller, which logs it and returns its own fallback.
                    Logger.Error("ProductDAL: Critical error in EnsureColumnsExist", ex);
                }
            }
        }
        #endregion

        #region Stock Levels

        /// <summary>
        /// Counts rows only, so it does not need EnsureColumnsExist. It returns 0 both for an empty
        /// table and on error.
        /// </summary>
        public static int GetProductCount()
        {
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM Products", db))
                        {
                            // COUNT(*) always yields one row; the ?? 0 only guards a null scalar.
                            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DAL: GetProductCount Error", ex);
                return 0;
            }
        }

        /// <summary>
        /// With a threshold, every product at or below that fixed limit is returned. Without one,
        /// each row is compared with its own ReorderLevel. For example, stock 5 with ReorderLevel 5
        /// is included because the test is &lt;=. Results run from the lowest stock upward.
        /// </summary>
        public static List<Product> GetLowStockProducts(int? threshold = null)
        {
            var list = new List<Product>();
            try
            {
                // ReorderLevel may be absent in older databases, so the schema check must come
                // before the query.
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        var sql = threshold.HasValue 
                            ? SelectProducts + " WHERE StockQuantity <= @limit ORDER BY StockQuantity ASC"
                            : SelectProducts + " WHERE StockQuantity <= ReorderLevel ORDER BY StockQuantity ASC";
                            
                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            // @limit is bound only when the query text contains it, which is the
                            // threshold branch.
                            if (threshold.HasValue) cmd.Parameters.AddWithValue("@limit", threshold.Value);
                            
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) list.Add(ReadProduct(r));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: GetLowStockProducts Error", ex); }
            return list;
        }
        #endregion

        #region Writes & Sync Status
        /// <summary>
        /// Inserts with IsSynced 0 and reads the new rowid back in the same command and connection.
        /// On success it writes Id and IsSynced onto the passed object. It returns false if no id
        /// comes back or anything throws.
        /// </summary>
        public static bool AddProduct(Product p)
        {
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        const string sql = @"
                            INSERT INTO Products 
                            (Name, Sku, Barcode, UnitPrice, CostPrice, StockQuantity, ReorderLevel, IsTaxable, 
                             TaxRate, CategoryId, SubCategoryId, ExpiryDate, IsSynced, CloudId)
                            VALUES 
                            (@Name, @Sku, @Barcode, @UnitPrice, @CostPrice, @StockQuantity, @ReorderLevel, @IsTaxable, 
                             @TaxRate, @CategoryId, @SubCategoryId, @ExpiryDate, 0, @CloudId); 
                            SELECT last_insert_rowid();";

                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            SetProductParameters(cmd, p);
                            // The INSERT returns no rows, so the scalar is the value from the
                            // trailing SELECT last_insert_rowid().
                            var id = cmd.ExecuteScalar();
                            if (id != null)
                            {
                                p.Id = Convert.ToInt32(id);
                                p.IsSynced = false;
                                return true;
                            }
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: AddProduct Error", ex); return false; }
        }

        /// <summary>
        /// Matches on p.Id and overwrites every bound column. It returns false when no row has that
        /// Id, for example a product with Id 0 that was never inserted. Setting IsSynced=0 queues
        /// the edited row for the next sync.
        /// </summary>
        public static bool UpdateProduct(Product p)
        {
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        const string sql = @"
                            UPDATE Products SET 
                            Name=@Name, Sku=@Sku, Barcode=@Barcode, UnitPrice=@UnitPrice, CostPrice=@CostPrice,
                            StockQuantity=@StockQuantity, ReorderLevel=@ReorderLevel, IsTaxable=@IsTaxable, 
                            TaxRate=@TaxRate, CategoryId=@CategoryId, SubCategoryId=@SubCategoryId, 
                            ExpiryDate=@ExpiryDate, IsSynced=0, CloudId=@CloudId
                            WHERE Id=@Id;";

                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            cmd.Parameters.AddWithValue("@Id", p.Id);
                            SetProductParameters(cmd, p);
                            bool ok = cmd.ExecuteNonQuery() > 0;
                            if (ok) p.IsSynced = false;
                            return ok;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: UpdateProduct Error", ex); return false; }
        }

        public static bool AdjustStock(int productId, int quantityChange)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand("UPDATE Products SET StockQuantity = StockQuantity + @Change, IsSynced=0 WHERE Id = @Id", db))
                        {
                            cmd.Parameters.AddWithValue("@Change", quantityChange);
                            cmd.Parameters.AddWithValue("@Id", productId);
                            return cmd.ExecuteNonQuery() > 0;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"DAL: AdjustStock Error for ID {productId}", ex); return false; }
        }

        /// <summary>
        /// Negates the quantity, so 3 becomes a change of -3, and a negative quantity adds stock.
        /// </summary>
        public static bool DeductStock(int productId, int quantity)
        {
            return AdjustStock(productId, -quantity);
        }

        /// <summary>
        /// A null cloudId leaves the stored CloudId untouched, while any non-null value overwrites
        /// it. Nothing is returned and errors are logged, so a caller cannot tell whether a row
        /// matched.
        /// </summary>
        public static void UpdateSyncStatus(int productId, bool status, string cloudId = null)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        string sql = cloudId != null 
                            ? "UPDATE Products SET IsSynced = @status, CloudId = @cloudId WHERE Id = @Id"
                            : "UPDATE Products SET IsSynced = @status WHERE Id = @Id";

                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            cmd.Parameters.AddWithValue("@status", status ? 1 : 0);
                            cmd.Parameters.AddWithValue("@Id", productId);
                            if (cloudId != null) cmd.Parameters.AddWithValue("@cloudId", cloudId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"DAL: UpdateSyncStatus Error for ID {productId}", ex); }
        }

        /// <summary>
        /// Selects only rows whose IsSynced is exactly 0; a NULL IsSynced does not match.
        /// </summary>
        public static List<Product> GetUnsyncedProducts()
        {
            var list = new List<Product>();
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand(SelectProducts + " WHERE IsSynced = 0", db))
                        {
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) list.Add(ReadProduct(r));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: GetUnsyncedProducts Error", ex); }
            return list;
        }
        #endregion

        #region Retrieval & Search

        /// <summary>
        /// Same result as GetProducts.
        /// </summary>
        public static List<Product> GetAllProducts()
        {
            return GetProducts();
        }

        /// <summary>
        /// Returns every product sorted by name. EnsureColumnsExist sits outside the try here, but
        /// it catches its own errors.
        /// </summary>
        public static List<Product> GetProducts()
        {
            EnsureColumnsExist();
            var list = new List<Product>();
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        const string sql = SelectProducts + " ORDER BY Name ASC";
                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) list.Add(ReadProduct(r));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: GetProducts Error", ex); }
            return list;
        }

        /// <summary>
        /// Returns null both when no row has the id and when the query fails.
        /// </summary>
        public static Product GetProductById(int id)
        {
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand(SelectProducts + " WHERE Id=@Id", db))
                        {
                            cmd.Parameters.AddWithValue("@Id", id);
                            using (var r = cmd.ExecuteReader())
                                if (r.Read()) return ReadProduct(r);
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"DAL: GetProductById Error for ID {id}", ex); }
            return null;
        }

        /// <summary>
        /// A blank barcode returns null without a query. Because SetProductParameters stores a
        /// missing barcode as an empty string, such products are never found here. If several rows
        /// share a barcode, LIMIT 1 returns just one of them.
        /// </summary>
        public static Product GetProductByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand(SelectProducts + " WHERE Barcode=@bc LIMIT 1", db))
                        {
                            cmd.Parameters.AddWithValue("@bc", barcode);
                            using (var r = cmd.ExecuteReader())
                                if (r.Read()) return ReadProduct(r);
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: GetProductByBarcode Error", ex); }
            return null;
        }


        /// <summary>
        /// Returns true only if a row was removed; a missing id gives false.
        /// </summary>
        public static bool DeleteProduct(int id)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand("DELETE FROM Products WHERE Id=@Id", db))
                        {
                            cmd.Parameters.AddWithValue("@Id", id);
                            return cmd.ExecuteNonQuery() > 0;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"DAL: DeleteProduct Error for ID {id}", ex); return false; }
        }

        /// <summary>
        /// A blank keyword returns the full list sorted by name. Otherwise it returns an unsorted
        /// substring match on Name, Sku or Barcode. For example, "cola" becomes the pattern
        /// "%cola%". SQLite LIKE ignores case for ASCII letters, and any % or _ in the keyword acts
        /// as a wildcard.
        /// </summary>
        public static List<Product> SearchProducts(string keyword)
        {
            var list = new List<Product>();
            if (string.IsNullOrWhiteSpace(keyword)) return GetProducts();
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        const string sql = SelectProducts + " WHERE Name LIKE @kw OR Sku LIKE @kw OR Barcode LIKE @kw";
                                             
                        using (var cmd = new SQLiteCommand(sql, db))
                        {
                            cmd.Parameters.AddWithValue("@kw", "%" + keyword + "%");
                            
                            using (var r = cmd.ExecuteReader())
                                while (r.Read()) list.Add(ReadProduct(r));
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: SearchProducts Error", ex); }
            return list;
        }
        #endregion

        #region Mapping Helpers
        private static void SetProductParameters(SQLiteCommand cmd, Product p)
        {
            cmd.Parameters.AddWithValue("@Name", p.Name ?? "Unnamed Product");
            cmd.Parameters.AddWithValue("@Sku", p.Sku ?? string.Empty);
            cmd.Parameters.AddWithValue("@Barcode", p.Barcode ?? string.Empty);
            // The decimal prices and tax rate are stored as REAL doubles, so a value such as 0.1
            // is kept as the nearest double and read back through Convert.ToDecimal.
            cmd.Parameters.AddWithValue("@UnitPrice", (double)p.UnitPrice);
            cmd.Parameters.AddWithValue("@CostPrice", (double)p.CostPrice);
            cmd.Parameters.AddWithValue("@StockQuantity", p.StockQuantity);
            cmd.Parameters.AddWithValue("@ReorderLevel", p.ReorderLevel);
            cmd.Parameters.AddWithValue("@IsTaxable", p.IsTaxable ? 1 : 0);
            cmd.Parameters.AddWithValue("@TaxRate", (double)p.TaxRate);
            cmd.Parameters.AddWithValue("@CategoryId", p.CategoryId);
            cmd.Parameters.AddWithValue("@SubCategoryId", p.SubCategoryId);
            // A missing CloudId is stored as NULL rather than an empty string, so ReadProduct
            // returns it as null again.
            cmd.Parameters.AddWithValue("@CloudId", p.CloudId ?? (object)DBNull.Value);
            // DateTime.MinValue counts as no date. A real date is stored as yyyy-MM-dd text, which
            // drops the time of day.
            if (p.ExpiryDate.HasValue && p.ExpiryDate.Value != DateTime.MinValue)
                cmd.Parameters.AddWithValue("@ExpiryDate", p.ExpiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            else
                cmd.Parameters.AddWithValue("@ExpiryDate", DBNull.Value);
        }

        /// <summary>
        /// Expects the columns of SelectProducts, including the Category and SubCategory aliases. A
        /// NULL column arrives as DBNull, whose ToString is empty, so for NULL Name, Sku or Barcode
        /// the result is an empty string; the ?? fallbacks apply only to a null object. The
        /// ReorderLevel fallback of 5 matches the column default.
        /// </summary>
        private static Product ReadProduct(SQLiteDataReader r)
        {
            var p = new Product
            {
                Id = Convert.ToInt32(r["Id"]),
                Name = r["Name"]?.ToString() ?? "Unnamed Product",
                Sku = r["Sku"]?.ToString() ?? string.Empty,
                Barcode = r["Barcode"]?.ToString() ?? string.Empty,
                UnitPrice = r["UnitPrice"] != DBNull.Value ? Convert.ToDecimal(r["UnitPrice"]) : 0m,
                CostPrice = r["CostPrice"] != DBNull.Value ? Convert.ToDecimal(r["CostPrice"]) : 0m,
                StockQuantity = r["StockQuantity"] != DBNull.Value ? Convert.ToInt32(r["StockQuantity"]) : 0,
                ReorderLevel = r["ReorderLevel"] != DBNull.Value ? Convert.ToInt32(r["ReorderLevel"]) : 5,
                IsTaxable = r["IsTaxable"] != DBNull.Value && Convert.ToInt32(r["IsTaxable"]) == 1,
                TaxRate = r["TaxRate"] != DBNull.Value ? Convert.ToDecimal(r["TaxRate"]) : 0m,
                CategoryId = r["CategoryId"] != DBNull.Value ? Convert.ToInt32(r["CategoryId"]) : 0,
                SubCategoryId = r["SubCategoryId"] != DBNull.Value ? Convert.ToInt32(r["SubCategoryId"]) : 0,
                CloudId = r["CloudId"] != DBNull.Value ? r["CloudId"]?.ToString() : null
            };
            // The as-cast turns DBNull into null when no category or sub-category row matches the
            // product's id.
            p.Category = r["Category"] as string;
            p.SubCategory = r["SubCategory"] as string;
            // IsSynced is read only when the value is not NULL; otherwise the Product keeps its
            // initial value.
            int isSyncedOrd = r.GetOrdinal("IsSynced");
            if (isSyncedOrd != -1 && !r.IsDBNull(isSyncedOrd))
                p.IsSynced = Convert.ToInt32(r[isSyncedOrd]) == 1;
            
            // The stored yyyy-MM-dd text parses with the invariant culture to midnight of that
            // day. Text that fails to parse leaves ExpiryDate unset instead of throwing.
            int expiryOrd = r.GetOrdinal("ExpiryDate");
            if (expiryOrd != -1 && !r.IsDBNull(expiryOrd))
            {
                string expiryStr = r[expiryOrd]?.ToString();
                if (!string.IsNullOrEmpty(expiryStr) && DateTime.TryParse(expiryStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiryDate))
                    p.ExpiryDate = expiryDate;
            }
            
            return p;
        }
        #endregion

        #region Category Sync Support
        /// <summary>
        /// Unlike GetUnsyncedProducts, this also treats a NULL IsSynced as pending. Only Id and
        /// Name are mapped onto each Category.
        /// </summary>
        public static List<Category> GetUnsyncedCategories()
        {
            var list = new List<Category>();
            try
            {
                EnsureColumnsExist();
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand("SELECT * FROM Categories WHERE IsSynced = 0 OR IsSynced IS NULL", db))
                        {
                            using (var r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    list.Add(new Category
                                    {
                                        Id = Convert.ToInt32(r["Id"]),
                                        Name = r["Name"]?.ToString() ?? "Default"
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL: GetUnsyncedCategories Error", ex); }
            return list;
        }

        /// <summary>
        /// Sets or clears the category's flag. A missing id changes nothing and reports nothing,
        /// and errors are only logged.
        /// </summary>
        public static void UpdateCategorySyncStatus(int categoryId, bool status)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var db = DatabaseHelper.GetConnection())
                    {
                        using (var cmd = new SQLiteCommand("UPDATE Categories SET IsSynced = @status WHERE Id = @Id", db))
                        {
                            cmd.Parameters.AddWithValue("@status", status ? 1 : 0);
                            cmd.Parameters.AddWithValue("@Id", categoryId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"DAL: UpdateCategorySyncStatus Error for ID {categoryId}", ex); }
        }
        #endregion
    }
}
