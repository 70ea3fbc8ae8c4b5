/*
 * Stores and reads customer rows in a local SQLite database, including each customer's running
 * debt balance and cloud sync markers. Every method opens its own short-lived connection. The
 * write methods also take one shared in-process lock; the reads do not. A balance change or a new
 * customer sets IsSynced to 0, GetUnsyncedCustomers hands those rows to background processing, and
 * UpdateSyncStatus records the result together with the cloud identifier. Every read goes through
 * one mapper that turns a reader row into a Customer, filling defaults for null columns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using ZalnoRix.Data;
using ZalnoRix.Models;
using ZalnoRix.Helpers;

namespace ZalnoRix.DataAccess
{
    public static class CustomerDAL
    {
        /// <summary>
        /// Serializes this class's write methods within the process, so CreateCustomer's lookup and
        /// insert cannot interleave with another thread's; it does not coordinate with other
        /// connections, such as DebtDAL's, that also update Customers.
        /// </summary>
        private static readonly object _customerLock = new object();

        /// <summary>
        /// Evaluated on each access; the BusyTimeout setting asks SQLite to wait up to 5000 ms on a
        /// locked database before raising Busy, which the first catch below logs separately.
        /// </summary>
        private static string _connectionString => DatabaseHelper.ConnectionString + ";BusyTimeout=5000;";

        public static void UpdateDebtBalance(int customerId, decimal amount)
        {
            // Ids of zero or below are ignored silently, as is an id that matches no row.
            if (customerId <= 0) return;
            lock (_customerLock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        // The amount is a signed delta: a NULL balance counts as 0, so NULL plus
                        // 25.50 stores 25.50, and 40.00 plus -15.25 stores 24.75; the row is also
                        // flagged unsynced.
                        string commandText = @"UPDATE Customers 
                                       SET DebtBalance = ROUND(IFNULL(DebtBalance, 0) + @amt, 2),
                                           IsSynced = 0 
                                       WHERE Id = @id";

                        using (var cmd = new SQLiteCommand(commandText, conn))
                        {
                            cmd.Parameters.AddWithValue("@amt", amount);
                            cmd.Parameters.AddWithValue("@id", customerId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    return;
                }
                catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Busy || ex.ResultCode == SQLiteErrorCode.Locked)
                {
                    // Busy and Locked failures get their own log message but, like every other
                    // failure here, are rethrown to the caller.
                    Logger.Error($"Database Busy: UpdateDebtBalance failed for ID {customerId}.", ex);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error($"CustomerDAL: UpdateDebtBalance failure for ID {customerId}", ex);
                    throw;
                }
            }
        }

        public static int CreateCustomer(string name, string? phone = "")
        {
            // Returns -1 for a blank name and for any failure, otherwise the id of the matching or
            // newly created customer.
            if (string.IsNullOrWhiteSpace(name)) return -1;

            lock (_customerLock)
            {
                try
                {
                    using var conn = new SQLiteConnection(_connectionString);
                    conn.Open();

                    // 1. Check if a customer with this exact name already exists
                    string checkSql = "SELECT Id FROM Customers WHERE Name = @name LIMIT 1";
                    using (var cmd = new SQLiteCommand(checkSql, conn))
                    {
                        // The lookup uses the trimmed name, so input with surrounding spaces finds
                        // the stored trimmed name; a match returns its id and leaves its phone
                        // number unchanged.
                        cmd.Parameters.AddWithValue("@name", name.Trim());
                        var result = cmd.ExecuteScalar();

                        // If they exist, return the existing ID so we don't create duplicates
                        if (result != null && result != DBNull.Value)
                        {
                            return Convert.ToInt32(result);
                        }
                    }

                    // 2. If they don't exist, safely create them and return the newly generated ID
                    string insertSql = @"
                            INSERT INTO Customers (Name, PhoneNumber, DebtBalance, CreatedAt, IsSynced) 
                            VALUES (@name, @phone, 0, DATETIME('now'), 0); 
                            SELECT last_insert_rowid();";

                    using (var cmd = new SQLiteCommand(insertSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@name", name.Trim());
                        // The default "" stores an empty string, while an explicit null stores
                        // NULL.
                        cmd.Parameters.AddWithValue("@phone", (object?)phone ?? DBNull.Value);

                        // last_insert_rowid() runs in the same command on the same connection, so
                        // it returns the id of the row just inserted.
                        var result = cmd.ExecuteScalar();
                        return result != null ? Convert.ToInt32(result) : -1;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("CustomerDAL: CreateCustomer failed", ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Fetches customers marked as unsynced for background processing.
        /// </summary>
        public static List<Customer> GetUnsyncedCustomers()
        {
            var results = new List<Customer>();
            try
            {
                using var conn = new SQLiteConnection(_connectionString);
                conn.Open();
                // Runs without the lock; on failure the error is logged and whatever rows were
                // read so far are returned, possibly none.
                using var cmd = new SQLiteCommand("SELECT * FROM Customers WHERE IsSynced = 0", conn);
                using var r = cmd.ExecuteReader();
                while (r.Read()) results.Add(MapReaderToCustomer(r));
            }
            catch (Exception ex) { Logger.Error("CustomerDAL: GetUnsyncedCustomers failed", ex); }
            return results;
        }

        public static void UpdateSyncStatus(int id, bool isSynced, string cloudId)
        {
            lock (_customerLock)
            {
                try
                {
                    using var conn = new SQLiteConnection(_connectionString);
                    conn.Open();
                    using var cmd = new SQLiteCommand("UPDATE Customers SET IsSynced = @sync, CloudId = @cid WHERE Id = @id", conn);
                    cmd.Parameters.AddWithValue("@sync", isSynced ? 1 : 0);
                    // Errors are logged and swallowed, so the caller cannot tell whether the flag
                    // changed; a null cloudId clears the column.
                    cmd.Parameters.AddWithValue("@cid", (object?)cloudId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { Logger.Error($"CustomerDAL: UpdateSyncStatus failed for ID {id}", ex); }
            }
        }

        public static List<Customer> GetAllCustomers()
        {
            var results = new List<Customer>();
            // Unlike the other reads, a failure here is logged and rethrown rather than producing
            // an empty list.
            try
            {
                using var conn = new SQLiteConnection(_connectionString);
                conn.Open();
                using var cmd = new SQLiteCommand("SELECT * FROM Customers ORDER BY Name ASC", conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) results.Add(MapReaderToCustomer(reader));
            }
            catch (Exception ex) { Logger.Error("CustomerDAL: GetAllCustomers failed", ex); throw; }
            return results;
        }

        public static Customer? GetCustomerById(int id)
        {
            try
            {
                using var conn = new SQLiteConnection(_connectionString);
                conn.Open();
                using var cmd = new SQLiteCommand("SELECT * FROM Customers WHERE Id = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                using var reader = cmd.ExecuteReader();
                // Returns null both when no row has this id and when the query fails.
                if (reader.Read()) return MapReaderToCustomer(reader);
            }
            catch (Exception ex) { Logger.Error($"CustomerDAL: GetCustomerById failed for ID {id}", ex); }
            return null;
        }

        private static Customer MapReaderToCustomer(SQLiteDataReader reader)
        {
            // Columns are looked up by name, so every query feeding this mapper must return Id,
            // Name, PhoneNumber, DebtBalance, IsSynced and CloudId; a NULL balance maps to 0 and
            // IsSynced is true only for the value 1.
            return new Customer
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = reader["Name"]?.ToString() ?? "Unknown",
                PhoneNumber = reader["PhoneNumber"]?.ToString() ?? string.Empty,
                DebtBalance = reader["DebtBalance"] != DBNull.Value ? Convert.ToDecimal(reader["DebtBalance"]) : 0,
                IsSynced = reader["IsSynced"] != DBNull.Value && Convert.ToInt32(reader["IsSynced"]) == 1,
                CloudId = reader["CloudId"] != DBNull.Value ? reader["CloudId"].ToString() : null
            };
        }
    }
}
