/*
 * Provides create, read, update and delete access to the Users table. Each method opens its own
 * connection and runs one parameterized command inside a lock on a shared static object. Errors
 * are logged and returned as null, an empty or partial list, or false, so none of them reach the
 * caller. Password values are written and compared exactly as passed, so login works only if
 * callers hash passwords the same way on every path.
 */
using ZalnoRix.Helpers;
using ZalnoRix.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace ZalnoRix.Data
{
    public class UserDAL
    {
        /// <summary>
        /// Because the lock is static, all UserDAL instances in the process run one at a time.
        /// Other classes that open the same database do not take this lock.
        /// </summary>
        private static readonly object _dbLock = new object();

        /// <summary>
        /// Returns null both when no row matches and when an error occurs, so callers cannot tell a
        /// wrong password from a database fault.
        /// </summary>
        public User GetByCredentials(string username, string hashedPassword)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand(
                        "SELECT Id, FullName, Username, Role FROM Users WHERE Username = @u AND Password = @p LIMIT 1",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.Parameters.AddWithValue("@p", hashedPassword);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                // A null name column becomes an empty string, and a null Role
                                // becomes Cashier, so the returned User never carries nulls in
                                // these fields.
                                return new User
                                {
                                    Id = r.GetInt32(0),
                                    FullName = r.IsDBNull(1) ? "" : r.GetString(1),
                                    Username = r.IsDBNull(2) ? "" : r.GetString(2),
                                    Role = r.IsDBNull(3) ? "Cashier" : r.GetString(3)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("DAL Login Error for user " + username, ex); }
            return null;
        }

        public IList<User> GetAll()
        {
            // The list is created before the try block, so if a read fails partway, the rows
            // already read are still returned.
            var list = new List<User>();
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand("SELECT Id, FullName, Username, Password, Role FROM Users", conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            list.Add(new User
                            {
                                Id = r.GetInt32(0),
                                FullName = r.IsDBNull(1) ? "" : r.GetString(1),
                                Username = r.IsDBNull(2) ? "" : r.GetString(2),
                                Password = r.IsDBNull(3) ? "" : r.GetString(3),
                                Role = r.IsDBNull(4) ? "Cashier" : r.GetString(4)
                            });
                    }
                }
            }
            catch (Exception ex) { Logger.Error("GetAll Users Error", ex); }
            return list;
        }

        public bool Add(User u)
        {
            // A null user returns false without being logged.
            if (u == null) return false;
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO Users (FullName, Username, Password, Role) VALUES (@FullName, @Username, @Password, @Role)",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@FullName", u.FullName ?? "");
                        cmd.Parameters.AddWithValue("@Username", u.Username ?? "");
                        cmd.Parameters.AddWithValue("@Password", u.Password ?? "");
                        cmd.Parameters.AddWithValue("@Role", u.Role ?? "Cashier");
                        // The new row's Id is not read back, so u.Id keeps whatever value it had.
                        cmd.ExecuteNonQuery();
                    }
                }
                // Returns true once the insert runs without an exception. A constraint failure,
                // such as a duplicate username if the table enforces one, is logged and returns
                // false.
                return true;
            }
            catch (Exception ex) { Logger.Error("Add User Error", ex); return false; }
        }

        public bool Update(User u)
        {
            if (u == null) return false;
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand(
                        "UPDATE Users SET FullName=@FullName, Username=@Username, Password=@Password, Role=@Role WHERE Id=@Id",
                        conn))
                    {
                        // Every field is rewritten, including Password, so the caller must supply
                        // the stored hash or a new one; a null Password is saved as an empty
                        // string.
                        cmd.Parameters.AddWithValue("@FullName", u.FullName ?? "");
                        cmd.Parameters.AddWithValue("@Username", u.Username ?? "");
                        cmd.Parameters.AddWithValue("@Password", u.Password ?? "");
                        cmd.Parameters.AddWithValue("@Role", u.Role ?? "Cashier");
                        cmd.Parameters.AddWithValue("@Id", u.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The affected row count is ignored, so an Id that matches no row still returns
                // true.
                return true;
            }
            catch (Exception ex) { Logger.Error("Update User Error", ex); return false; }
        }

        public bool Delete(int id)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand("DELETE FROM Users WHERE Id=@Id", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Returns true even when no user has that Id.
                return true;
            }
            catch (Exception ex) { Logger.Error("Delete User Error", ex); return false; }
        }

        /// <summary>
        /// Direct DAL-level password update. The hashed value must already be computed by the BLL.
        /// </summary>
        public bool UpdatePassword(int userId, string hashedNewPassword)
        {
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    using (var cmd = new SQLiteCommand(
                        "UPDATE Users SET Password=@Password WHERE Id=@Id",
                        conn))
                    {
                        // Parameters are bound by name, so their order here does not have to
                        // follow the SQL text.
                        cmd.Parameters.AddWithValue("@Id", userId);
                        cmd.Parameters.AddWithValue("@Password", hashedNewPassword);
                        cmd.ExecuteNonQuery();
                    }
                }
                // As with Update, returns true whether or not any row matched userId.
                return true;
            }
            catch (Exception ex) { Logger.Error("UpdatePassword Error", ex); return false; }
        }

        /// <summary>Fallback that resets the stored password to the RESET_HASH_REQUIRED sentinel.</summary>
        [Obsolete("Use UpdatePassword with a hashed value from the BLL instead.")]
        public bool ResetPassword(int id) => UpdatePassword(id, "RESET_HASH_REQUIRED");
    }
}
