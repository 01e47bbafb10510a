// Stand-in for the MSAL 1.x sign-in library (Microsoft.Identity.Client): only the members that
// SecurityService calls. There is no sign-in service here: the interactive prompt always ends as
// cancelled, and an account is signed in only when a test writes it into the token cache file. An
// account line that ends in " expired" stands for an account whose refresh token has expired: it is
// listed, but a silent sign-in for it needs the prompt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public delegate void TokenCacheNotification(TokenCacheNotificationArgs args);

    public interface IUser
    {
        string Identifier { get; }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }

        public IUser User { get; internal set; }
    }

    public class MsalException : Exception
    {
        public MsalException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    public class MsalServiceException : MsalException
    {
        public MsalServiceException(string errorCode, string message) : base(errorCode, message)
        {
        }
    }

    public class MsalUiRequiredException : MsalServiceException
    {
        public MsalUiRequiredException(string errorCode, string message) : base(errorCode, message)
        {
        }
    }

    public class TokenCacheNotificationArgs
    {
        public TokenCache TokenCache { get; internal set; }
    }

    /// <summary>
    /// Holds the signed-in accounts, one identifier a line when serialized, and goes through the
    /// before-access and after-access callbacks on every read and change.
    /// </summary>
    public class TokenCache
    {
        private readonly List<string> _identifiers = new List<string>();
        private TokenCacheNotification _afterAccess;
        private TokenCacheNotification _beforeAccess;

        public bool HasStateChanged { get; set; }

        public void SetAfterAccess(TokenCacheNotification afterAccess) => _afterAccess = afterAccess;

        public void SetBeforeAccess(TokenCacheNotification beforeAccess) => _beforeAccess = beforeAccess;

        public byte[] Serialize() => Encoding.UTF8.GetBytes(string.Join("\n", _identifiers));

        public void Deserialize(byte[] state)
        {
            _identifiers.Clear();
            if (state != null)
                _identifiers.AddRange(Encoding.UTF8.GetString(state).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }

        internal TResult Access<TResult>(Func<List<string>, TResult> operation)
        {
            var args = new TokenCacheNotificationArgs { TokenCache = this };
            _beforeAccess?.Invoke(args);
            try
            {
                return operation(_identifiers);
            }
            finally
            {
                _afterAccess?.Invoke(args);
            }
        }
    }

    public class PublicClientApplication
    {
        private readonly TokenCache _cache;

        public PublicClientApplication(string clientId, string authority, TokenCache userTokenCache)
        {
            ClientId = clientId;
            Authority = authority;
            _cache = userTokenCache ?? new TokenCache();
        }

        public string Authority { get; }

        public string ClientId { get; }

        public IEnumerable<IUser> Users => _cache.Access(identifiers => identifiers.Select(identifier => (IUser)new User(identifier.Split(' ')[0])).ToList());

        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes) => AcquireTokenAsync(scopes, null);

        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user)
        {
            var completion = new TaskCompletionSource<AuthenticationResult>();
            completion.SetException(new MsalServiceException("authentication_canceled", "No interactive sign-in is available; the prompt was cancelled."));
            return completion.Task;
        }

        /// <summary>
        /// Unlike MSAL, which asks the authority for a token for the given scopes and can force a
        /// refresh, this stub ignores scopes, authority and forceRefresh. It answers only from the
        /// cache and returns a random hex string as the token. The whole cache line must equal the
        /// identifier, so an account written with the " expired" suffix never matches and gets
        /// MsalUiRequiredException.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenSilentAsync(IEnumerable<string> scopes, IUser user, string authority, bool forceRefresh)
        {
            var completion = new TaskCompletionSource<AuthenticationResult>();
            if (user != null && _cache.Access(identifiers => identifiers.Contains(user.Identifier)))
                completion.SetResult(new AuthenticationResult { AccessToken = Guid.NewGuid().ToString("N"), User = user });
            else
                completion.SetException(new MsalUiRequiredException("user_null", "No account in the cache for a silent sign-in."));
            return completion.Task;
        }

        public void Remove(IUser user)
        {
            _cache.Access(identifiers =>
            {
                if (identifiers.RemoveAll(identifier => identifier.Split(' ')[0] == user.Identifier) > 0)
                    _cache.HasStateChanged = true;
                return true;
            });
        }

        private class User : IUser
        {
            public User(string identifier)
            {
                Identifier = identifier;
            }

            public string Identifier { get; }
        }
    }
}
