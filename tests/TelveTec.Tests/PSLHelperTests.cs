using TelveTec.Utils;
using Xunit;

namespace TelveTec.Tests
{
    public class PSLHelperTests
    {
        [Fact]
        public void RegistrableDomainsFollowTheEmbeddedList()
        {
            Assert.True(PSLHelper.IsRegistrableDomain("example.com"));
            Assert.True(PSLHelper.IsRegistrableDomain("login.example.co.uk"));
            // A public suffix itself, an ICANN one and one under a "*.ck" wildcard rule.
            Assert.False(PSLHelper.IsRegistrableDomain("co.uk"));
            Assert.False(PSLHelper.IsRegistrableDomain("anything.ck"));
            // The "!www.ck" exception makes that name registrable.
            Assert.True(PSLHelper.IsRegistrableDomain("www.ck"));
            Assert.True(PSLHelper.IsRegistrableDomain("shop.anything.ck"));
            Assert.False(PSLHelper.IsRegistrableDomain("intranet"));
            // A name under a top-level domain the list does not hold, as on an intranet.
            Assert.False(PSLHelper.IsRegistrableDomain("login.corp.internal-tld"));
        }
    }
}
