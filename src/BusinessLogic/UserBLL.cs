/*
 * Handles user accounts over UserDAL. Passwords become salted PBKDF2 strings before an add or a
 * changed update, and Login checks them against either that format or a plain SHA-256 hex. Add,
 * update and delete share one lock, so hashing and the write happen together; Login and
 * GetAllUsers read without it.
 */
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
        /// <summary>
        /// Serialises AddUser, UpdateUser and DeleteUser against one another within this process.
        /// </summary>
        private static readonly object _userLock = new object();
        private static readonly UserDAL _userDAL = new UserDAL();

        private const int HashIterations = 600000;

        /// <summary>Salted PBKDF2 (SHA-256), stored as "salt:hash" in hex.</summary>
        public static string HashPassword(string password)
        {
            // A 16-byte salt and a 32-byte key become 32 and 64 hex characters, so a stored value
            // is 97 characters with the colon at index 32.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            return $"{Convert.ToHexString(salt)}:{Convert.ToHexString(DeriveKey(password, salt))}";
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, HashIterations, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>Checks a password against a stored "salt:hash", or against an older database's unsalted SHA-256 hex.</summary>
        public static bool VerifyPassword(string password, string stored)
        {
            // A value without exactly one colon, such as a 64-character legacy hex, takes the
            // plain SHA-256 branch; a salt part that is not valid hex makes FromHexString throw.
            string[] parts = (stored ?? string.Empty).Split(':');
            string computed = parts.Length == 2
                ? Convert.ToHexString(DeriveKey(password, Convert.FromHexString(parts[0])))
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));
            // Compares against the text after the last colon in time that does not depend on where
            // the bytes differ.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(parts[parts.Length - 1]));
        }

        /// <summary>Returns the user whose username and password match, otherwise null.</summary>
        public static User Login(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;
            // Matches the username exactly after trimming the given name, and checks the password
            // here before the DAL lookup.
            var stored = _userDAL.GetAll().FirstOrDefault(u => u.Username == username.Trim());
            if (stored == null || !VerifyPassword(password, stored.Password)) return null;
            // Fetches the row again by its stored username and hash, so the user returned comes
            // from GetByCredentials.
            return _userDAL.GetByCredentials(stored.Username, stored.Password);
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
                    // An edit that sends back the stored hash unchanged keeps it; any other value,
                    // or an Id with no stored row, is hashed as a new password.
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
