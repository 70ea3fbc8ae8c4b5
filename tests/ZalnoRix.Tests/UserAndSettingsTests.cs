using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalnoRix.BusinessLogic;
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
            var joy = UserBLL.GetAllUsers().Single(u => u.Username == "joy");
            Assert.Equal(UserBLL.HashPassword("pw1"), joy.Password);

            Assert.NotNull(UserBLL.Login("joy", "pw1"));
            Assert.Null(UserBLL.Login("joy", "wrong"));
            Assert.Null(UserBLL.Login("joy", ""));

            joy.Role = "Manager";
            Assert.True(UserBLL.UpdateUser(joy));
            Assert.Equal("Manager", UserBLL.Login("joy", "pw1").Role);

            joy.Password = "123456";
            UserBLL.UpdateUser(joy);
            Assert.Null(UserBLL.Login("joy", "pw1"));
            Assert.NotNull(UserBLL.Login("joy", "123456"));

            Assert.True(UserBLL.DeleteUser(joy.Id));
            Assert.Null(UserBLL.Login("joy", "123456"));
        }

        [Fact]
        public async Task SavedSettingIsThereAfterReload()
        {
            TestDatabase.Reset();
            var settings = SettingsBLL.Instance.GetSettings();
            settings.BusinessName = "Mama Put Stores";
            settings.DefaultCurrency = "$";
            string notified = null;
            SettingsBLL.OnCurrencyChanged += c => notified = c;
            SettingsBLL.Instance.SaveSettings(settings);
            SettingsBLL.NotifyCurrencyChanged(settings.DefaultCurrency);

            await SettingsBLL.Instance.InitialiseAsync();

            var loaded = SettingsBLL.Instance.CurrentSettings;
            Assert.NotSame(settings, loaded);
            Assert.Equal(("Mama Put Stores", "$"), (loaded.BusinessName, loaded.DefaultCurrency));
            Assert.Equal(new[] { "₦", "$", "€" }, loaded.SupportedCurrencies);
            Assert.Equal("$", notified);
        }
    }
}
