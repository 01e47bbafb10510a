/*
 * Signs in and out through services.Security.Value using a token cache file written by the tests.
 * Segment builds unpadded base64url pieces, and an account line is two pieces joined by a dot. A
 * trailing " expired" marks a cached account whose prompt is then cancelled. Sign-in picks the
 * line whose first piece names the sign-in policy, and sign-out empties the file.
 */
using System;
using System.IO;
using System.Text;
using LanraTec.Common.Enumerations;
using Xunit;

namespace LanraTec.Common.Tests
{
    /// <summary>
    /// Sign-in and out through SecurityService, with the MSAL stand-in and the token cache
    /// file.
    /// </summary>
    public class SignInTests
    {
        private static string Segment(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void WithoutACachedAccountThePromptIsCancelled()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                services.Security.Value.SignIn();
                // With nothing cached the prompt is cancelled, so Authentication stays null.
                Assert.Null(services.Security.Value.Authentication);
            }
        }

        [Fact]
        public void AnExpiredAccountWhosePromptIsCancelledStaysSignedOut()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var security = services.Security.Value;
                File.WriteAllText(security.CacheFile, Segment("0f3c9a1e-uid-b2c_1_sign-in-policy") + "." + Segment("tenant-id") + " expired");
                security.SignIn();
                Assert.Null(security.Authentication);
            }
        }

        [Fact]
        public void ACachedAccountSignsInSilentlyAndSignOutForgetsIt()
        {
            using (var services = TestEnvironment.CleanStart(Applications.Desktop))
            {
                var security = services.Security.Value;
                var account = Segment("0f3c9a1e-uid-b2c_1_sign-in-policy") + "." + Segment("tenant-id");
                var other = Segment("0f3c9a1e-uid-b2c_1_other-policy") + "." + Segment("tenant-id");
                // The other-policy line comes first, showing that sign-in chooses by policy, not
                // by position in the file.
                File.WriteAllText(security.CacheFile, other + "\n" + account);

                security.SignIn();
                Assert.NotNull(security.Authentication.AccessToken);
                Assert.Equal(account, security.Authentication.User.Identifier);

                security.SignOut();
                Assert.Null(security.Authentication);
                // Sign-out leaves the cache file in place but empty.
                Assert.Equal(string.Empty, File.ReadAllText(security.CacheFile));
            }
        }
    }
}
