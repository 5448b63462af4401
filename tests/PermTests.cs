/*
 * Checks that Perm.Parse turns a comma-separated key string into a set of permissions, and that
 * Perm.AllKeys parses back to every key of Perm.All.
 */
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class PermTests
    {
        [Fact]
        public void ParseTrimsAndDropsEmptyEntries()
        {
            // Spaces around keys and empty entries between commas are ignored, and null gives an
            // empty set.
            Assert.True(Perm.Parse(" kasa_islemleri,, indirim ,").SetEquals(new[] { Perm.Cash, Perm.Discount }));
            Assert.Empty(Perm.Parse(null));
        }

        [Fact]
        public void AllKeysParsesBackToEveryPermission()
        {
            Assert.True(Perm.Parse(Perm.AllKeys).SetEquals(Perm.All.Keys));
        }
    }
}
