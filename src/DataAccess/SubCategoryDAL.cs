/*
 * Reads and inserts rows of the SubCategories table in SQLite and maps each row to a SubCategory
 * model. Every public method takes one shared lock, gets a connection from DatabaseHelper inside a
 * using block and runs a parameterized command. Result rows go through a single mapping helper.
 * Errors are logged rather than thrown: lookups return null or a list holding whatever was read,
 * and the insert returns false.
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
    public static class SubCategoryDAL
    {
        /// <summary>
        /// The lock is private, so it serializes only the calls made through this class. Each
        /// method holds it for its whole connection lifetime.
        /// </summary>
        private static readonly object _dbLock = new object();

        /// <summary>
        /// Find a subcategory by name within a category to prevent duplicates.
        /// </summary>
        public static SubCategory GetSubCategoryByName(string name, int categoryId)
        {
            // A null, empty or whitespace name returns null without querying. Other names are
            // matched exactly as passed, with no trimming.
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        // The connection is opened only if DatabaseHelper handed it back closed,
                        // so an already open connection is used as is.
                        if (conn.State != ConnectionState.Open) conn.Open();
                        // If the category holds duplicate names, LIMIT 1 returns just one of them.
                        using (var cmd = new SQLiteCommand("SELECT Id, CategoryId, Name FROM SubCategories WHERE Name=@name AND CategoryId=@cid LIMIT 1", conn))
                        {
                            cmd.Parameters.AddWithValue("@name", name);
                            cmd.Parameters.AddWithValue("@cid", categoryId);
                            using (var r = cmd.ExecuteReader())
                            {
                                if (r.Read())
                                    return MapReaderToSubCategory(r);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"SubCategoryDAL: GetSubCategoryByName Error ({name})", ex); }
            // Reached both when no row matches and after a logged error, so callers cannot tell
            // the two cases apart.
            return null;
        }

        /// <summary>
        /// Retrieves all subcategories from the database.
        /// </summary>
        public static List<SubCategory> GetSubCategories()
        {
            var list = new List<SubCategory>();
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();
                        // Rows are sorted by Name, giving callers an alphabetical list.
                        using (var cmd = new SQLiteCommand("SELECT Id, CategoryId, Name FROM SubCategories ORDER BY Name ASC", conn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                list.Add(MapReaderToSubCategory(r));
                            }
                        }
                    }
                }
            }
            catch (SQLiteException ex) when (ex.Message.Contains("no such table"))
            {
                // A missing table gets its own log message. The method then falls through and
                // returns the list, which is empty in that case.
                Logger.Error("SubCategoryDAL: Table 'SubCategories' not found.", ex);
            }
            catch (Exception ex) { Logger.Error("SubCategoryDAL: GetSubCategories Error", ex); }
            // After any other error, the list keeps the rows that were read before the failure.
            return list;
        }

        /// <summary>
        /// Retrieves all subcategories for a specific Category ID.
        /// </summary>
        public static List<SubCategory> GetSubCategoriesByCategory(int categoryId)
        {
            var list = new List<SubCategory>();
            // A category id of zero or below returns an empty list without touching the database.
            if (categoryId <= 0) return list;

            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();
                        using (var cmd = new SQLiteCommand("SELECT Id, CategoryId, Name FROM SubCategories WHERE CategoryId=@cid ORDER BY Name ASC", conn))
                        {
                            cmd.Parameters.AddWithValue("@cid", categoryId);
                            using (var r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    list.Add(MapReaderToSubCategory(r));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"SubCategoryDAL: GetSubCategoriesByCategory Error (CID: {categoryId})", ex); }
            return list;
        }

        /// <summary>
        /// Retrieves a specific subcategory by its unique ID.
        /// </summary>
        public static SubCategory GetSubCategoryById(int id)
        {
            // An id of zero or below returns null without a query.
            if (id <= 0) return null;
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();
                        using (var cmd = new SQLiteCommand("SELECT Id, CategoryId, Name FROM SubCategories WHERE Id=@id LIMIT 1", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            using (var r = cmd.ExecuteReader())
                            {
                                if (r.Read())
                                    return MapReaderToSubCategory(r);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error($"SubCategoryDAL: GetSubCategoryById Error (ID: {id})", ex); }
            return null;
        }

        /// <summary>
        /// Inserts a new subcategory record and retrieves the generated ID.
        /// </summary>
        public static bool AddSubCategory(SubCategory s)
        {
            if (s == null) return false;
            try
            {
                lock (_dbLock)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        if (conn.State != ConnectionState.Open) conn.Open();
                        // The SELECT runs in the same command on the same connection, so
                        // last_insert_rowid() reports the row this INSERT just created.
                        using (var cmd = new SQLiteCommand(@"
                        INSERT INTO SubCategories (CategoryId, Name) VALUES (@cid, @name);
                        SELECT last_insert_rowid();", conn))
                        {
                            cmd.Parameters.AddWithValue("@cid", s.CategoryId);
                            // A null Name is stored as an empty string rather than NULL.
                            cmd.Parameters.AddWithValue("@name", s.Name ?? "");

                            var result = cmd.ExecuteScalar();
                            if (result != null && result != DBNull.Value)
                            {
                                // The generated id is written back into the caller's object. For
                                // example, a new rowid of 42 sets s.Id to 42, and later
                                // GetSubCategoryById(42) finds that row.
                                s.Id = Convert.ToInt32(result);
                                return true;
                            }
                            // Returns false when no id value came back from the command.
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error("SubCategoryDAL: AddSubCategory Error", ex); return false; }
        }

        /// <summary>
        /// Helper method to map SQLite reader columns to the SubCategory model.
        /// </summary>
        private static SubCategory MapReaderToSubCategory(SQLiteDataReader r)
        {
            // Columns are read by position, so every query here must select Id, CategoryId and
            // Name in that order. A NULL Name maps to an empty string, matching how AddSubCategory
            // stores a null name.
            return new SubCategory
            {
                Id = r.GetInt32(0),
                CategoryId = r.GetInt32(1),
                Name = r.IsDBNull(2) ? "" : r.GetString(2)
            };
        }
    }
}
