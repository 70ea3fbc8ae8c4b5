/*
 * Owns the application's SQLite file beside the executable: it builds the connection string, hands
 * out opened connections and, on Initialize, creates missing tables and seeds a first admin and
 * the walk-in customer. Initialize runs the whole schema script in one command and can run again
 * on a filled database, because every CREATE uses IF NOT EXISTS and both seeds only add rows that
 * are absent. Tables that already exist are left exactly as they are and gain no new columns here.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Helpers;

namespace ZalnoRix.Data
{
    public static class DatabaseHelper
    {
        /// <summary>
        /// Serialises Initialize calls within this process, so two startups can't run the script
        /// and the admin seed at once.
        /// </summary>
        private static readonly object _dbLock = new object();

        /// <summary>
        /// Computed on each read from the app's base directory, so the app and the tests open the
        /// same file.
        /// </summary>
        public static string DatabasePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalnoRix.db");

        public static string ConnectionString => $"Data Source={DatabasePath}";

        /// <summary>Returns an open connection to the application database.</summary>
        public static SQLiteConnection GetConnection()
        {
            // The caller owns the returned connection and must dispose it; if the file is missing,
            // SQLite creates an empty one when the connection opens.
            var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        public static Task InitializeAsync()
        {
            // Runs the same locked Initialize on a thread-pool thread; its exception surfaces when
            // the task is awaited.
            return Task.Run(() => Initialize());
        }

        /// <summary>Creates the tables that are missing and seeds the rows a new install needs.</summary>
        public static void Initialize()
        {
            lock (_dbLock)
            {
                try
                {
                    using (var conn = GetConnection())
                    using (var cmd = new SQLiteCommand(Schema, conn))
                    {
                        // Executes every statement of Schema in one call, including the walk-in
                        // customer insert, which INSERT OR IGNORE with the fixed Id 1 keeps to one
                        // row on reruns.
                        cmd.ExecuteNonQuery();

                        // The password hash is slow by design: make it only when the admin is seeded
                        cmd.CommandText = "SELECT COUNT(*) FROM Users";
                        // COUNT(*) comes back as a long; the admin is seeded only into an empty
                        // Users table, so while any user exists no admin is added.
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                        {
                            cmd.CommandText = "INSERT INTO Users (FullName, Username, Password, Role) VALUES ('Administrator', 'admin', @adminPassword, 'Admin')";
                            // The seed goes through a parameter on the reused command, and the
                            // stored value is UserBLL's salted PBKDF2 string rather than the plain
                            // password.
                            cmd.Parameters.AddWithValue("@adminPassword", UserBLL.HashPassword("123456"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("DatabaseHelper: Initialize failed", ex);
                    // Logs, then rethrows so the caller learns that the schema or the seed failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Ids are AUTOINCREMENT integers, and links between tables are plain integer columns
        /// except SaleItems.SaleId, which references Sales. IsSynced defaults to 0 and CloudId has
        /// no default, so new rows count as not yet pushed. Sales default to the ₦ currency at rate
        /// 1.0. Username is UNIQUE, so the database refuses a second user with the same name.
        /// </summary>
        private const string Schema = @"
            CREATE TABLE IF NOT EXISTS Users (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FullName TEXT,
                Username TEXT NOT NULL UNIQUE,
                Password TEXT NOT NULL,
                Role TEXT DEFAULT 'Cashier'
            );
            CREATE TABLE IF NOT EXISTS Categories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                TaxRate REAL DEFAULT 0,
                IsSynced INTEGER DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS SubCategories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CategoryId INTEGER NOT NULL,
                Name TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS Products (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Sku TEXT,
                Barcode TEXT,
                UnitPrice REAL DEFAULT 0,
                CostPrice REAL DEFAULT 0,
                StockQuantity INTEGER DEFAULT 0,
                ReorderLevel INTEGER DEFAULT 5,
                IsTaxable INTEGER DEFAULT 0,
                TaxRate REAL DEFAULT 0,
                CategoryId INTEGER DEFAULT 0,
                SubCategoryId INTEGER DEFAULT 0,
                ExpiryDate TEXT,
                IsSynced INTEGER DEFAULT 0,
                CloudId TEXT
            );
            CREATE TABLE IF NOT EXISTS Customers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                PhoneNumber TEXT,
                DebtBalance REAL DEFAULT 0,
                CreatedAt TEXT,
                IsSynced INTEGER DEFAULT 0,
                CloudId TEXT
            );
            CREATE TABLE IF NOT EXISTS Sales (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SaleDate TEXT NOT NULL,
                PaymentMethod TEXT NOT NULL,
                TotalAmount REAL NOT NULL,
                AmountGiven REAL,
                Change REAL,
                TaxTotal REAL DEFAULT 0,
                ProcessedBy TEXT,
                IsCredit INTEGER DEFAULT 0,
                CustomerId INTEGER,
                CustomerName TEXT,
                TotalSaleProfit REAL DEFAULT 0,
                IsSynced INTEGER DEFAULT 0,
                CloudId TEXT,
                Currency TEXT DEFAULT '₦',
                ExchangeRate REAL DEFAULT 1.0
            );
            CREATE TABLE IF NOT EXISTS SaleItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SaleId INTEGER NOT NULL REFERENCES Sales(Id) ON DELETE CASCADE,
                ProductId INTEGER,
                ProductName TEXT,
                Quantity INTEGER NOT NULL,
                UnitPrice REAL NOT NULL,
                Total REAL NOT NULL,
                TaxRate REAL DEFAULT 0,
                TaxAmount REAL DEFAULT 0,
                CategoryId INTEGER DEFAULT 0,
                CostPrice REAL DEFAULT 0,
                Profit REAL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS Debts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER,
                CustomerName TEXT,
                PhoneNumber TEXT,
                TotalAmount REAL NOT NULL,
                Balance REAL NOT NULL,
                SaleId INTEGER,
                DueDate TEXT,
                Status TEXT DEFAULT 'Unpaid',
                DateCreated TEXT,
                IsSynced INTEGER DEFAULT 0,
                CloudId TEXT
            );
            CREATE TABLE IF NOT EXISTS DebtPayments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DebtId INTEGER NOT NULL,
                AmountPaid REAL NOT NULL,
                PaymentMethod TEXT,
                PaymentDate TEXT,
                IsSynced INTEGER DEFAULT 0,
                CloudId TEXT
            );
            INSERT OR IGNORE INTO Customers (Id, Name, DebtBalance, CreatedAt, IsSynced)
                VALUES (1, 'Walk-in Customer', 0, DATETIME('now'), 0);";
    }
}
