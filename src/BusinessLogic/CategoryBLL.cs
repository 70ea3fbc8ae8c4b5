/*
 * Category and sub-category reads go straight to the data layer without a lock. A zero or negative
 * id returns null without querying. The two inserts share a lock and a catch that logs the error
 * and reports false.
 */
using System;
using System.Collections.Generic;
using ZalnoRix.DataAccess;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.BusinessLogic
{
    public static class CategoryBLL
    {
        private static readonly object _categoryLock = new object();

        public static List<Category> GetAllCategories()
        {
            return CategoryDAL.GetCategories();
        }

        public static Category GetCategoryById(int id)
        {
            return id > 0 ? CategoryDAL.GetCategoryById(id) : null;
        }

        public static List<SubCategory> GetSubCategoriesByCategory(int categoryId)
        {
            return SubCategoryDAL.GetSubCategoriesByCategory(categoryId);
        }

        /// <summary>Adds the category and leaves its new Id on it.</summary>
        public static bool AddCategory(Category category)
        {
            // One lock covers both category and sub-category inserts, so only one insert of either
            // kind runs at a time. An exception becomes a false return, so a caller sees the same
            // result as when the data layer itself returns false.
            lock (_categoryLock)
            {
                try
                {
                    return CategoryDAL.AddCategory(category);
                }
                catch (Exception ex)
                {
                    Logger.Error("CategoryBLL: AddCategory failed", ex);
                    return false;
                }
            }
        }

        /// <summary>Adds the sub-category and leaves its new Id on it.</summary>
        public static bool AddSubCategory(SubCategory subCategory)
        {
            lock (_categoryLock)
            {
                try
                {
                    return SubCategoryDAL.AddSubCategory(subCategory);
                }
                catch (Exception ex)
                {
                    Logger.Error("CategoryBLL: AddSubCategory failed", ex);
                    return false;
                }
            }
        }
    }
}
