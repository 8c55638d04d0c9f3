/*
 * Keeps the access tokens of source-control providers, one row per account and provider key, in
 * AccountAuthorizations. StashService and VsoService write these rows through StoreAuthorization
 * with the keys "stash" and "vso". SourceControlProvider reads and deletes the rows for the key it
 * was constructed with. Its key must be spelled exactly like the writers' key for the two sides to
 * see the same rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// The tokens an account keeps for the provider whose key ("gitHub", "stash", "vso") this
    /// instance is registered under in Program.cs.
    /// </summary>
    public class SourceControlProvider : ISourceControlProvider
    {
        private readonly LandedexDbContext db;
        /// <summary>
        /// The provider key is compared exactly with the Provider column in every query below.
        /// </summary>
        private readonly string provider;

        public SourceControlProvider(LandedexDbContext db, string provider)
        {
            this.db = db;
            this.provider = provider;
        }

        public Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            var authorization = db.FindAuthorization(account, provider);
            // Authorized is the time of the last StoreAuthorization call, because that call resets
            // Created each time.
            return Task.FromResult(new VcsAuthorization { Provider = provider, IsAuthorized = authorization != null, Authorized = authorization?.Created });
        }

        public Task RevokeAuthorization(Account account)
        {
            // Removes every matching row. Finding none is not an error, and the save still runs.
            db.AccountAuthorizations.RemoveRange(db.AccountAuthorizations.Where(a => a.AccountId == account.AccountId && a.Provider == provider));
            db.SaveChanges();
            return Task.CompletedTask;
        }
    }

    public class StashService : IStashService
    {
        private readonly LandedexDbContext db;

        public StashService(LandedexDbContext db)
        {
            this.db = db;
        }

        public StashAuthorizationSettings GetAuthorizationSettings(Account account)
        {
            // A null account is treated the same as missing settings. Find looks up by the
            // account's id as key.
            var settings = account == null ? null : db.StashAuthorizationSettings.Find(account.AccountId);
            if (settings == null)
                throw new BusinessLogicException("Bitbucket Server authorization settings (server URL, consumer key and signing key) are not configured for this account.");

            return settings;
        }

        public void UpdateAuthorization(Account account, string accessToken)
        {
            // A Bitbucket Server token is stored without a token type, expiry or refresh token.
            db.StoreAuthorization(account, "stash", accessToken, null, null, null);
        }
    }

    public class VsoService : IVsoService
    {
        private readonly LandedexDbContext db;

        public VsoService(LandedexDbContext db)
        {
            this.db = db;
        }

        public void UpdateAuthorization(Account account, string accessToken, string tokenType, int expiresIn, string refreshToken)
        {
            // expiresIn counts seconds from now. For example, 3600 sets the expiry one hour after
            // this call.
            db.StoreAuthorization(account, "vso", accessToken, tokenType, DateTime.UtcNow.AddSeconds(expiresIn), refreshToken);
        }
    }

    public static class AccountAuthorizations
    {
        public static AccountAuthorization FindAuthorization(this LandedexDbContext db, Account account, string provider)
        {
            return db.AccountAuthorizations.FirstOrDefault(a => a.AccountId == account.AccountId && a.Provider == provider);
        }

        /// <summary>
        /// Replaces the account's tokens for the provider; Created tells since when it is authorized.
        /// </summary>
        public static void StoreAuthorization(this LandedexDbContext db, Account account, string provider, string accessToken, string tokenType, DateTime? expires, string refreshToken)
        {
            var authorization = db.FindAuthorization(account, provider);
            // Adds a row only when none exists yet, so repeated calls update the same row.
            if (authorization == null)
            {
                authorization = new AccountAuthorization { AccountId = account.AccountId, Provider = provider };
                db.AccountAuthorizations.Add(authorization);
            }

            authorization.AccessToken = accessToken;
            authorization.TokenType = tokenType;
            authorization.Expires = expires;
            authorization.RefreshToken = refreshToken;
            // Reset on every store, so it records the latest authorization rather than the first.
            authorization.Created = DateTime.UtcNow;
            db.SaveChanges();
        }
    }
}
