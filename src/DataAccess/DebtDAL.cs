/*
 * Records customer debts and their payments in SQLite and pushes each new or changed row to a
 * cloud store in the background. AddDebtRecord inserts a debt. ProcessPayment, in one transaction,
 * inserts a payment, lowers the debt's balance, updates its status and lowers the linked
 * customer's DebtBalance. Both then start an untracked task that calls FirebaseService and, on
 * success, marks the row synced through UpdateSyncStatus or UpdatePaymentSyncStatus. Rows whose
 * sync failed keep IsSynced = 0 and come back in batches of up to 50 from GetUnsyncedDebts and
 * GetUnsyncedPayments. Writes share one lock; reads go through two query helpers that log errors
 * and return whatever rows they read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using ZalnoRix.Data;
using ZalnoRix.Models;
using ZalnoRix.Helpers;
using System.Threading.Tasks;

namespace ZalnoRix.DataAccess
{
    public static class DebtDAL
    {
        /// <summary>
        /// Held by every write in this class, including the sync-status updates the background
        /// tasks call, so those updates wait until the write that started the task has released it.
        /// </summary>
        private static readonly object _debtLock = new object();
        /// <summary>
        /// Built once at type initialization from the settings current at that moment and shared by
        /// all background syncs.
        /// </summary>
        private static readonly FirebaseService _firebase = new FirebaseService(BusinessLogic.SettingsBLL.Instance.CurrentSettings);

        public static List<Debt> GetAllDebts()
        {
            return GetDebtsByQuery("SELECT * FROM Debts ORDER BY DateCreated DESC");
        }

        public static List<Debt> SearchDebts(string term)
        {
            // The term is wrapped in wildcards, so "55" becomes "%55%" and matches any customer
            // name or phone number containing it.
            var parameters = new Dictionary<string, object> { { "@term", $"%{term}%" } };
            return GetDebtsByQuery("SELECT * FROM Debts WHERE CustomerName LIKE @term OR PhoneNumber LIKE @term ORDER BY DateCreated DESC", parameters);
        }

        public static List<DebtPayment> GetPaymentsForDebt(int debtId)
        {
            var parameters = new Dictionary<string, object> { { "@id", debtId } };
            return GetPaymentsByQuery("SELECT * FROM DebtPayments WHERE DebtId = @id ORDER BY PaymentDate DESC", parameters);
        }

        public static List<DebtPayment> GetPaymentHistoryByCustomer(int customerId)
        {
            var parameters = new Dictionary<string, object> { { "@custId", customerId } };
            return GetPaymentsByQuery(@"
                SELECT dp.* FROM DebtPayments dp 
                JOIN Debts d ON dp.DebtId = d.Id 
                WHERE d.CustomerId = @custId ORDER BY dp.PaymentDate DESC", parameters);
        }

        /// <summary>
        /// Inserts with IsSynced 0 and no CloudId, writes the new row id back into debt.Id, then
        /// starts the cloud sync; unlike ProcessPayment it leaves Customers.DebtBalance untouched.
        /// Insert failures are logged and rethrown.
        /// </summary>
        public static void AddDebtRecord(Debt debt)
        {
            lock (_debtLock)
            {
                try
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();

                        using var cmd = new SQLiteCommand(@"
                            INSERT INTO Debts 
                            (CustomerId, CustomerName, PhoneNumber, TotalAmount, Balance, SaleId, DueDate, Status, DateCreated, IsSynced, CloudId) 
                            VALUES 
                            (@custId, @name, @phone, @total, @bal, @saleId, @due, @status, @created, 0, NULL);
                            SELECT last_insert_rowid();", conn);

                        cmd.Parameters.AddWithValue("@custId", debt.CustomerId);
                        // A null name, phone, sale id or status falls back to "Walking Customer",
                        // NULL, NULL and "Unpaid"; dates are stored as "yyyy-MM-dd HH:mm:ss" text,
                        // which the mapper later reads back with DateTime.TryParse.
                        cmd.Parameters.AddWithValue("@name", debt.CustomerName ?? "Walking Customer");
                        cmd.Parameters.AddWithValue("@phone", (object?)debt.PhoneNumber ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@total", debt.TotalAmount);
                        cmd.Parameters.AddWithValue("@bal", debt.Balance);
                        cmd.Parameters.AddWithValue("@saleId", debt.SaleId ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@due", debt.DueDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@status", debt.Status ?? "Unpaid");
                        cmd.Parameters.AddWithValue("@created", debt.DateCreated.ToString("yyyy-MM-dd HH:mm:ss"));

                        // The insert and last_insert_rowid() share one command and connection, so
                        // the id belongs to this row; it must be set before the sync task reads
                        // debt.Id.
                        debt.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Initial Background Sync
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Runs after this method returns; a false result or an exception
                            // leaves the row unsynced for a later batch, and the exception is only
                            // logged. UpdateSyncStatus saves whatever CloudId the debt object
                            // holds after the call.
                            var success = await _firebase.SyncDebtToCloud(debt);
                            if (success)
                            {
                                UpdateSyncStatus(debt.Id, true, debt.CloudId);
                            }
                        }
                        catch (Exception ex) { Logger.Error("DebtDAL: Initial sync failed", ex); }
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("DebtDAL: AddDebtRecord failed", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false when the debt id is unknown or any step inside the transaction fails,
        /// rolling back so no payment row or balance change is kept; returns true only after
        /// commit.
        /// </summary>
        public static bool ProcessPayment(int debtId, decimal amountPaid, string method)
        {
            lock (_debtLock)
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // The debt is read through the same connection and transaction, so the
                            // balance used below is the one this transaction then overwrites.
                            var updatedDebt = GetDebtByIdInternal(debtId, conn, tran);
                            // Returning here disposes the transaction without a commit; nothing
                            // has been written yet.
                            if (updatedDebt == null) return false;

                            var payment = new DebtPayment
                            {
                                DebtId = debtId,
                                AmountPaid = amountPaid,
                                PaymentMethod = method,
                                PaymentDate = DateTime.Now
                            };

                            using (var cmd = new SQLiteCommand(@"
                                INSERT INTO DebtPayments (DebtId, AmountPaid, PaymentMethod, PaymentDate, IsSynced, CloudId)
                                VALUES (@id, @amt, @method, @date, 0, NULL);
                                SELECT last_insert_rowid();", conn, tran))
                            {
                                cmd.Parameters.AddWithValue("@id", debtId);
                                cmd.Parameters.AddWithValue("@amt", amountPaid);
                                cmd.Parameters.AddWithValue("@method", method);
                                cmd.Parameters.AddWithValue("@date", payment.PaymentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                                payment.Id = Convert.ToInt32(cmd.ExecuteScalar());
                            }

                            // The stored balance minus the payment, rounded to cents: 100.00 -
                            // 30.00 gives 70.00 and status "Partial"; 100.00 - 120.00 gives -20.00
                            // and status "Paid", since any result of zero or below counts as paid.
                            decimal newBalance = Math.Round(updatedDebt.Balance - amountPaid, 2);
                            string newStatus = newBalance <= 0 ? "Paid" : "Partial";

                            using (var cmd = new SQLiteCommand("UPDATE Debts SET Balance = @bal, Status = @status, IsSynced = 0 WHERE Id = @id", conn, tran))
                            {
                                cmd.Parameters.AddWithValue("@bal", newBalance);
                                cmd.Parameters.AddWithValue("@status", newStatus);
                                cmd.Parameters.AddWithValue("@id", debtId);
                                cmd.ExecuteNonQuery();
                            }

                            // A CustomerId of 0, which the mapper also produces for a NULL column,
                            // means no linked customer, so only the debt row changes.
                            if (updatedDebt.CustomerId > 0)
                            {
                                // Subtracts the same amount from the customer's total with the
                                // same NULL-as-zero and rounding arithmetic as
                                // CustomerDAL.UpdateDebtBalance, but inside this transaction so it
                                // commits or rolls back with the payment.
                                using (var cmd = new SQLiteCommand("UPDATE Customers SET DebtBalance = ROUND(IFNULL(DebtBalance, 0) - @amt, 2), IsSynced = 0 WHERE Id = @id", conn, tran))
                                {
                                    cmd.Parameters.AddWithValue("@amt", amountPaid);
                                    cmd.Parameters.AddWithValue("@id", updatedDebt.CustomerId);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            tran.Commit();

                            // The in-memory copy is updated only after commit, so the background
                            // sync sends the committed balance and status.
                            updatedDebt.Balance = newBalance;
                            updatedDebt.Status = newStatus;

                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var debtSynced = await _firebase.SyncDebtToCloud(updatedDebt);
                                    if (debtSynced) { UpdateSyncStatus(updatedDebt.Id, true, updatedDebt.CloudId); }

                                    // The payment sync runs after the debt sync and is attempted
                                    // even when that returned false; an exception from either
                                    // skips the remaining steps and is only logged.
                                    var paymentSynced = await _firebase.SyncDebtPaymentToCloud(payment);
                                    if (paymentSynced) { UpdatePaymentSyncStatus(payment.Id, true, payment.CloudId); }
                                }
                                catch (Exception ex) { Logger.Error("DebtDAL: Payment sync failed", ex); }
                            });

                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Covers exceptions after BeginTransaction only; a failure opening the
                            // connection or starting the transaction propagates to the caller
                            // instead.
                            tran.Rollback();
                            Logger.Error("DebtDAL: ProcessPayment Transaction Failed", ex);
                            return false;
                        }
                    }
                }
            }
        }

        public static List<Debt> GetUnsyncedDebts()
        {
            // Without ORDER BY, SQLite chooses which 50 unsynced rows come back; repeated calls
            // work through the backlog as rows are marked synced.
            return GetDebtsByQuery("SELECT * FROM Debts WHERE IsSynced = 0 LIMIT 50");
        }

        public static List<DebtPayment> GetUnsyncedPayments()
        {
            return GetPaymentsByQuery("SELECT * FROM DebtPayments WHERE IsSynced = 0 LIMIT 50");
        }

        /// <summary>
        /// Sets the flag and CloudId for one debt, storing NULL for a null cloudId. With no
        /// try/catch, errors reach the caller, which for the background syncs is their logging
        /// catch.
        /// </summary>
        public static void UpdateSyncStatus(int id, bool status, string cloudId)
        {
            lock (_debtLock)
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using var cmd = new SQLiteCommand("UPDATE Debts SET IsSynced = @status, CloudId = @cloudId WHERE Id = @id", conn);
                    cmd.Parameters.AddWithValue("@status", status ? 1 : 0);
                    cmd.Parameters.AddWithValue("@cloudId", cloudId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Works like UpdateSyncStatus, but on a DebtPayments row.
        /// </summary>
        public static void UpdatePaymentSyncStatus(int paymentId, bool status, string cloudId)
        {
            lock (_debtLock)
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using var cmd = new SQLiteCommand("UPDATE DebtPayments SET IsSynced = @status, CloudId = @cloudId WHERE Id = @id", conn);
                    cmd.Parameters.AddWithValue("@status", status ? 1 : 0);
                    cmd.Parameters.AddWithValue("@cloudId", cloudId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", paymentId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Must receive the caller's open connection and active transaction; it does not open, lock
        /// or catch anything itself.
        /// </summary>
        private static Debt? GetDebtByIdInternal(int id, SQLiteConnection conn, SQLiteTransaction tran)
        {
            using var cmd = new SQLiteCommand("SELECT * FROM Debts WHERE Id = @id", conn, tran);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? MapReaderToDebt(r) : null;
        }

        /// <summary>
        /// Shared by every debt read: parameters are bound by key, errors are logged, and rows read
        /// before a failure are still returned.
        /// </summary>
        private static List<Debt> GetDebtsByQuery(string sql, Dictionary<string, object>? parameters = null)
        {
            var results = new List<Debt>();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using var cmd = new SQLiteCommand(sql, conn);
                    if (parameters != null) foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) results.Add(MapReaderToDebt(r));
                }
            }
            catch (Exception ex) { Logger.Error("DebtDAL: GetDebtsByQuery failed", ex); }
            return results;
        }

        private static List<DebtPayment> GetPaymentsByQuery(string sql, Dictionary<string, object>? parameters = null)
        {
            var results = new List<DebtPayment>();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    if (conn.State != ConnectionState.Open) conn.Open();
                    using var cmd = new SQLiteCommand(sql, conn);
                    if (parameters != null) foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // An unparsable or missing PaymentDate becomes the current time, and
                        // IsSynced is true only when the column holds 1.
                        results.Add(new DebtPayment
                        {
                            Id = Convert.ToInt32(r["Id"]),
                            DebtId = Convert.ToInt32(r["DebtId"]),
                            AmountPaid = Convert.ToDecimal(r["AmountPaid"]),
                            PaymentMethod = r["PaymentMethod"]?.ToString() ?? "Unknown",
                            PaymentDate = DateTime.TryParse(r["PaymentDate"]?.ToString(), out var d) ? d : DateTime.Now,
                            CloudId = r["CloudId"]?.ToString(),
                            IsSynced = r["IsSynced"] != DBNull.Value && Convert.ToInt32(r["IsSynced"]) == 1
                        });
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DebtDAL: GetPaymentsByQuery failed", ex); }
            return results;
        }

        private static Debt MapReaderToDebt(SQLiteDataReader r)
        {
            // A NULL CustomerId maps to 0 and a NULL SaleId to null; an unparsable DueDate or
            // DateCreated falls back to the current time instead of failing the read.
            return new Debt
            {
                Id = Convert.ToInt32(r["Id"]),
                CustomerId = r["CustomerId"] != DBNull.Value ? Convert.ToInt32(r["CustomerId"]) : 0,
                CustomerName = r["CustomerName"]?.ToString() ?? "Unknown",
                PhoneNumber = r["PhoneNumber"]?.ToString() ?? "",
                TotalAmount = Convert.ToDecimal(r["TotalAmount"]),
                Balance = Convert.ToDecimal(r["Balance"]),
                SaleId = r["SaleId"] != DBNull.Value ? Convert.ToInt32(r["SaleId"]) : null,
                Status = r["Status"]?.ToString() ?? "Unpaid",
                DueDate = DateTime.TryParse(r["DueDate"]?.ToString(), out var d) ? d : DateTime.Now,
                DateCreated = DateTime.TryParse(r["DateCreated"]?.ToString(), out var c) ? c : DateTime.Now,
                CloudId = r["CloudId"]?.ToString(),
                IsSynced = r["IsSynced"] != DBNull.Value && Convert.ToInt32(r["IsSynced"]) == 1
            };
        }
    }
}
