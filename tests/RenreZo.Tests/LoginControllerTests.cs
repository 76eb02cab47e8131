/*
 * Checks how LoginController turns the BrowserLogin and UserNames settings into addresses. Each
 * test starts from the reloaded defaults, and a new controller is built after every settings
 * change so that it sees the updated values.
 */
using RenreZo.Controller;
using RenreZo.Properties;
using Xunit;

namespace RenreZo.Tests
{
    public class LoginControllerTests : SettingsTest
    {
        [Fact]
        public void PreferredEnvironmentPicksOneOrFallsBackToTheFirst()
        {
            // BrowserLogin holds a comma-separated list, and PreferredEnvironment indexes into it:
            // index 1 picks the second entry, and index 5, past the end of the two-entry list,
            // falls back to the first.
            Settings.Default.BrowserLogin = "https://live.vendor.example, https://test.vendor.example";
            Settings.Default.PreferredEnvironment = 1;
            Assert.Equal("https://test.vendor.example", new LoginController().GetEnvironmentBaseAddress());

            Settings.Default.PreferredEnvironment = 5;
            Assert.Equal("https://live.vendor.example", new LoginController().GetEnvironmentBaseAddress());
        }

        [Fact]
        public void UserNamesMakeTheLoginAddresses()
        {
            // With the default empty user list the default URL is the bare portal address. One
            // name adds a "/login?user=" query, and two names require the user to pick one, whose
            // URL is then built the same way.
            var login = new LoginController();
            Assert.Equal("https://portal.vendor.example", login.GetDefaultURL());
            Assert.False(login.UserSelectionRequired);

            Settings.Default.UserNames.Add("ann");
            login = new LoginController();
            Assert.Equal("https://portal.vendor.example/login?user=ann", login.GetDefaultURL());
            Assert.False(login.UserSelectionRequired);

            Settings.Default.UserNames.Add("bob");
            login = new LoginController();
            Assert.True(login.UserSelectionRequired);
            Assert.Equal("https://portal.vendor.example/login?user=bob", login.GetSelectedUserURL("bob"));
        }
    }
}
