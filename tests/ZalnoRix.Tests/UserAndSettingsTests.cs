/*
 * Checks user accounts and settings against a freshly reset database. Passwords are expected to be
 * stored as salted hashes that UserBLL.Login and VerifyPassword accept, and edits are expected to
 * either keep or replace them. Settings saved through SettingsBLL are expected to survive a
 * reload.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZalnoRix.BusinessLogic;
using ZalnoRix.Data;
using ZalnoRix.Models;

namespace ZalnoRix.Tests
{
    public class UserAndSettingsTests
    {
        [Fact]
        public void UserIsStoredHashedLogsInKeepsPasswordOnEditAndResets()
        {
            TestDatabase.Reset();
            Assert.True(UserBLL.AddUser(new User { FullName = "Joy A", Username = "joy", Password = "pw1", Role = "Cashier" }));
            Assert.True(UserBLL.AddUser(new User { FullName = "Tade B", Username = "tade", Password = "pw1", Role = "Cashier" }));
            var joy = UserBLL.GetAllUsers().Single(u => u.Username == "joy");
            // The stored Password holds a hash, not "pw1", yet VerifyPassword accepts it.
            Assert.True(UserBLL.VerifyPassword("pw1", joy.Password));
            // Salted: the same password is stored differently for each user
            Assert.NotEqual(UserBLL.GetAllUsers().Single(u => u.Username == "tade").Password, joy.Password);

            Assert.NotNull(UserBLL.Login("joy", "pw1"));
            Assert.Null(UserBLL.Login("joy", "wrong"));
            // An empty password is refused just like a wrong one.
            Assert.Null(UserBLL.Login("joy", ""));

            joy.Role = "Manager";
            // Here joy.Password still holds the stored hash. The login below expects the update to
            // keep that hash rather than hash it again.
            Assert.True(UserBLL.UpdateUser(joy));
            Assert.Equal("Manager", UserBLL.Login("joy", "pw1").Role);

            joy.Password = "123456";
            UserBLL.UpdateUser(joy);
            Assert.Null(UserBLL.Login("joy", "pw1"));
            Assert.NotNull(UserBLL.Login("joy", "123456"));

            Assert.True(UserBLL.DeleteUser(joy.Id));
            Assert.Null(UserBLL.Login("joy", "123456"));

            // An older database's unsalted SHA-256 hash still logs in
            using (var conn = DatabaseHelper.GetConnection())
            {
                // Writes an unsalted, upper-case hex SHA-256 hash straight into the Users table,
                // going around UserBLL.
                new SQLiteCommand($"UPDATE Users SET Password = '{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("old1")))}' WHERE Username = 'tade'", conn).ExecuteNonQuery();
            }
            Assert.NotNull(UserBLL.Login("tade", "old1"));
        }

        [Fact]
        public async Task SavedSettingIsThereAfterReload()
        {
            TestDatabase.Reset();
            var settings = SettingsBLL.Instance.GetSettings();
            settings.BusinessName = "Mama Put Stores";
            settings.DefaultCurrency = "$";
            string notified = null;
            // The handler records the last currency passed to the static event.
            SettingsBLL.OnCurrencyChanged += c => notified = c;
            SettingsBLL.Instance.SaveSettings(settings);
            // The test raises the currency event itself after saving.
            SettingsBLL.NotifyCurrencyChanged(settings.DefaultCurrency);

            // Reloads the settings from storage, replacing CurrentSettings with a new object.
            await SettingsBLL.Instance.InitialiseAsync();

            var loaded = SettingsBLL.Instance.CurrentSettings;
            Assert.NotSame(settings, loaded);
            Assert.Equal(("Mama Put Stores", "$"), (loaded.BusinessName, loaded.DefaultCurrency));
            // After the reload, the supported currency list is expected to come back in this
            // order.
            Assert.Equal(new[] { "₦", "$", "€" }, loaded.SupportedCurrencies);
            Assert.Equal("$", notified);
        }
    }
}
