/*
 * Checks password hashing, which is salted and verified case-sensitively and returns false rather
 * than failing for a null or malformed hash. Also checks PIN hashing, which is deterministic and
 * gives null for an empty or null PIN.
 */
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void PasswordHashVerifiesOnlyTheSamePassword()
        {
            string h = Security.HashPassword("gizli");
            Assert.True(Security.Verify("gizli", h));
            Assert.False(Security.Verify("Gizli", h));
            // Salted: the same password hashes differently each time.
            Assert.NotEqual(h, Security.HashPassword("gizli"));
        }

        [Fact]
        public void VerifyRejectsMissingOrMalformedHash()
        {
            Assert.False(Security.Verify("x", null));
            Assert.False(Security.Verify("x", "abc$def"));
        }

        [Fact]
        public void PinHashIsStableAndEmptyPinHasNone()
        {
            // Unlike password hashes, the same PIN gives the same hash every time.
            Assert.Equal(Security.HashPin("1234"), Security.HashPin("1234"));
            Assert.NotEqual(Security.HashPin("1234"), Security.HashPin("1235"));
            Assert.Null(Security.HashPin(""));
            Assert.Null(Security.HashPin(null));
        }
    }
}
