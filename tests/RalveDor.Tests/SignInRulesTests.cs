/*
 * Tests two sign-in rules: the failed-attempt lock that MelroliaLoginThrottle keeps per key, and
 * the credential check that HybridAuthenticationService runs against the database TestDb points
 * the program at.
 */
using RalveDor;
using Xunit;

namespace RalveDor.Tests
{
    public class SignInRulesTests
    {
        [Fact]
        public void FifthFailedSignInLocksTheKey()
        {
            // A fresh GUID key keeps failures left by other tests or earlier runs out of this
            // key's count.
            string key = "tests-" + System.Guid.NewGuid().ToString("N");
            bool lockedNow = false;
            for (int i = 0; i < MelroliaLoginThrottle.MaxFailedAttempts - 1; i++)
            {
                MelroliaLoginThrottle.RegisterFailure(key, out lockedNow);
                Assert.False(lockedNow);
            }
            int remaining;
            Assert.False(MelroliaLoginThrottle.IsLocked(key, out remaining));

            // The failure numbered MaxFailedAttempts is the one that locks, and the seconds left
            // fall between 1 and the lock duration.
            MelroliaLoginThrottle.RegisterFailure(key, out lockedNow);
            Assert.True(lockedNow);
            Assert.True(MelroliaLoginThrottle.IsLocked(key, out remaining));
            Assert.InRange(remaining, 1, (int)MelroliaLoginThrottle.LockDuration.TotalSeconds);
        }

        [Fact]
        public void SignInChecksThePasswordOfTheDatabaseUser()
        {
            TestDb.Apply();
            var auth = new RalveDor.Hybrid.Services.HybridAuthenticationService();

            // A refused sign-in must carry a non-empty message, while the seeded admin account's
            // real password succeeds.
            var wrong = auth.VerifyCredentialsOnly("admin", "not-the-password");
            Assert.False(wrong.Succeeded);
            Assert.False(string.IsNullOrEmpty(wrong.UserMessage));

            Assert.True(auth.VerifyCredentialsOnly("admin", "admin123").Succeeded);
        }
    }
}
