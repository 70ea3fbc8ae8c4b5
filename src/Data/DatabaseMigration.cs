using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using ZalnoRix.Helpers;

namespace ZalnoRix.Data
{
    public static class DatabaseMigration
    {
        public static async Task ApplyPendingMigrationsAsync()
        {
            try
            {
                // Task.Run moves the blocking SQLite calls off the caller's thread. The using
                // block disposes the connection even when a step throws.
                await Task.Run(() =>
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        EnsureAllTables(conn);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Database migration failed", ex);
                // A bare throw keeps the original stack trace, so the awaiting caller still sees
                // the failure after it has been logged.
                throw;
            }
        }

        /// <summary>
        /// Uses the caller's connection without disposing it. The order matters: both CREATE steps
        /// must run before the column checks.
        /// </summary>
        internal static void EnsureAllTables(SQLiteConnection conn)
        {
            EnsureSalesTableExists(conn);
            EnsureSaleItemsTableExists(conn);
            EnsureSalesColumns(conn);
            EnsureSaleItemsColumns(conn);
        }

        private static void EnsureSalesTableExists(SQLiteConnection conn)
        {
            // IF NOT EXISTS leaves an existing table untouched even when it has an older column
            // set, which is why EnsureSalesColumns runs afterwards.
            using (var cmd = new SQLiteCommand(@"
            CREATE TABLE IF NOT EXISTS Sales (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SaleDate TEXT NOT NULL,
                PaymentMethod TEXT NOT NULL,
                TotalAmount REAL NOT NULL,
                AmountGiven REAL,
                Change REAL,
                TaxTotal REAL,
                Currency TEXT DEFAULT '₦',
                ExchangeRate REAL DEFAULT 1.0
            );", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static void EnsureSaleItemsTableExists(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(@"
            CREATE TABLE IF NOT EXISTS SaleItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SaleId INTEGER NOT NULL REFERENCES Sales(Id) ON DELETE CASCADE,
                ProductId INTEGER,
                ProductName TEXT,
                Quantity REAL NOT NULL,
                UnitPrice REAL NOT NULL,
                Total REAL NOT NULL,
                TaxRate REAL DEFAULT 0,
                TaxAmount REAL DEFAULT 0,
                CategoryId INTEGER DEFAULT 0
            );", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static void EnsureSalesColumns(SQLiteConnection conn)
        {
            bool hasCurrency = false;
            bool hasRate = false;
            // table_info returns one row per column, and its name field is the column name. The
            // match ignores case because SQLite column names are case-insensitive.
            using (var cmd = new SQLiteCommand("PRAGMA table_info(Sales);", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string name = r["name"].ToString();
                    if (name.Equals("Currency", StringComparison.OrdinalIgnoreCase)) hasCurrency = true;
                    if (name.Equals("ExchangeRate", StringComparison.OrdinalIgnoreCase)) hasRate = true;
                }
            }
            // Adding a column with a constant DEFAULT gives every existing row that default value.
            if (!hasCurrency)
                using (var cmd = new SQLiteCommand("ALTER TABLE Sales ADD COLUMN Currency TEXT DEFAULT '₦';", conn)) cmd.ExecuteNonQuery();
            if (!hasRate)
                using (var cmd = new SQLiteCommand("ALTER TABLE Sales ADD COLUMN ExchangeRate REAL DEFAULT 1.0;", conn)) cmd.ExecuteNonQuery();

            // Runs on every call. A row whose Currency is null or empty has both fields reset; for
            // example, Currency '' with ExchangeRate 750 becomes the default symbol with 1.0.
            using (var cmd = new SQLiteCommand("UPDATE Sales SET Currency='₦', ExchangeRate=1.0 WHERE Currency IS NULL OR Currency='';", conn)) cmd.ExecuteNonQuery();
        }

        private static void EnsureSaleItemsColumns(SQLiteConnection conn)
        {
            bool hasTaxRate = false, hasTaxAmount = false, hasCategoryId = false;
            using (var cmd = new SQLiteCommand("PRAGMA table_info(SaleItems);", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string name = r["name"].ToString();
                    if (name.Equals("TaxRate", StringComparison.OrdinalIgnoreCase)) hasTaxRate = true;
                    if (name.Equals("TaxAmount", StringComparison.OrdinalIgnoreCase)) hasTaxAmount = true;
                    if (name.Equals("CategoryId", StringComparison.OrdinalIgnoreCase)) hasCategoryId = true;
                }
            }
            if (!hasTaxRate)
                using (var cmd = new SQLiteCommand("ALTER TABLE SaleItems ADD COLUMN TaxRate REAL DEFAULT 0;", conn)) cmd.ExecuteNonQuery();
            if (!hasTaxAmount)
                using (var cmd = new SQLiteCommand("ALTER TABLE SaleItems ADD COLUMN TaxAmount REAL DEFAULT 0;", conn)) cmd.ExecuteNonQuery();
            if (!hasCategoryId)
                using (var cmd = new SQLiteCommand("ALTER TABLE SaleItems ADD COLUMN CategoryId INTEGER DEFAULT 0;", conn)) cmd.ExecuteNonQuery();

            // If any one of the three columns is null, all three are set to 0, which also
            // overwrites non-null values. For example, TaxRate 0.075 with TaxAmount NULL ends as
            // TaxRate 0.
            using (var cmd = new SQLiteCommand("UPDATE SaleItems SET TaxRate=0, TaxAmount=0, CategoryId=0 WHERE TaxRate IS NULL OR TaxAmount IS NULL OR CategoryId IS NULL;", conn)) cmd.ExecuteNonQuery();
        }
    }
}
