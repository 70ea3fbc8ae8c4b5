/*
 * Reads, adds and deletes rows of the Categories table in SQLite, turning each row into a Category
 * through one shared mapper. Every public method takes the class-wide lock, opens a connection
 * through GetOpenedConnection and disposes it when done, so calls from different threads run one
 * at a time. Failures are logged and turned into an empty list, null or false rather than thrown.
 * AddCategory relies on GetCategoryByName for its duplicate check and writes the new row id back
 * into the caller's object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using ZalnoRix.Data;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.DataAccess
{
    public static class CategoryDAL
    {
        // Thread-safety lock object
        private static readonly object _dbLock = new object();

        // Ensure the connection is opened
        private static SQLiteConnection GetOpenedConnection()
        {
            var conn = DatabaseHelper.GetConnection();
            // The connection is opened only when it is not already open, so callers always get a
            // usable connection; each caller wraps it in using, which disposes it after the one
            // operation.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            return conn;
        }

        // ========================================================
        // READ OPERATIONS
        // ========================================================

        public static List<Category> GetCategories()
        {
            // Rows come back ordered by Name, and IFNULL turns a missing TaxRate into 0. If
            // reading fails partway, the error is logged and the rows already added are still
            // returned.
            var list = new List<Category>();

            try
            {
                lock (_dbLock) // Thread safety lock
                {
                    using (var conn = GetOpenedConnection())
                    using (var cmd = new SQLiteCommand("SELECT Id, Name, IFNULL(TaxRate, 0) FROM Categories ORDER BY Name ASC", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(MapReaderToCategory(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CategoryDAL: GetCategories Error", ex);
            }

            return list;
        }

        /// <summary> Fetches a single category by its id </summary>
        public static Category? GetCategoryById(int id)
        {
            // Returns the first matching row, or null when no row has this id or the query throws.
            try
            {
                lock (_dbLock) // Thread safety lock
                {
                    using (var conn = GetOpenedConnection())
                    using (var cmd = new SQLiteCommand("SELECT Id, Name, IFNULL(TaxRate, 0) FROM Categories WHERE Id=@Id LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return MapReaderToCategory(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CategoryDAL: GetCategoryById Error (ID: {id})", ex);
            }
            return null;
        }

        public static Category? GetCategoryByName(string name)
        {
            // Null, empty or whitespace-only names return null without touching the database.
            if (string.IsNullOrWhiteSpace(name)) return null;

            try
            {
                lock (_dbLock) // Thread safety lock
                {
                    using (var conn = GetOpenedConnection())
                    using (var cmd = new SQLiteCommand("SELECT Id, Name, IFNULL(TaxRate, 0) FROM Categories WHERE Name=@Name LIMIT 1", conn))
                    {
                        // The name is matched exactly as given, with no trimming, so " Food" and
                        // "Food" are looked up as different values.
                        cmd.Parameters.AddWithValue("@Name", name);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return MapReaderToCategory(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CategoryDAL: GetCategoryByName Error (Name: {name})", ex);
            }

            return null;
        }

        // ========================================================
        // WRITE OPERATIONS
        // ========================================================

        public static bool AddCategory(Category category)
        {
            // Returns false without any query when there is no category or its name is blank.
            if (category == null || string.IsNullOrWhiteSpace(category.Name))
                return false;

            try
            {
                // The duplicate check runs while the lock is held, so no other thread in this
                // process can insert the same name between the check and the insert.
                // GetCategoryByName re-enters the lock, and because it logs and returns null on
                // its own errors, a failed lookup lets the insert go ahead.
                lock (_dbLock) // Thread safety lock
                {
                    // 1. Duplicate Check inside lock
                    if (GetCategoryByName(category.Name) != null)
                        return false; 

                    // 2. Insert and Retrieve ID
                    using (var conn = GetOpenedConnection())
                    using (var cmd = new SQLiteCommand("INSERT INTO Categories (Name, TaxRate) VALUES (@Name, @TaxRate); SELECT last_insert_rowid();", conn))
                    {
                        cmd.Parameters.AddWithValue("@Name", category.Name);
                        // TaxRate is a decimal in the model but is bound as a double;
                        // MapReaderToCategory converts it back with Convert.ToDecimal, so 0.15m
                        // written here reads back as 0.15m.
                        cmd.Parameters.AddWithValue("@TaxRate", (double)category.TaxRate);

                        // Fetch returned ID & update the model object
                        var result = cmd.ExecuteScalar();
                        // Both statements run in one command, and ExecuteScalar returns the
                        // last_insert_rowid value from the second one. A missing value makes the
                        // method return false without setting Id.
                        if (result != null && result != DBNull.Value)
                        {
                            category.Id = Convert.ToInt32(result); // Crucial for Cloud Sync
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CategoryDAL: AddCategory Error", ex);
                return false;
            }
        }

        public static bool DeleteCategory(int id)
        {
            try
            {
                lock (_dbLock) // Thread safety lock
                {
                    using (var conn = GetOpenedConnection())
                    using (var cmd = new SQLiteCommand("DELETE FROM Categories WHERE Id=@Id", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        // Returns true only when a row was removed; an unknown id affects 0 rows
                        // and gives false.
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"CategoryDAL: DeleteCategory Error (ID: {id})", ex);
                return false;
            }
        }

        // ========================================================
        // PRIVATE MAPPERS
        // ========================================================
        private static Category MapReaderToCategory(SQLiteDataReader reader)
        {
            // Columns are read by position, so their order must match the Id, Name,
            // IFNULL(TaxRate, 0) select list shared by all three queries. A NULL name becomes an
            // empty string and a NULL rate becomes 0m.
            return new Category
            {
                Id = reader.GetInt32(0),
                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                TaxRate = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetDouble(2))
            };
        }
    }
}
