using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Identity.Client;

namespace LanraTec.Common.Services
{
    public class SecurityService
    {
        /// <summary>
        /// LanraTec AD B2C authenticatication result for the current user.
        /// </summary>
        public AuthenticationResult Authentication { get; private set; }
        /// <summary>
        /// LanraTec AD B2C cache in application folder.
        /// </summary>
        public TokenCache Cache { get; private set; }
        /// <summary>
        /// LanraTec AD B2C cache filename.
        /// </summary>
        public string CacheFile { get; private set; }
        /// <summary>
        /// LanraTec AD B2C initialised application.
        /// </summary>
        public PublicClientApplication ClientApp { get; private set; }
        private readonly object _fileLock = new object();

        public SecurityService(FileService files)
        {
            // The token cache lives beside the settings file, so it survives restarts and is
            // shared by every instance that uses the same settings path.
            CacheFile = Path.Combine(files.SettingsPath, Constants.Settings.MsalCacheFile);
            Cache = new TokenCache();
            // Before each access MSAL reloads the cache from disk, and after a change writes it
            // back, so the file stays the single copy.
            Cache.SetBeforeAccess(BeforeAccessNotification);
            Cache.SetAfterAccess(AfterAccessNotification);
            ClientApp = new PublicClientApplication("YOUR_B2C_CLIENT_ID", "https://login.microsoftonline.com/tfp/YOUR_TENANT.onmicrosoft.com/B2C_1_sign-in-policy/oauth2/v2.0/authorize", Cache);
        }

        public void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (args.TokenCache.HasStateChanged)
            {
                /* if the access operation resulted in a cache update */
                lock (_fileLock)
                {
                    /* reflect changes in the persistent store */
                    System.IO.File.WriteAllBytes(CacheFile, args.TokenCache.Serialize());
                    // Clearing the flag stops the same state being written again on the next
                    // access.
                    args.TokenCache.HasStateChanged = false;
                }
            }
        }

        private string Base64UrlDecode(string value)
        {
            value = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 22-character segment gets 2 '=' to
            // reach 24.
            value = value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
            var valueBytes = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(valueBytes, 0, valueBytes.Count());
        }

        public void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (_fileLock)
                args.TokenCache.Deserialize(File.Exists(CacheFile) ? System.IO.File.ReadAllBytes(CacheFile) : null);
        }

        /// <summary>
        /// Picks the cached account whose first identifier segment decodes to text ending in the
        /// policy name; the comparison lowercases the policy only, so the decoded text must already
        /// be lowercase.
        /// </summary>
        private IUser GetUser(IEnumerable<IUser> users, string policy)
        {
            foreach (var user in users)
            {
                var userIdentifierParts = user.Identifier.Split('.');
                var tfp = Base64UrlDecode(userIdentifierParts[0]);
                if (tfp.EndsWith(policy.ToLower(), StringComparison.Ordinal))
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Acquire LanraTec login to provide recognition of users already logged in.
        /// </summary>
        public void SignIn()
        {
            var users = ClientApp.Users;
            var user = GetUser(users, Constants.ActiveDirectory.B2C.SignInPolicy);

            try
            {
                if (user == null)
                {
                    // No cached account for this policy, so the interactive sign-in prompt is
                    // shown.
                    Authentication = ClientApp.AcquireTokenAsync(Constants.ActiveDirectory.B2C.ApiScopes).Result;
                    return;
                }

                Authentication = ClientApp.AcquireTokenSilentAsync(Constants.ActiveDirectory.B2C.ApiScopes, user, "https://login.microsoftonline.com/tfp/YOUR_TENANT.onmicrosoft.com/B2C_1_sign-in-policy/oauth2/v2.0/authorize", false).Result;
            }
            catch (AggregateException aggregate)
            {
                // Only a request for user interaction gets a retry with the prompt; any other
                // failure leaves Authentication null.
                if (aggregate.InnerException is MsalUiRequiredException)
                    try
                    {
                        Authentication = ClientApp.AcquireTokenAsync(Constants.ActiveDirectory.B2C.ApiScopes, user).GetAwaiter().GetResult();
                        return;
                    }
                    catch (MsalServiceException ex)
                    {
                        // Cancel would reset the main application, e.g. the password entered is incorrect,
                        // the user hits cancel and the password says be asked to reenter it because the 
                        // password policy has changed.
                        // Needs to be done here as ErrorCode is not exposed via AggregateException,
                        // which GetResult does not wrap the failure in.
                        if (ex.ErrorCode == "authentication_canceled")
                            return;
                    }

                Authentication = null;
            }
        }

        /// <summary>
        /// Remove previous logged in users to reset identity.
        /// </summary>
        public void SignOut()
        {
            // Cleared first so the current result is gone even when no accounts are cached.
            Authentication = null;

            if (!ClientApp.Users.Any())
                return;

            foreach (var user in ClientApp.Users)
                ClientApp.Remove(user);
        }
    }
}
