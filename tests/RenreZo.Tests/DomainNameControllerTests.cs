/*
 * Checks DomainNameController's two steps. RelevantURL decides whether a scanned address is
 * accepted, and RedirectedURL then rewrites an accepted one according to the Settings.Default
 * switches. Each test sets Settings.Default values in turn and asserts after each change, so later
 * assertions depend on the earlier settings in the same test.
 */
using RenreZo.Controller;
using RenreZo.Properties;
using Xunit;

namespace RenreZo.Tests
{
    public class DomainNameControllerTests : SettingsTest
    {
        /// <summary>
        /// Every address passed to this helper must first be accepted by RelevantURL. A failure
        /// here therefore means the address was refused, not that it was rewritten wrongly.
        /// </summary>
        private static string Redirect(string url)
        {
            var domain = new DomainNameController(url);
            Assert.True(domain.RelevantURL());
            return domain.RedirectedURL();
        }

        [Fact]
        public void OnlyHttpsAddressesOfTheDomainAreRelevant()
        {
            // Plain http on the domain, an https address on another host and a bare word are all
            // refused.
            Assert.False(new DomainNameController("http://portal.vendor.example/keytag/1").RelevantURL());
            Assert.False(new DomainNameController("https://other.example/keytag/1").RelevantURL());
            Assert.False(new DomainNameController("tag").RelevantURL());
        }

        [Fact]
        public void GlobalPrefixGoesToTheDirectDomainOnlyWithTheBypass()
        {
            Settings.Default.GlobalDomainMatch = "https://global.vendor.example/";
            Settings.Default.GlobalFobDirectDomain = "https://eu.vendor.example/";
            // Without BypassGlobalFobRouting, the global address is kept even though a direct
            // domain is set.
            Assert.Equal("https://global.vendor.example/keytag/1", Redirect("https://global.vendor.example/keytag/1"));

            Settings.Default.BypassGlobalFobRouting = true;
            Assert.Equal("https://eu.vendor.example/keytag/1", Redirect("https://global.vendor.example/keytag/1"));

            // An http direct domain is not used while RequireSSL is on, so the address keeps its
            // global prefix. Once RequireSSL is switched off, the same direct domain is applied.
            Settings.Default.GlobalFobDirectDomain = "http://eu.vendor.example/";
            Assert.Equal("https://global.vendor.example/keytag/1", Redirect("https://global.vendor.example/keytag/1"));

            Settings.Default.RequireSSL = false;
            Assert.Equal("http://eu.vendor.example/keytag/1", Redirect("https://global.vendor.example/keytag/1"));
        }

        [Fact]
        public void ReplacementIsPairedByIndexWhenTheListsMatch()
        {
            Settings.Default.ReplaceWebsiteDomain = true;
            Settings.Default.WebsiteDomainMatch = "https://a.vendor.example/, https://b.vendor.example/";
            Settings.Default.NewWebsiteDomain = "https://x.vendor.example/, https://y.vendor.example/";
            // The second match pairs with the second replacement by index. When one replacement is
            // given for two matches, the lists differ in length and the address stays unchanged.
            Assert.Equal("https://y.vendor.example/keytag/1", Redirect("https://b.vendor.example/keytag/1"));

            Settings.Default.NewWebsiteDomain = "https://x.vendor.example/";
            Assert.Equal("https://b.vendor.example/keytag/1", Redirect("https://b.vendor.example/keytag/1"));
        }

        [Fact]
        public void WithCheckingOffAnyAddressIsKept()
        {
            Settings.Default.CheckForDalvidexDomain = false;

            // With CheckForDalvidexDomain off, an http address on another host is accepted and
            // returned unchanged.
            Assert.Equal("http://other.example/", Redirect("http://other.example/"));

            Settings.Default.ReplaceWebsiteDomain = true;
            Settings.Default.NewWebsiteDomain = "https://x.vendor.example/";
            // With replacement on but only NewWebsiteDomain set, the portal address is still
            // returned as it was.
            Assert.Equal("https://portal.vendor.example/keytag/1", Redirect("https://portal.vendor.example/keytag/1"));
        }
    }
}
