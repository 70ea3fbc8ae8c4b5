using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZalnoRix.Data;
using ZalnoRix.Helpers;
using ZalnoRix.Models;

namespace ZalnoRix.BusinessLogic
{
    public static class UserBLL
    {
        private static readonly object _userLock = new object();
        private static readonly UserDAL _userDAL = new UserDAL();

        public static string HashPassword(string password)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty));
                return Convert.ToHexString(hash);
            }
        }

        /// <summary>Returns the user whose username and password match, otherwise null.</summary>
        public static User Login(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;
            return _userDAL.GetByCredentials(username.Trim(), HashPassword(password));
        }

        public static List<User> GetAllUsers()
        {
            return _userDAL.GetAll().ToList();
        }

        public static bool AddUser(User user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.Username)) return false;
            lock (_userLock)
            {
                user.Password = HashPassword(user.Password);
                return _userDAL.Add(user);
            }
        }

        /// <summary>Hashes a new password; a password that is still the stored hash is kept as it is.</summary>
        public static bool UpdateUser(User user)
        {
            if (user == null) return false;
            lock (_userLock)
            {
                try
                {
                    var stored = _userDAL.GetAll().FirstOrDefault(u => u.Id == user.Id);
                    if (stored == null || user.Password != stored.Password)
                    {
                        user.Password = HashPassword(user.Password);
                    }
                    return _userDAL.Update(user);
                }
                catch (Exception ex)
                {
                    Logger.Error($"UserBLL: UpdateUser failed for ID {user.Id}", ex);
                    return false;
                }
            }
        }

        public static bool DeleteUser(int id)
        {
            lock (_userLock)
            {
                return _userDAL.Delete(id);
            }
        }
    }
}
